/*
 * Base for thrown and fired projectiles. It builds the physics, portal and optional network
 * components, maps the concrete type to a ProjectileType, and runs the shared detonation rules. A
 * derived Create sets the pose and timers and then calls OnEntityCreate. From then on, Update
 * detonates when the fuse runs out or the projectile passes its target, and OnContact detonates on
 * contact or plays bounce sounds. Explode runs once: it calls the derived OnExplode, which queues
 * a physics query whose result reaches the derived ExplosionCallback, and then queues the entity
 * for removal.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
	/// <summary>
	/// Base class for all projectiles - rockets, coco bombs, shock balls (grenades)
	/// </summary>
	public abstract class Projectile : Entity
	{
		//------------------------------------------------
		// Construction/Initialization
		//------------------------------------------------
		public Projectile()
		{
			// Kept as delegate fields so the derived OnExplode and OnEnterPortal can hand them to
			// queued physics queries.
			explosionCallback = ExplosionCallback;
			rayCallback = RayCallback;

			updateMe = true;

			AddComponent(new RigidBodyComponent());
			PortalComponent portalComponent = new PortalComponent();
			portalComponent.EnterPortalEvent += OnEnterPortal;
			portalComponent.ExitPortalEvent += OnExitPortal;
			AddComponent(portalComponent);

			if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
			{
				AddComponent(new ProjectileNetworkComponent());
			}

			// GetType returns the runtime type even inside this base constructor. The match is
			// exact, so any other subclass, including one derived from these four, throws here.
			Type type = GetType();
			if (type == typeof(RocketProjectile))
			{
				projectileType = ProjectileType.Rocket;
			}
			else if (type == typeof(ShockProjectile))
			{
				projectileType = ProjectileType.ShockBall;
			}
			else if (type == typeof(CocoProjectile))
			{
				projectileType = ProjectileType.CocoFlash;
			}
			else if (type == typeof(BananaProjectile))
			{
				projectileType = ProjectileType.Banana;
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		public override void Initialize()
		{
			base.Initialize();

			RigidBodyComponent rigidBodyComponent = GetComponent<RigidBodyComponent>();
			if (rigidBodyComponent != null)
			{
				rigidBodyComponent.ContactEvent += OnContact;
				rigidBodyComponent.RigidBody.PhysicsLayer = PhysicsLayer.Projectile;
				rigidBodyComponent.RigidBody.ContactNotificationFilter = new CollisionFilter(PhysicsLayerFlags.CharacterAlive);
			}
		}
	
		protected void OnEntityCreate()
		{
			// A projectile is remote only when its owner is a remote player; one with no owner
			// stays local.
			networkType = EntityNetworkType.Local;
			Player owner = Owner;
			if ((owner != null) && (owner.PlayerType == PlayerType.Remote))
			{
				networkType = EntityNetworkType.Remote;
			}

			RigidBodyComponent rigidBodyComponent = GetComponent<RigidBodyComponent>();
			rigidBodyComponent.OnEntityCreate();

			ProjectileNetworkComponent projectileNetworkComponent = GetComponent<ProjectileNetworkComponent>();
			if (projectileNetworkComponent != null)
			{
				projectileNetworkComponent.OnEntityCreate();
			}
		}

		public override void Update(TimeSpan elapsedTime)
		{
			// While the projectile is inside a portal nothing advances, the timers included.
			if (GetComponent<PortalComponent>().InPortal)
			{
				return;
			}

			// Update network first so if the owner of the projectile hit another player and sent this bullet as a remote bullet
			// we can destroy the local bullet here if that's the case, and make the visual bullet the one that owner sent.
			ProjectileNetworkComponent projectileNetworkComponent = GetComponent<ProjectileNetworkComponent>();
			if (projectileNetworkComponent != null)
			{
				projectileNetworkComponent.Update(elapsedTime);
			}

			if (NetworkType != EntityNetworkType.Remote)
			{
				// A dot product of zero or less means the projectile has reached or passed its
				// target. With velocity (0, 0, 65) and the target 1 unit behind, the dot is -65,
				// so it snaps to the target and explodes.
				if (explodeAtTarget && (Vector3.Dot(Velocity, (targetPosition - Position)) <= 0.0f))
				{
					Position = targetPosition;
					Explode(targetNormal);
				}

				// This can fire in the same frame as the target check; the hasExploded guard in
				// Explode makes the second call return.
				if (explosionCountdown.AddTime(elapsedTime))
				{
					Vector3 hitNormal = Vector3.Zero;
					RigidBodyComponent rigidBodyComponent = GetComponent<RigidBodyComponent>();
					if (rigidBodyComponent != null)
					{
						hitNormal = rigidBodyComponent.LastContactNormal;
					}
					Explode(hitNormal);
				}

				explodeFreeTime.AddTime(elapsedTime);
			}

			// Runs for remote projectiles too, so their bounce-sound cooldown still expires.
			bounceSoundTime.AddTime(elapsedTime);
		}

		public Vector3 TargetPosition
		{
			get { return targetPosition; }
		}
		public Vector3 TargetNormal
		{
			get { return targetNormal; }
		}
		public Player Owner
		{
			get { return owner; }
		}
		public ProjectileType ProjectileType
		{
			get { return projectileType; }
		}
		public TimeSpan ExplosionTimeLeft
		{
			get { return explosionCountdown.TimeLeft; }
		}

		public void Explode(Vector3 hitNormal)
		{
			// exploding multiple times can lead to crashes
			if (hasExploded)
			{
				return;
			}
			// Set before OnExplode so that any Explode call made during it returns at once.
			hasExploded = true;

			OnExplode(hitNormal);

			ProjectileNetworkComponent projectileNetworkComponent = GetComponent<ProjectileNetworkComponent>();
			if (projectileNetworkComponent != null)
			{
				projectileNetworkComponent.OnExplode(hitNormal);
			}

			// queue to delete the entity
			ComponentBase<EntityManager>.Instance.RemoveEntity(this);
		}

		protected void ApplyExplosionDamage(ExplosionResult result)
		{
			Vector3 explodePos = result.input.position;
			foreach (RigidBody body in result.hitBodies)
			{
				Player player = (Player)body.Entity;
				Vector3 blastDir = body.WorldCentreOfMass - explodePos;
				float blastDirLength;
				Util.SafeNormalize(ref blastDir, out blastDirLength);
				// Falloff is linear: the rocket values of radius 20 and damage 100 give 75 damage
				// at 5 units, and bodies at or beyond the radius get none.
				float interpolant = ((blastRadius - blastDirLength) / blastRadius);
				int damage = (int)(maxDamage * interpolant);
				if (damage > 0)
				{
					ComponentBase<GameMode>.Instance.OnDamage(player, owner, damage, damageType, blastDir);

					// knockback
					Vector3 velocity = player.Velocity;
					// damage / 3 is integer division, so 75 damage adds 25 units of speed along
					// blastDir, and damage below 3 adds none.
					velocity += (blastDir * (float)(damage / 3));
					player.Velocity = velocity;
				}
			}
		}
		//------------------------------------------------

		protected virtual void OnContact(ContactInfo contactInfo, RigidBody contactBody)
		{
			// ignore if we just got fired, we can sometimes collide with the thing that shot us
			if (!explodeFreeTime.Enabled)
			{
				// Living characters go to OnHitPlayer; other bodies cause an explosion only when
				// explodeOnContact is set.
				if (contactBody.PhysicsLayer == PhysicsLayer.CharacterAlive)
				{
					OnHitPlayer((Player)contactBody.Entity, contactInfo);
				}
				else if (explodeOnContact)
				{
					Explode(contactInfo.Normal);
				}
			}

			if (!hasExploded && !bounceSoundTime.Enabled && (bounceCueName != null))
			{
				Vector3 velocity = Velocity;
				// Only the part of the velocity along the contact normal counts. (3, -8, 0)
				// against normal (0, 1, 0) gives 8, which is above the 5 threshold, and the cue
				// then waits out the 0.2 second cooldown.
				float speed = Math.Abs(Vector3.Dot(velocity, contactInfo.Normal));
				if (speed > 5.0f)
				{
					Microsoft.Xna.Framework.Audio.Cue cue = ComponentBase<SoundManager>.Instance.Play3DCue(bounceCueName, Position);
					cue.SetVariable("HitSpeed", speed);
					bounceSoundTime.PlayOnce();
				}
			}
		}

		protected virtual void OnHitPlayer(Player player, ContactInfo contactInfo)
		{
			// remote players don't cause us to explode - we wait for their network info to tell us
			if (NetworkType != EntityNetworkType.Remote)
			{
				// "explode" regardless of which body was hit, we don't take damage on impact.
				Explode(Vector3.Zero);
			}
		}

		protected virtual void OnEnterPortal(Portal portal)
		{
			if (explodeAtTarget)
			{
				PortalComponent portalComponent = GetComponent<PortalComponent>();
				Vector3 velocity = portalComponent.ExitVelocity;
				// Skipped when the exit velocity is zero; otherwise the target moves only when
				// RayCallback runs with the queued ray result.
				if (Util.SafeNormalize(ref velocity))
				{
					Ray ray = new Ray(portalComponent.ExitMatrix.Translation, velocity);
					CollisionFilter filter = new CollisionFilter(PhysicsLayerFlags.WorldDetail);
					ComponentBase<PhysicsManager>.Instance.QueueRayIntersectionQuery(ray, float.PositiveInfinity, filter, 0, rayCallback);
				}
			}
		}
		protected virtual void OnExitPortal(Portal portal)
		{

		}
		private void RayCallback(RayIntersectResult result)
		{
			targetPosition = result.GetHitPos();
			targetNormal = result.hitNormal;
		}

		protected abstract void OnExplode(Vector3 hitNormal);

		protected abstract void ExplosionCallback(ExplosionResult result);

		protected Vector3 targetPosition;
		protected Vector3 targetNormal;
		protected bool explodeAtTarget;
		protected bool explodeOnContact;
		protected float blastRadius;
		protected float maxDamage;
		protected DamageType damageType;
		protected OutputCallback<ExplosionResult> explosionCallback;
		protected Player owner;
		protected bool hasExploded;

		/// <summary>
		/// The interval is zero by default; derived constructors that use a fuse set their own.
		/// </summary>
		protected GameTimer explosionCountdown = new GameTimer(TimeSpan.Zero);
		protected GameTimer explodeFreeTime = new GameTimer(TimeSpan.FromSeconds(0.5));
		protected GameTimer bounceSoundTime = new GameTimer(TimeSpan.FromSeconds(0.2));

		protected string bounceCueName;

		private OutputCallback<RayIntersectResult> rayCallback;
		protected ProjectileType projectileType = ProjectileType.None;
	}
}
