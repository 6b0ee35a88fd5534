using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    /// <summary>
    /// Throwable weapon with one round in the clip: the first fire lights the fuse, the second
    /// throws the cocktail, which is released when a 0.44 s countdown expires. A fuse that burns
    /// down in the hand drops the cocktail where it is, with no time left.
    /// </summary>
    public class BananaCocktail : Weapon
    {
        public enum State
        {
            Lighting,
            Throwing,
        }

        /// <summary>
        /// The full fuse, from lighting to explosion. BananaProjectile measures the fuse spark
        /// against it.
        /// </summary>
        public static readonly TimeSpan FuseTime = TimeSpan.FromSeconds(3.0);

        State bananaState;
        bool hidden;
        GameTimer fuseCountdown = new GameTimer(FuseTime);
        GameTimer releaseCountdown = new GameTimer(TimeSpan.FromSeconds(0.44));

        // Lit in the hand, then handed over to the projectile
        FuseEffect fuseEffect;
        Cue fuseSound;

        /// <summary>
        /// What the last fire did, so the player animation picks the lighting or the throwing
        /// clip.
        /// </summary>
        public State BananaState { get { return bananaState; } }

        bool IsLit { get { return fuseEffect != null; } }
        bool IsThrowing { get { return releaseCountdown.Enabled; } }

        public override bool CanSwitchWeapon { get { return !IsLit; } }
        public override bool CanDropWeapon { get { return !IsThrowing && Visible; } }

        public BananaCocktail()
        {
            this.modelName = "Weapons/banana_cocktail";
            this.coolDownTime = TimeSpan.FromSeconds(0.8);
            this.reloadTime = TimeSpan.FromSeconds(0.5);
            this.maxAmmoInClip = 1;
            this.maxSpareAmmo = 3;
        }

        public override void Create()
        {
            base.Create();
            ammoInClip = 1;
            spareAmmo = 1;
            bananaState = State.Lighting;
            hidden = false;
            fuseCountdown.Stop();
            releaseCountdown.Stop();
        }

        public override void Fire()
        {
            if (!IsLit)
            {
                bananaState = State.Lighting;
                fuseCountdown.PlayOnce();

                Vector3 fusePos, tangent;
                BananaProjectile.GetFusePosition(1.0f, out fusePos, out tangent);
                fuseEffect = ParticleManager.Instance.CreateFuseEffect(this, fusePos, tangent);
                fuseSound = SoundManager.Instance.Play3DCue("Banana Fuse", this, true);
            }
            else if (!IsThrowing)
            {
                bananaState = State.Throwing;
                SoundManager.Instance.Play3DCue("Banana Throw", Owner);
                releaseCountdown.PlayOnce();
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            if (releaseCountdown.AddTime(elapsedTime))
                ReleaseBananaCocktail(true);

            if (fuseCountdown.AddTime(elapsedTime))
                ReleaseBananaCocktail(false);

            if (fuseEffect != null)
            {
                // The spark runs down the fuse in the hand as it does on the projectile.
                fuseEffect.SetWorldMatrix(WorldMatrix);

                Vector3 pos, tangent;
                BananaProjectile.GetFusePosition(fuseCountdown.TimeLeftFraction, out pos, out tangent);
                fuseEffect.SetPose(pos, tangent);
            }

            if (hidden) Visible = false;
        }

        /// <summary>
        /// Hands the lit fuse over to a projectile, thrown along the aim or just let go, with the
        /// fuse time that is left. Only a non-remote owner spawns it; a remote copy puts its fuse
        /// out and waits for the projectile from the network.
        /// </summary>
        void ReleaseBananaCocktail(bool thrown)
        {
            Player p = Owner;
            DecreaseAmmo();

            TimeSpan timeLeft = fuseCountdown.TimeLeft;
            if (timeLeft < TimeSpan.Zero || !fuseCountdown.Enabled)
                timeLeft = TimeSpan.Zero;
            fuseCountdown.Stop();
            releaseCountdown.Stop();

            if (p.PlayerType != PlayerType.Remote)
            {
                Vector3 velocity = p.Velocity;
                Vector3 angularVelocity = Vector3.Zero;
                if (thrown)
                {
                    // The same arc as the Coco Flash throw.
                    Vector3 throwDir = p.AimPosition - p.Position;
                    float dist = throwDir.Length();
                    throwDir /= dist;
                    throwDir.Y += 1;
                    float throwSpeed = Math.Min(dist + 5, 50);
                    velocity = throwSpeed * throwDir + 0.25f * p.Velocity;
                    angularVelocity = 2 * Vector3.Cross(Vector3.Up, p.Velocity);
                }
                EntityManager.Instance.CreateBananaProjectile(p, Position, Rotation, velocity,
                    angularVelocity, timeLeft, fuseEffect, fuseSound, thrown);
            }
            else
            {
                PutOutFuse();
            }

            fuseEffect = null;
            fuseSound = null;
            hidden = true;
        }

        void PutOutFuse()
        {
            if (fuseEffect != null)
                fuseEffect.Owner = null;
            if (fuseSound != null)
                fuseSound.Stop(AudioStopOptions.AsAuthored);
            fuseEffect = null;
            fuseSound = null;
            fuseCountdown.Stop();
            releaseCountdown.Stop();
        }

        public override void ReloadComplete()
        {
            base.ReloadComplete();
            hidden = false;
        }

        public override void OnDropWeapon()
        {
            // A lit cocktail that falls from the hand goes out.
            PutOutFuse();
            base.OnDropWeapon();
        }

        public override void OnEntityRemoved()
        {
            PutOutFuse();
            base.OnEntityRemoved();
        }

        public override void ReleaseEntity()
        {
            EntityManager.Instance.ReleaseBananaCocktail(this);
        }
    }
}
