using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SolleviaContent
{
    /// <summary>
    /// Characters/player: about 7 units tall, feet at y = 0, facing +Z, boxes rigidly skinned to
    /// the bones the game names, and one clip per PlayerAnimationComponent.AnimationID.
    /// </summary>
    static class PlayerModel
    {
        // Bone frames. Spine and legs: x up, y forward, z to the player's left, so that the game's
        // manual RotationX on vertebre_1 turns the torso and RotationZ on the spine bends it.
        // Arms: x forward, y left, z up, so that RotationY on a wrist (applied about the elbow)
        // raises the forearm. Wrists and fingers: the model's own axes, which weapons are built in.
        // The neck is the spine frame turned half round x.
        static readonly Matrix Spine = new Matrix(0, 1, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 1);
        static readonly Matrix Turn = Spine;

        const int Racine = 0, Vertebre1 = 1, Vertebre2 = 2, Vertebre3 = 3, Vertebre4 = 4, Vertebre5 = 5, Cou = 6, Tete = 7,
            EpauleG = 8, CoudeG = 9, PoignetG = 10, DoigtsG = 11, EpauleD = 12, CoudeD = 13, PoignetD = 14, DoigtsD = 15,
            HancheG = 16, GenouG = 17, ChevilleG = 18, HancheD = 19, GenouD = 20, ChevilleD = 21;

        static ModelData model = new ModelData();

        public static void Build(string contentDir)
        {
            Bone("racine", -1, Spine * Matrix.CreateTranslation(0, 3.5f, 0));
            Bone("vertebre_1", Racine, Matrix.Identity);
            for (int i = 2; i <= 5; i++)
                Bone("vertebre_" + i, i - 1, Matrix.CreateTranslation(0.5f, 0, 0));
            Bone("cou", Vertebre5, Matrix.CreateRotationX(MathHelper.Pi) * Matrix.CreateTranslation(0.4f, 0, 0));
            Bone("tete", Cou, Matrix.CreateTranslation(0.5f, 0, 0));
            foreach (string side in new[] { "gauche", "droite" })
            {
                float z = side == "gauche" ? 0.9f : -0.9f;
                Bone("epaule_" + side, Vertebre5, Turn * Matrix.CreateTranslation(0, 0, z));
                Bone("coude_" + side, model.Bones.Count - 1, Matrix.CreateTranslation(0, 0, -1.2f));
                Bone("poignet_" + side, model.Bones.Count - 1, Turn * Matrix.CreateTranslation(1.1f, 0, 0));
                Bone("doigts_" + side, model.Bones.Count - 1, Matrix.CreateTranslation(0, 0, 0.3f));
            }
            foreach (string side in new[] { "gauche", "droite" })
            {
                Bone("hanche_" + side, Racine, Matrix.CreateTranslation(0, 0, side == "gauche" ? 0.5f : -0.5f));
                Bone("genou_" + side, model.Bones.Count - 1, Matrix.CreateTranslation(-1.6f, 0, 0));
                Bone("cheville_" + side, model.Bones.Count - 1, Matrix.CreateTranslation(-1.6f, 0, 0));
            }

            var body = Models.Box(Models.Shirt, -0.7f, 3.0f, -0.4f, 0.7f, 3.8f, 0.4f);
            body.BoneIndices = new List<byte>();
            for (int i = 0; i < body.Vertices.Count; i++)
                body.BoneIndices.Add(Vertebre1);
            Models.Add(body, Models.Shirt, -0.65f, 3.8f, -0.38f, 0.65f, 4.8f, 0.38f, Vertebre3);
            Models.Add(body, Models.Shirt, -0.85f, 4.8f, -0.45f, 0.85f, 5.8f, 0.45f, Vertebre5);
            Models.Add(body, Models.Skin, -0.2f, 5.7f, -0.2f, 0.2f, 6.2f, 0.2f, Cou);
            Models.Add(body, Models.Skin, -0.45f, 6.1f, -0.45f, 0.45f, 7.0f, 0.5f, Tete);
            Models.Add(body, Models.Dark, -0.3f, 6.5f, 0.5f, 0.3f, 6.65f, 0.55f, Tete);
            foreach (int s in new[] { 1, -1 })
            {
                int b = s > 0 ? EpauleG : EpauleD;
                Models.Add(body, Models.Shirt, s * 0.9f - 0.2f, 4.2f, -0.2f, s * 0.9f + 0.2f, 5.7f, 0.2f, (byte)b);
                Models.Add(body, Models.Shirt, s * 0.9f - 0.18f, 4.1f, -0.2f, s * 0.9f + 0.18f, 4.5f, 1.0f, (byte)(b + 1));
                Models.Add(body, Models.Skin, s * 0.9f - 0.15f, 4.1f, 0.95f, s * 0.9f + 0.15f, 4.5f, 1.35f, (byte)(b + 2));
                b = s > 0 ? HancheG : HancheD;
                Models.Add(body, Models.Trousers, s * 0.5f - 0.3f, 1.9f, -0.3f, s * 0.5f + 0.3f, 3.2f, 0.3f, (byte)b);
                Models.Add(body, Models.Trousers, s * 0.5f - 0.25f, 0.3f, -0.25f, s * 0.5f + 0.25f, 1.95f, 0.25f, (byte)(b + 1));
                Models.Add(body, Models.Dark, s * 0.5f - 0.3f, 0, -0.3f, s * 0.5f + 0.3f, 0.35f, 0.6f, (byte)(b + 2));
            }
            model.Parts.Add(body);

            BuildClips();
            ModelWriter.Write(contentDir, "Characters/player", model);
        }

        static void Bone(string name, int parent, Matrix bindPose)
        {
            model.Bones.Add(new BoneData { Name = name, Parent = parent, BindPose = bindPose });
        }

        /// <summary>
        /// A clip keyframe turning a bone about its own joint by a rotation in its own frame: the
        /// player multiplies the bind pose by it, and bindPose × key = rotation × bindPose.
        /// </summary>
        static Matrix Key(int bone, Matrix rotation)
        {
            Matrix bind = model.Bones[bone].BindPose;
            return Matrix.Invert(bind) * rotation * bind;
        }

        /// <summary>A clip of 9 keyframes; each channel gives a bone and its rotation at t in 0..1.</summary>
        static void Clip(string name, double seconds, params Tuple<int, Func<float, Matrix>>[] channels)
        {
            var clip = new ClipData { Duration = TimeSpan.FromSeconds(seconds) };
            foreach (BoneData bone in model.Bones)
                clip.Channels.Add(new List<KeyValuePair<TimeSpan, Matrix>>());
            foreach (var channel in channels)
                for (int i = 0; i <= 8; i++)
                    clip.Channels[channel.Item1].Add(new KeyValuePair<TimeSpan, Matrix>(
                        TimeSpan.FromSeconds(seconds * i / 8), Key(channel.Item1, channel.Item2(i / 8f))));
            model.Clips[name] = clip;
        }

        static Tuple<int, Func<float, Matrix>> C(int bone, Func<float, Matrix> pose)
        {
            return Tuple.Create(bone, pose);
        }

        // Rotations in the bones' own frames: legs swing and spine bends about z, arms pitch about -y
        // (positive raises them), the root tips about z (positive falls forwards) or x (sideways).
        static Matrix Leg(float angle) { return Matrix.CreateRotationZ(-angle); }
        static Matrix Arm(float angle) { return Matrix.CreateRotationY(-angle); }
        static float Wave(float t) { return (float)Math.Sin(t * MathHelper.TwoPi); }
        static float Bump(float t) { return (float)Math.Sin(t * MathHelper.Pi); }

        static void BuildClips()
        {
            // The left foot reaches forward and lands at a quarter of the run, the right one at
            // three quarters; the knee of the leg behind bends.
            Clip("Run", 0.8,
                C(HancheG, t => Leg(0.6f * Wave(t))), C(HancheD, t => Leg(-0.6f * Wave(t))),
                C(GenouG, t => Leg(-0.8f * Math.Max(0, -Wave(t)))), C(GenouD, t => Leg(-0.8f * Math.Max(0, Wave(t)))));
            // Backwards the feet swap: the right foot lands at a quarter.
            Clip("Reverse", 0.8,
                C(HancheG, t => Leg(-0.6f * Wave(t))), C(HancheD, t => Leg(0.6f * Wave(t))),
                C(GenouG, t => Leg(-0.8f * Math.Max(0, Wave(t)))), C(GenouD, t => Leg(-0.8f * Math.Max(0, -Wave(t)))));

            Hold("HoldMg2Hands", 0, 0);
            Hold("HoldMg1Hand", 0, -1.3f);
            Hold("HoldRl", 0.2f, 0.2f);
            Hold("HoldShotgun", 0, 0.1f);
            Hold("HoldShock", 0, 0.1f);
            Hold("HoldKatana", -0.3f, -1.3f);
            Hold("HoldCocktail", -0.4f, -1.3f);
            Recoil("FireMg2Hands", 0.2, 0.25f, true);
            Recoil("FireMg1Hand", 0.2, 0.25f, false);
            Recoil("FireRl", 0.5, 0.6f, true);
            Recoil("FireShotgun", 0.4, 0.5f, true);
            Recoil("FireShock", 0.4, 0.4f, true);
            Reload("ReloadMg2Hands", 1.5);
            Reload("ReloadMg1Hand", 1.2);
            Reload("ReloadRl", 1.5);
            Reload("ReloadShotgunStart", 0.3);
            Reload("ReloadShotgunMiddle", 0.4);
            Reload("ReloadShotgunEnd", 0.3);

            Clip("Jump", 0.3, C(HancheG, t => Leg(0.7f * t)), C(HancheD, t => Leg(0.7f * t)),
                C(GenouG, t => Leg(-1.2f * t)), C(GenouD, t => Leg(-1.2f * t)));
            Clip("Land", 0.3, C(HancheG, t => Leg(0.5f * Bump(t))), C(HancheD, t => Leg(0.5f * Bump(t))),
                C(GenouG, t => Leg(-1.0f * Bump(t))), C(GenouD, t => Leg(-1.0f * Bump(t))));
            Clip("HitFrontRight", 0.3, C(Vertebre2, t => Matrix.CreateRotationX(-0.5f * Bump(t)) * Matrix.CreateRotationZ(-0.3f * Bump(t))));
            Clip("HitFrontLeft", 0.3, C(Vertebre2, t => Matrix.CreateRotationX(0.5f * Bump(t)) * Matrix.CreateRotationZ(-0.3f * Bump(t))));

            // Deaths tip the whole body over about the hips and lower it to the ground.
            Die("DieBalls", t => Matrix.CreateRotationZ(-MathHelper.PiOver2 * t));
            Die("DieFlyBack", t => Matrix.CreateRotationZ(-MathHelper.PiOver2 * t));
            Die("DieFlyForwards", t => Matrix.CreateRotationZ(MathHelper.PiOver2 * t));
            Die("DieSideways", t => Matrix.CreateRotationX(MathHelper.PiOver2 * t));

            Clip("AttackKatana", 0.5, C(EpauleD, t => Arm(2.4f - 2.2f * t) * Matrix.CreateRotationZ(0.8f * t - 0.4f)),
                C(PoignetD, t => Matrix.CreateRotationX(MathHelper.PiOver2)), C(Vertebre3, t => Matrix.CreateRotationX(-0.6f * Bump(t))));
            Clip("BlockKatana1", 0.4, C(EpauleD, t => Arm(-0.6f * t) * Matrix.CreateRotationZ(-1.2f * t)));
            Clip("BlockKatana2", 0.4, C(EpauleD, t => Arm(1.8f * t)), C(EpauleG, t => Arm(1.8f * t)));
            Clip("SmokeCocktail", 1.5, C(EpauleG, t => Arm(1.4f * Bump(t))), C(CoudeG, t => Arm(1.0f * Bump(t))));
            Clip("ThrowCocktail", 0.5, C(EpauleD, t => Arm(2.5f * Bump(t) - 0.5f * t)),
                C(Vertebre3, t => Matrix.CreateRotationX(0.4f * Bump(t))));
            Clip("LightCocktail", 0.6, C(EpauleG, t => Arm(0.6f * Bump(t)) * Matrix.CreateRotationZ(-0.4f * Bump(t))));
            // The settings preview: a slow look around and a wave.
            Clip("SettingsAnim", 2.0, C(Cou, t => Matrix.CreateRotationX(0.4f * Wave(t))),
                C(EpauleG, t => Arm(1.6f) * Matrix.CreateRotationX(0.4f * Wave(2 * t))),
                C(Vertebre2, t => Matrix.CreateRotationX(0.15f * Wave(t))));
        }

        /// <summary>Raises the right arm by right; lowers the left forearm by left (negative).</summary>
        static void Hold(string name, float right, float left)
        {
            Clip(name, 1.0, C(EpauleD, t => Arm(right + 0.03f * Wave(t))), C(CoudeG, t => Arm(left + 0.03f * Wave(t))));
        }

        static void Recoil(string name, double seconds, float kick, bool bothHands)
        {
            if (bothHands)
                Clip(name, seconds, C(EpauleD, t => Arm(kick * Bump(t))), C(EpauleG, t => Arm(kick * Bump(t))),
                    C(Vertebre4, t => Matrix.CreateRotationZ(-0.3f * kick * Bump(t))));
            else
                Clip(name, seconds, C(EpauleD, t => Arm(kick * Bump(t))));
        }

        static void Reload(string name, double seconds)
        {
            Clip(name, seconds, C(EpauleD, t => Arm(-0.8f * Bump(t))), C(CoudeG, t => Arm(0.9f * Bump(t))));
        }

        static void Die(string name, Func<float, Matrix> fall)
        {
            Clip(name, 0.6, C(Racine, t => fall(t) * Matrix.CreateTranslation(-2.8f * t, 0, 0)));
        }
    }
}
