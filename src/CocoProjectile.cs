using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
	/// <summary>
	/// A coco that explodes after being thrown a short time, and blinds/stuns any nearby players.
	/// </summary>
	public class CocoProjectile : Projectile
	{
		//------------------------------------------------
		// Construction/Initialization
		//------------------------------------------------
		public CocoProjectile()
			: base()
		{
			modelName = "Weapons/coco_flash";
			// A 3 s fuse, started in Create.
			explosionCountdown.TimerInterval = TimeSpan.FromSeconds(3.0);
			blastRadius = 50.0f;
			bounceCueName = "CocoBounce";
		}

		public override void Initialize()
		{
			base.Initialize();

			// The collision sphere is centred on the model's "Centre" locator, not the entity
			// origin, so the model must define that locator.
			Vector3 centerLocator = model.Locators["Centre"].Translation;

			GetComponent<RigidBodyComponent>().RigidBody.AddShape(new CollisionSphere(centerLocator, 1.0f));
		}
		
		public void Create(Player owner, Vector3 pos, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, bool explodeOnContact)
		{
			this.owner = owner;
			this.explodeOnContact = explodeOnContact;

			hasExploded = false;

			Position = pos;
			Rotation = rotation;
			Velocity = velocity;
			AngularVelocity = angularVelocity;

			// Both the fuse and the 0.5 s contact grace start at the throw.
			explosionCountdown.PlayOnce();
			explodeFreeTime.PlayOnce();

			OnEntityCreate();
		}
		
		protected override void OnExplode(Vector3 hitNormal)
		{
			Vector3 exploderPos = WorldCentre + (hitNormal * 2);
			ComponentBase<SoundManager>.Instance.Play3DCue("Flashbang Fire", exploderPos);
			ComponentBase<ParticleManager>.Instance.CreateFlashExplosion(exploderPos);
			ComponentBase<LightManager>.Instance.CreateFadingLight(exploderPos, Color.White, blastRadius, TimeSpan.FromSeconds(0.8));
			ComponentBase<PhysicsManager>.Instance.QueueExplosionQuery(exploderPos, blastRadius, new CollisionFilter(PhysicsLayerFlags.CharacterAlive), explosionCallback);
		}
		
		protected override void ExplosionCallback(ExplosionResult result)
		{
			// Flash strength is measured from Position, not from the offset point used for the
			// query.
			Vector3 blastPos = Position;
			foreach (RigidBody body in result.hitBodies)
			{
				Player player = (Player)body.Entity;

				Vector3 cocoToPlayer = player.Position - blastPos;

				float dist = cocoToPlayer.Length();
				float interpolant = ((blastRadius - dist) / blastRadius);

				// Bodies at or beyond blastRadius are skipped.
				if (interpolant > 0.0f)
				{
					cocoToPlayer /= dist;
					Vector3 lookDir = player.LookDirection;
					float dot = Vector3.Dot(lookDir, cocoToPlayer);
					// This is the facing factor. cocoToPlayer points from the coco to the player, so
					// looking at the coco gives dot -1 and a factor of 1, while looking away gives
					// 0.5. At 25 of 50 units that is 0.5 facing and 0.25 facing away.
					interpolant *= (-dot + 3.0f) * 0.25f;

					player.FlashPlayer(interpolant);
				}
			}
		}
	}
}
