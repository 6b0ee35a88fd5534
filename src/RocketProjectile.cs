/*
 * A fast rocket that flies straight at a precomputed target without gravity or geometry collision.
 * It detonates when Update finds it has passed that point or when it touches a living character.
 * It carries a smoke trail and a light, replaces the trail when it passes through a portal, and
 * deals falloff damage through ApplyExplosionDamage.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
	/// <summary>
	/// A fast rocket that explodes when it hits a player or geometry.
	/// </summary>
	public class RocketProjectile : Projectile
	{
		public const float RocketSpeed = 65.0f;
		private const float RocketRadius = 1.0f;
		public const float LightRange = 15.0f;
		public static readonly Color LightColor = new Color(1, 0.8f, 0.25f);

		private SmokeTrail smokeTrail;

		//------------------------------------------------
		// Construction/Initialization
		//------------------------------------------------
		public RocketProjectile()
			: base()
		{
			modelName = "Weapons/rocket";
			explodeAtTarget = true;
			blastRadius = 20.0f;
			damageType = DamageType.RocketLauncher;
			maxDamage = 100.0f;
		}

		public override void Initialize()
		{
			base.Initialize();

			RigidBody body = GetComponent<RigidBodyComponent>().RigidBody;
			body.AddShape(new CollisionSphere(Vector3.Zero, RocketRadius));
			// With geometry collision off, world hits come from the target check in Update, not
			// from contacts.
			body.CollideWithGeometry = false;
			body.ApplyGravity = false;
		}

		public void Create(Player owner, Vector3 startPos, Vector3 targetPos, Vector3 targetNormal, float speed)
		{
			this.owner = owner;

			// since rocket has collision radius, going "to" the centre of the target circle would always cause the rocket to
			// hit the geometry and explode immediately, so instead target the sphere away from the target.
			Vector3 offset = startPos - targetPos;
			Util.SafeNormalize(ref offset);
			Position = startPos;
			// Start (0, 0, 0) and target (10, 0, 0) give offset (-1, 0, 0) and a stored target of
			// (9, 0, 0); the flight direction below still uses the unshifted target.
			targetPosition = targetPos + (offset * RocketRadius);
			this.targetNormal = targetNormal;
			
			hasExploded = false;

			Vector3 direction = targetPos - startPos;
			direction.Normalize();
			Velocity = direction * speed;
			// Turns the model's +Y axis onto the flight direction.
			Rotation = Util.GetRotationTo(Vector3.UnitY, direction);

			smokeTrail = ComponentBase<ParticleManager>.Instance.CreateSmokeTrail(this);
			ComponentBase<LightManager>.Instance.AttachLight(this, LightColor, LightRange);

			OnEntityCreate();
		}

		protected override void OnEnterPortal(Portal portal)
		{
			base.OnEnterPortal(portal);

			// Releases the old trail from the rocket; OnExitPortal starts a fresh one at the exit.
			smokeTrail.FollowEntity = null;
			smokeTrail = null;
		}

		protected override void OnExitPortal(Portal portal)
		{
			base.OnExitPortal(portal);

			smokeTrail = ComponentBase<ParticleManager>.Instance.CreateSmokeTrail(this);
		}
		
		protected override void OnExplode(Vector3 hitNormal)
		{
			Vector3 exploderPos = Position + (hitNormal * 2);
			ComponentBase<SoundManager>.Instance.Play3DCue("Rocket Explode", exploderPos);
			ComponentBase<ParticleManager>.Instance.CreateRocketExplosion(exploderPos);

			// A zero normal, such as the one OnHitPlayer passes, leaves no decal.
			if (hitNormal != Vector3.Zero)
			{
				ComponentBase<DecalManager>.Instance.CreateExplosionMark(Position, hitNormal);
			}

			ComponentBase<PhysicsManager>.Instance.QueueExplosionQuery(exploderPos, blastRadius, new CollisionFilter(PhysicsLayerFlags.CharacterAlive), explosionCallback);
		}

		protected override void ExplosionCallback(ExplosionResult result)
		{
			ApplyExplosionDamage(result);
		}
	}
}
