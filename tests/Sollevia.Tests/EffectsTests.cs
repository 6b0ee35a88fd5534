/*
 * Tests particle interpolation and weapon behaviour. The first two tests drive Interpolator and
 * ColorInterpolator directly, and the third loads every particle settings file through
 * ParticleManager. The rest play a two-player local deathmatch through InMatch. In those, Arm
 * hands the shooter a weapon, PlaceInAim puts the victim on the shooter's horizontal line of aim,
 * and StepUntil advances frame by frame until a condition holds or its frame budget runs out.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Sollevia.Tests
{
    public class EffectsTests
    {
        [Fact]
        public void InterpolatorIsLinearBetweenKeysAndClampsOutsideThem()
        {
            Interpolator range = new Interpolator();
            // With no keys added, GetValue returns 0.
            Assert.Equal(0f, range.GetValue(0.5f));
            range.AddValue(0.0f, 15);
            range.AddValue(0.1f, 30);
            range.AddValue(1.0f, 0);

            // 0.05 is halfway between key 0.0 (15) and key 0.1 (30): 15 + 0.5 × 15 = 22.5.
            Assert.Equal(22.5f, range.GetValue(0.05f), 3);
            // 0.55 is halfway between key 0.1 (30) and key 1.0 (0): 30 − 0.5 × 30 = 15.
            Assert.Equal(15f, range.GetValue(0.55f), 3);
            // Before the first key the first value holds, and past the last key the last value
            // holds.
            Assert.Equal(15f, range.GetValue(-1f));
            Assert.Equal(0f, range.GetValue(2f));
        }

        [Fact]
        public void ColorInterpolatorIsLinearBetweenKeys()
        {
            ColorInterpolator color = new ColorInterpolator();
            color.AddColor(0.0f, Color.Black);
            color.AddColor(1.0f, new Color(200, 100, 0));

            // Halfway from black to (200, 100, 0) halves each channel, giving (100, 50, 0). Past
            // 1.0 the last colour is kept.
            Assert.Equal(new Color(100, 50, 0), color.GetColor(0.5f));
            Assert.Equal(new Color(200, 100, 0), color.GetColor(2f));
        }

        [Fact]
        public void EveryParticleSettingsFileLoadsThroughTheParticleManager()
        {
            TestGame.Run(game =>
            {
                // The settings must be loaded before the static fields below are read.
                ParticleManager.Instance.LoadParticleSettings();
                foreach (Type type in ParticleManager.particleEffects)
                {
                    foreach (FieldInfo field in type.GetFields())
                    {
                        // Only ParticleSettings fields map to a file; other fields are skipped.
                        if (field.FieldType != typeof(ParticleSettings))
                            continue;
                        // Builds Data/ParticleEffects/<type name>/<field name>.xml. A field Smoke
                        // on a type Rocket would give Data/ParticleEffects/Rocket/Smoke.xml,
                        // relative to the working directory.
                        string path = string.Format("Data/ParticleEffects/{0}/{1}.xml", type.Name, field.Name);
                        Assert.True(File.Exists(path), path);
                        // GetValue(null) reads the static field, and each loaded setting needs at
                        // least one colour key.
                        Assert.NotEmpty(((ParticleSettings)field.GetValue(null)).Color.Colors);
                    }
                }
            });
        }

        [Theory]
        [InlineData(WeaponType.Katana, 4f)]
        [InlineData(WeaponType.MachineGun, 10f)]
        [InlineData(WeaponType.Shotgun, 10f)]
        [InlineData(WeaponType.RocketLauncher, 20f)]
        [InlineData(WeaponType.ShockRifle, 10f)]
        public void FireHurtsAPlayerInTheAim(WeaponType weaponType, float distance)
        {
            InMatch((game, shooter, victim) =>
            {
                Arm(shooter, weaponType);
                PlaceInAim(game, shooter, victim, distance);
                int health = victim.Health;
                shooter.WeaponFire();
                // The test passes on any health drop or on the victim's death within 120 frames.
                Assert.True(StepUntil(game, () => victim.Health < health || !victim.Alive, 120));
            });
        }

        [Fact]
        public void BananaCocktailIsLitThenThrownAndItsBlastHurts()
        {
            InMatch((game, shooter, victim) =>
            {
                BananaCocktail banana = (BananaCocktail)Arm(shooter, WeaponType.BananaCocktail);
                PlaceInAim(game, shooter, victim, 10f);
                int health = victim.Health;
                shooter.WeaponFire();
                // The first fire only lights the fuse; after 60 frames, a second fire throws the
                // banana.
                Assert.Equal(BananaCocktail.State.Lighting, banana.BananaState);
                TestGame.Step(game, 60);
                shooter.WeaponFire();
                Assert.Equal(BananaCocktail.State.Throwing, banana.BananaState);
                // The thrown banana must appear as a BananaProjectile within 60 frames before its
                // blast is awaited.
                Assert.True(StepUntil(game, () => EntityManager.Instance.ProjectileEntities.Exists(p => p is BananaProjectile), 60));
                Assert.True(StepUntil(game, () => victim.Health < health || !victim.Alive, 240));
            });
        }

        [Fact]
        public void BananaCocktailHeldPastItsFuseBlowsUpInTheHand()
        {
            InMatch((game, shooter, victim) =>
            {
                Arm(shooter, WeaponType.BananaCocktail);
                int health = shooter.Health;
                // Fired once and never again, so the lit banana stays in hand until the shooter's
                // own health drops or he dies.
                shooter.WeaponFire();
                Assert.True(StepUntil(game, () => shooter.Health < health || !shooter.Alive, 240));
            });
        }

        [Fact]
        public void ShockBeamOnTheBallSetsOffTheCombo()
        {
            InMatch((game, shooter, victim) =>
            {
                ShockRifle rifle = (ShockRifle)Arm(shooter, WeaponType.ShockRifle);
                // Alt fire launches the ball. The 10 frames after it is found let the ball move
                // before the beam fires.
                rifle.AltFire();
                Assert.True(StepUntil(game, () => EntityManager.Instance.ProjectileEntities.Exists(p => p is ShockProjectile), 30));
                ShockProjectile ball = (ShockProjectile)EntityManager.Instance.ProjectileEntities.Find(p => p is ShockProjectile);
                TestGame.Step(game, 10);
                // ReloadComplete is called directly before Fire, rather than waiting out a reload
                // in frames.
                rifle.ReloadComplete();
                rifle.Fire();
                // The beam must hit that same ball within 30 frames.
                Assert.True(StepUntil(game, () => ball.HitByShockRifle, 30));
            });
        }

        [Fact]
        public void CocoFlashWhitensTheScreenOfAPlayerItCatches()
        {
            InMatch((game, shooter, victim) =>
            {
                Arm(shooter, WeaponType.CocoFlash);
                PlaceInAim(game, shooter, victim, 10f);
                shooter.WeaponFire();
                // Success is the victim's flash timer turning on within 240 frames.
                Assert.True(StepUntil(game, () => victim.FlashTimer.Enabled, 240));
            });
        }

        /// <summary>
        /// A local deathmatch on the tutorial map with two local players: the first shoots, the
        /// second stands still. The shooter's aim settles over the first frames after his spawn.
        /// </summary>
        static void InMatch(Action<Game, Player, Player> test)
        {
            GameSettings settings = new GameSettings();
            settings.MapFile = "Data/Maps/tutorial.map";
            settings.GameMode = GameModeType.DeathMatch;
            settings.Theme = Theme.Desert;
            settings.TimeLimit = 10;
            settings.FragLimit = 25;
            // Two local players give the test both a shooter and a victim under direct control.
            settings.NumLocalPlayers = 2;
            TestGame.InMatch(settings, game =>
            {
                // Nine frames let the shooter's aim settle. The victim is respawned if he is dead
                // at that point, so his health can still drop.
                TestGame.Step(game, 9);
                Player shooter = game.LocalPlayers[0].Target;
                Player victim = game.LocalPlayers[1].Target;
                if (!victim.Alive)
                    victim.Respawn();
                test(game, shooter, victim);
            });
        }

        static Weapon Arm(Player player, WeaponType weaponType)
        {
            // AddWeapon runs only for a weapon the player lacks, so Weapons never holds the type
            // twice from this call.
            if (player.Weapons.Find(w => w.WeaponType == weaponType) == null)
                player.AddWeapon(EntityManager.Instance.GetWeapon(weaponType));
            player.SelectWeapon(weaponType);
            // Returns the selected weapon so callers can cast it to its concrete type.
            return player.SelectedWeapon;
        }

        static void PlaceInAim(Game game, Player shooter, Player victim, float distance)
        {
            // The aim is flattened to the horizontal plane and normalized. The victim therefore
            // stands exactly distance units along it, at the shooter's height.
            Vector3 direction = shooter.EyeAimRay.Direction;
            direction.Y = 0;
            direction.Normalize();
            victim.Position = shooter.Position + distance * direction;
            // Two frames pass after the move before the test fires.
            TestGame.Step(game, 2);
        }

        static bool StepUntil(Game game, Func<bool> condition, int maxFrames)
        {
            // The condition is checked before each step, so a condition already true costs no
            // frames. At most maxFrames steps run, and the condition is read once more for the
            // result.
            for (int i = 0; i < maxFrames && !condition(); i++)
                TestGame.Step(game, 1);
            return condition();
        }
    }
}
