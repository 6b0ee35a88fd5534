/*
 * Util holds the program's shared rendering and math helpers. Its static constructor runs once,
 * before the class is first used, and fills the quad index table and configures the custom render
 * states. LoadShaderParams writes effect-parameter indices into the static fields of parameter
 * classes, and SetTransparency then uses ModelShaderParams.Alpha as one of those indices. The
 * Random instance, the existingAssets cache and numberBuffer are static state shared by every
 * caller. The remaining methods are independent extension and math helpers: random directions,
 * normalization, HSV conversion, bounding boxes and allocation-free number formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    internal static class Util
    {
        /// <summary>
        /// Sizes QuadIndices at six indices per quad, so 10000 quads give 60000 entries.
        /// </summary>
        public const int MaxQuadElements = 10000;
        /// <summary>
        /// SetTransparency treats any alpha at or below this as invisible and returns before
        /// touching any effect.
        /// </summary>
        public const float MinimumRenderTransparency = 0.01f;
        public const float MinimumShadowTransparency = 0.5f;

        /// <summary>
        /// This one generator is shared by NextFloat callers here, RandomDeviantSurface, GetRandom
        /// and Shuffle.
        /// </summary>
        public static Random Random = new Random();
        /// <summary>
        /// Normalizing (0.4, -1, -0.4) divides by sqrt(1.32), about 1.149, which gives roughly
        /// (0.348, -0.870, -0.348): mostly downward.
        /// </summary>
        public static readonly Vector3 LightDirection = Vector3.Normalize(new Vector3(0.4f, -1, -0.4f));

        // Precomputed index data for rendering quads
        public static readonly short[] QuadIndices = new short[MaxQuadElements * 6];

        // A cache to store whether an asset exists on the filesystem
        private static Dictionary<String, bool> existingAssets = new Dictionary<string, bool>();

        #region Render States

        public static readonly RasterizerState NegativeDepthBias = new RasterizerState();
        public static readonly RasterizerState DecalRasterizerState = new RasterizerState();
        public static readonly RasterizerState ParticleEffectRasterizerState = new RasterizerState();
        public static readonly RasterizerState WireframeRasterizerState = new RasterizerState();
        public static readonly BlendState MinimapBlendState = new BlendState();
        public static readonly SamplerState BillboardChainSamplerState = new SamplerState();
        public static readonly SamplerState ShadowMapSamplerState = new SamplerState();

        public static readonly BlendState DefaultBlendState = BlendState.Opaque;
        public static readonly SamplerState DefaultSamplerState = SamplerState.LinearClamp;
        public static readonly DepthStencilState DefaultDepthStencilState = DepthStencilState.Default;
        public static readonly RasterizerState DefaultRasterizerState = RasterizerState.CullCounterClockwise;
        #endregion

        /// <summary>
        /// AppendNumber collects digits here in reverse order; every call reuses this one
        /// 16-character buffer.
        /// </summary>
        private static char[] numberBuffer = new char[16];

        /// <summary>
        /// Each quad i owns vertices 4i to 4i+3, and its six indices form two triangles that share
        /// the edge between its second and third vertices.
        /// </summary>
        static Util()
        {
            for (int i = 0; i < MaxQuadElements; i++)
            {
                // For example, quad 2 writes 8, 9, 10, 10, 9, 11 into entries 12 to 17.
                QuadIndices[i * 6] = (short) (i * 4);
                QuadIndices[i * 6 + 1] = (short) (i * 4 + 1);
                QuadIndices[i * 6 + 2] = (short) (i * 4 + 2);
                QuadIndices[i * 6 + 3] = (short) (i * 4 + 2);
                QuadIndices[i * 6 + 4] = (short) (i * 4 + 1);
                QuadIndices[i * 6 + 5] = (short) (i * 4 + 3);
            }

            // A negative depth bias pulls geometry a little toward the camera, so it wins the
            // depth test against a coplanar surface.
            NegativeDepthBias.DepthBias = -0.000001f;

            ParticleEffectRasterizerState.DepthBias = -0.001f;
            ParticleEffectRasterizerState.SlopeScaleDepthBias = -0.001f;

            DecalRasterizerState.DepthBias = -0.00001f;
            // Decals cull clockwise faces, which is the opposite winding from
            // DefaultRasterizerState (CullCounterClockwise).
            DecalRasterizerState.CullMode = CullMode.CullClockwiseFace;

            // With source factor DestinationColor and destination factor Zero, the result is
            // source times destination, a multiply blend.
            MinimapBlendState.ColorDestinationBlend = Blend.Zero;
            MinimapBlendState.ColorSourceBlend=Blend.DestinationColor;

            // Billboard chain textures are clamped across U and repeat along V.
            BillboardChainSamplerState.AddressU = TextureAddressMode.Clamp;
            BillboardChainSamplerState.AddressV = TextureAddressMode.Wrap;

            // Point filtering keeps neighbouring shadow-map texels from being blended together.
            ShadowMapSamplerState.Filter = TextureFilter.Point;
        }

        /// <summary>
        /// Gives every effect the same light: a 0.6 grey light from LightDirection and 0.4 grey
        /// ambient. BasicEffect gets it through its built-in light properties, and any other effect
        /// through named parameters.
        /// </summary>
        public static void SetupDirectionalLighting(Effect effect)
        {
            Vector3 LightColor = new Vector3(0.6f);
            Vector3 AmbientColor = new Vector3(0.4f);

            BasicEffect basicEffect = effect as BasicEffect;
            if (basicEffect != null)
            {
                // Lighting is computed per vertex on the BasicEffect path.
                basicEffect.PreferPerPixelLighting = false;
                basicEffect.LightingEnabled = true;
                basicEffect.DirectionalLight0.Enabled = true;
                basicEffect.DirectionalLight0.Direction = LightDirection;
                basicEffect.DirectionalLight0.DiffuseColor = LightColor;
                basicEffect.AmbientLightColor = AmbientColor;
            }
            else
            {
                // A custom shader may lack some of these parameters, and the null checks below
                // skip any that are missing.
                EffectParameter direction = effect.Parameters["LightDirection"];
                EffectParameter lightColor = effect.Parameters["LightColor"];
                EffectParameter ambientColor = effect.Parameters["AmbientColor"];

                if (direction != null)
                    direction.SetValue(LightDirection);
                if (lightColor != null)
                    lightColor.SetValue(LightColor);
                if (ambientColor != null)
                    ambientColor.SetValue(AmbientColor);
            }
        }

        /// <summary>
        /// Load indices for shader parameters for quick indexed access later
        /// </summary>
        public static void LoadShaderParams()
        {
           LoadShaderParams("Shaders/ModelShader", typeof(ModelShaderParams));
           LoadShaderParams("Shaders/ShockBall", typeof(ShockBallParams));
            LoadShaderParams("Shaders/GaussianBlur", typeof(GaussianBlurParams));
        }

        /// <summary>
        /// Loads the effect and, by reflection, stores in each public field of classType the index
        /// of the parameter with the same name. The null target below means the fields are static.
        /// A field with no matching parameter keeps whatever value it already had.
        /// </summary>
        public static void LoadShaderParams(string shaderName, Type classType)
        {
            Effect effect = Game.Instance.Content.Load<Effect>(shaderName);
            EffectParameterCollection paramCollection = effect.Parameters;

            // For each param in the param class
            foreach (FieldInfo field in classType.GetFields())
            {
                // This is a linear scan over all parameters for each field; break stops at the
                // first name match.
                int index;
                for (index = 0; index < paramCollection.Count; ++index)
                    if (paramCollection[index].Name == field.Name)
                    {
                        field.SetValue(null, index);
                        break;
                    }
            }
        }

        /// <summary>
        /// Example: alpha 0.005 returns FullyTransparent with no effects changed. Alpha 0.5 sets
        /// Alpha on every part, switches the device to NonPremultiplied blending and returns
        /// Translucent. Alpha 1 sets Alpha, leaves the blend state as it is and returns
        /// FullyOpaque.
        /// </summary>
        public static TransparencyState SetTransparency(SolleviaModel model, float alpha)
        {
            if (alpha <= MinimumRenderTransparency)
                return TransparencyState.FullyTransparent;

            foreach (SolleviaModel.ModelPart part in model.ModelParts)
                part.Effect.Parameters[ModelShaderParams.Alpha].SetValue(alpha);

            if (alpha < 1.0f)
            {
                Game.Instance.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
                return TransparencyState.Translucent;
            }
            else
                return TransparencyState.FullyOpaque;
        }

        //Shared init code for various spritebatch pipelines such as the save dialog, shell UI, and in-game HUD
        public static void ResetSpriteBatchRenderStates()
        {
            // Only the blend and depth-stencil states are reset here; rasterizer and sampler
            // states keep their current values.
            GraphicsDevice g = Game.Instance.GraphicsDevice;
            g.BlendState = DefaultBlendState;
            g.DepthStencilState = DefaultDepthStencilState;
        }

        /// <summary>
        /// Caches results in existingAssets, both found and missing, so each name hits the file
        /// system once. A file that appears later is still reported missing. The probed path is
        /// RootDirectory/assetName.xnb.
        /// </summary>
        public static bool AssetExists(String assetName)
        {
            bool exists;

            if (existingAssets.TryGetValue(assetName, out exists))
                return exists;

            exists = System.IO.File.Exists(Game.Instance.Content.RootDirectory + "/" + assetName + ".xnb");

            existingAssets[assetName] = exists;
            return exists;
        }

        /// <summary>
        /// Interpolate between two transform (rotation+translation) matrices using slerp for rotation and linear interpolation for translation
        /// </summary>
        public static Matrix SlerpTransform(Matrix start, Matrix end, float amount)
        {
            // Rotate smoothly between start and end
            Quaternion startRot, endRot, currentRot;
            // The quaternions take only the rotation part. The translation row M41 to M43 is
            // interpolated linearly below, so with amount 0.25, an X moving from 0 to 8 gives 2.
            Quaternion.CreateFromRotationMatrix(ref start, out startRot);
            Quaternion.CreateFromRotationMatrix(ref end, out endRot);
            Quaternion.Slerp(ref startRot, ref endRot, amount, out currentRot);
            Matrix currentMatrix = Matrix.CreateFromQuaternion(currentRot);
            // Interpolate position smoothly
            currentMatrix.M41 = start.M41 + (end.M41 - start.M41) * amount;
            currentMatrix.M42 = start.M42 + (end.M42 - start.M42) * amount;
            currentMatrix.M43 = start.M43 + (end.M43 - start.M43) * amount;

            return currentMatrix;
        }

        /// <summary>
        /// Create a matrix from a rotation and a translation
        /// </summary>
        public static Matrix ComposeMatrix(Quaternion rotation, Vector3 translation)
        {
            Matrix rotationMatrix = Matrix.CreateFromQuaternion(rotation);
            rotationMatrix.Translation = translation;
            return rotationMatrix;
        }

        /// <summary>
        /// Crossing with UnitX gives a vector at right angles to normal, and UnitY is the fallback
        /// when normal lies along X. For example, (0,0,1) gives (0,1,0), while (1,0,0) falls back
        /// and gives (0,0,1).
        /// </summary>
        public static Vector3 Perpendicular(this Vector3 normal)
        {
            Vector3 perpendicular = Vector3.Cross(normal, Vector3.UnitX);
            // If normal is parallel to Vector3.UnitX, the cross product above would be zero
            if (perpendicular.LengthSquared() < 0.000000000001f)
                perpendicular = Vector3.Cross(normal, Vector3.UnitY);

            perpendicular.Normalize();
            return perpendicular;
        }

        //Pick a semirandom vector that is not too far away from this normal
        //Essentially volume sampling a hemisphere cone
        public static Vector3 RandomDeviantVolume(this Vector3 normal, float maxAngle)
        {
            // The tilt angle is drawn uniformly from 0 up to maxAngle and then handed to
            // RandomDeviantSurface.
            return normal.RandomDeviantSurface(NextFloat(Random, maxAngle));
        }

        //Pick a semirandom vector that exactly angle away from this normal
        public static Vector3 RandomDeviantSurface(this Vector3 normal, float angle)
        {
            // A perpendicular spun by a random amount around normal becomes a random axis at right
            // angles to it. Rotating normal about that axis by angle tilts it exactly that far
            // away. CreateFromAxisAngle expects a unit axis, so normal should already be
            // normalized.
            Vector3 perpendicular = normal.Perpendicular();

            //Spin along the normal
            Quaternion roll = Quaternion.CreateFromAxisAngle(normal, NextFloat(Random, MathHelper.TwoPi));
            perpendicular = Vector3.Transform(perpendicular, roll);

            //Rotate about the plane defined by the normal and the perpendicular, away from the normal by the given angle
            roll = Quaternion.CreateFromAxisAngle(perpendicular, angle);
            return Vector3.Transform(normal, roll);
        }

        /// <summary>
        /// Set a vector to have a length of exactly 1 while avoiding divide by zero errors.
        /// </summary>
        public static bool SafeNormalize(ref Vector3 vector)
        {
            float length = vector.Length();
            // Any vector of length 1e-6 or less is left unchanged and false is returned. Otherwise
            // each component is divided by the length.
            if (length > 0.000001)
            {
                vector.X = vector.X / length;
                vector.Y = vector.Y / length;
                vector.Z = vector.Z / length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set a vector to have a length of exactly 1 while avoiding divide by zero errors.
        /// </summary>
        public static bool SafeNormalize(ref Vector3 vector, out float length)
        {
            // length is always written and holds the original length, even when the method returns
            // false.
            length = vector.Length();
            if (length > 0.000001)
            {
                vector.X = vector.X / length;
                vector.Y = vector.Y / length;
                vector.Z = vector.Z / length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set a vector to have a length of exactly 1 while avoiding divide by zero errors.
        /// </summary>
        public static bool SafeNormalize(ref Vector2 vector)
        {
            float length = vector.Length();
            if (length > 0.000001)
            {
                vector.X = vector.X / length;
                vector.Y = vector.Y / length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is Position + dist * Direction. Direction is not normalized here, so dist counts in
        /// multiples of Direction's length.
        /// </summary>
        public static Vector3 GetPosition(this Ray ray, float dist)
        {
            return new Vector3(ray.Position.X + dist * ray.Direction.X,
                               ray.Position.Y + dist * ray.Direction.Y,
                               ray.Position.Z + dist * ray.Direction.Z);
        }

        /// <summary>
        /// Returns a Quaternion that represents the rotation from one vector to another
        /// </summary>
        public static Quaternion GetRotationTo(this Vector3 src, Vector3 dest)
        {
            // Vector3 is a struct passed by value, so these normalizations change only the local
            // copies, not the caller's vectors.
            src.Normalize();
            dest.Normalize();
            float dot = Vector3.Dot(src, dest);
            // Identical directions need no rotation.
            if (dot >= 1.0f)
            {
                return Quaternion.Identity;
            }
            // For nearly opposite vectors, any axis at right angles to src works, and the result
            // is a half turn about it. UnitY replaces UnitX when src lies along X.
            if (dot < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.UnitX, src);
                if (axis.LengthSquared() < 0.000000000001f)
                {
                    axis = Vector3.Cross(Vector3.UnitY, src);
                }
                axis.Normalize();
                return Quaternion.CreateFromAxisAngle(axis, MathHelper.Pi);
            }
            // s is 2cos(θ/2), and the cross product is sinθ times the axis. Dividing it by s gives
            // sin(θ/2) times the axis, with w = cos(θ/2). Example: src X and dest Y give dot 0, s
            // = √2 and q = (0, 0, 0.707, 0.707), a 90° turn about Z.
            float s = (float) Math.Sqrt((1f + dot) * 2f);
            float invs = 1f / s;
            Vector3 c = Vector3.Cross(src, dest);
            Quaternion q = new Quaternion(c.X * invs, c.Y * invs, c.Z * invs, s * 0.5f);
            q.Normalize();
            return q;
        }

        /// <summary>
        /// OuterProduct(Vector3 u, Vector3 v) returns A=(u)(v^T), where
        /// u = [ux uy uz] and v^T = 
        /// | vx |
        /// | vy |
        /// | vz |
        /// A is the matrix
        /// | ux*vx  ux*vy  ux*vz |
        /// | uy*vx  uy*vy  uy*vz |
        /// | uz*vx  uz*vy  uz*vz |
        /// </summary>
        public static Matrix OuterProduct(Vector3 u, Vector3 v)
        {
            // Only the upper 3x3 block is set. Every other element, including M44, stays 0.
            return new Matrix
            {
                M11 = u.X * v.X,
                M12 = u.X * v.Y,
                M13 = u.X * v.Z,

                M21 = u.Y * v.X,
                M22 = u.Y * v.Y,
                M23 = u.Y * v.Z,

                M31 = u.Z * v.X,
                M32 = u.Z * v.Y,
                M33 = u.Z * v.Z
            };
        }

        /// <summary>
        /// NextDouble is in [0,1), so the result lies in [min, max).
        /// </summary>
        public static float NextFloat(this Random random, float min, float max)
        {
            return (float) random.NextDouble() * (max - min) + min;
        }

        public static float NextFloat(this Random random, float max)
        {
            return (float)random.NextDouble() * max;
        }

        /// <summary>
        /// Uses the shared Random. An empty array gets index 0 from Next(0), and the indexer then
        /// throws.
        /// </summary>
        public static T GetRandom<T>(this T[] source)
        {
            return source[Random.Next(source.Length)];
        }

        public static void DrawShadowedString(this SpriteBatch batch, SpriteFont font, string text, Vector2 position, Color color)
        {
            // The black copy is drawn first, one pixel down and right, so the coloured text is
            // drawn over it.
            batch.DrawString(font, text, position + Vector2.One, Color.Black);
            batch.DrawString(font, text, position, color);
        }

        public static void DrawShadowedString(this SpriteBatch batch, SpriteFont font, StringBuilder text, Vector2 position, Color color)
        {
            batch.DrawString(font, text, position + Vector2.One, Color.Black);
            batch.DrawString(font, text, position, color);
        }

        public static void DrawOutlinedString(this SpriteBatch batch, SpriteFont font, string text, Vector2 position, Color color)
        {
            // Four black copies at the diagonal one-pixel offsets surround the final coloured
            // draw, forming an outline.
            batch.DrawString(font, text, position + new Vector2(1,1), Color.Black);
            batch.DrawString(font, text, position + new Vector2(1, -1), Color.Black);
            batch.DrawString(font, text, position + new Vector2(-1, -1), Color.Black);
            batch.DrawString(font, text, position + new Vector2(-1, 1), Color.Black);
            batch.DrawString(font, text, position, color);
        }

        /// <summary>
        /// Widens the box just enough to contain point; a point already inside leaves it unchanged.
        /// </summary>
        public static void Expand(ref BoundingBox box, Vector3 point)
        {
            box.Min = Vector3.Min(box.Min, point);
            box.Max = Vector3.Max(box.Max, point);
        }

        /// <summary>
        /// Each face moves outward by inflate, so every dimension grows by twice that amount; a
        /// negative value shrinks the box.
        /// </summary>
        public static void Inflate(ref BoundingBox box, float inflate)
        {
            box.Min = box.Min - new Vector3(inflate);
            box.Max = box.Max + new Vector3(inflate);
        }

        /// <summary>
        /// On the first point the box collapses onto it instead of merging with its old bounds.
        /// Without this, a default box would always include the origin.
        /// </summary>
        public static void Expand(ref BoundingBox box, Vector3 point, ref bool firstPoint)
        {
            if (firstPoint)
            {
                box.Min = box.Max = point;
                firstPoint = false;
            }
            else
                Expand(ref box, point);
        }

        public static void Swap<T>(ref T obj1, ref T obj2)
        {
            T temp = obj1;
            obj1 = obj2;
            obj2 = temp;
        }

        /// <summary>
        /// Max is applied last, so when min exceeds max the result is max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Full saturation, full value and opaque alpha.
        /// </summary>
        public static Color GetColorFromHue(float hue)
        {
            return GetHSVColor(hue, 1.0f, 1.0f, 1.0f);
        }

        public static float GetHueFromColor(Color color)
        {
            float h, s, v;
            GetHSVFromColor(color, out h, out s, out v);
            return h;
        }

        /// <summary>
        /// Produces h in degrees from 0 to below 360, with s and v from 0 to 1. Pure green
        /// (0,255,0) gives max = g = 1 and min 0, so h = 120, s = 1 and v = 1. The red branch adds
        /// 360 and takes the remainder, which turns a negative hue such as -30 into 330.
        /// </summary>
        public static void GetHSVFromColor(Color color, out float h, out float s, out float v)
        {
            float r = (float)color.R / 255.0f;
            float g = (float)color.G / 255.0f;
            float b = (float)color.B / 255.0f;

            float min = Math.Min(r, Math.Min(g, b));
            float max = Math.Max(r, Math.Max(g, b));

            // Hue
            if (max == min)
                h = 0;
            else if (max == r)
                h = (60 * (g - b) / (max - min) + 360) % 360.0f;
            else if (max == g)
                h = (60 * (b - r) / (max - min) + 120);
            else if (max == b)
                h = 60 * (r - g) / (max - min) + 240;
            else
                h = 0;

            // Saturation
            if (max == 0)
                s = 0;
            else
                s = (max - min) / max;

            v = max;
        }

        /// Converts HSV values to a color
        public static Color GetHSVColor(float h, float s, float v, float alpha)
        {
            // i is the 60° sector and f the position within it; i % 6 sends h = 360 back to sector
            // 0. Example: h = 200 with s = v = 1 gives i = 3 and f ≈ 0.333, so p = 0 and q ≈
            // 0.667, giving colour (0, 0.667, 1).
            int i = (int)Math.Abs((h / 60.0f));
            float f = (h / 60.0f) - i;
            i = i % 6;
            if (f > 1)
                f = 1;
            if (f < 0)
                f = 0;
            float p = v * (1f - s);
            float q = v * (1f - (f * s));
            float t = v * (1f - ((1 - f) * s));
            float r;
            float green;
            float b;
            switch (i)
            {
                default:
                    throw new Exception("This code should be unreachable in theory");
                case 0:
                    r = v;
                    green = t;
                    b = p;
                    break;
                case 1:
                    r = q;
                    green = v;
                    b = p;
                    break;
                case 2:
                    r = p;
                    green = v;
                    b = t;
                    break;
                case 3:
                    r = p;
                    green = q;
                    b = v;
                    break;
                case 4:
                    r = t;
                    green = p;
                    b = v;
                    break;
                case 5:
                    r = v;
                    green = p;
                    b = q;
                    break;
            }

            // These are float channels, so each component is read on a 0 to 1 scale.
            return new Color(r, green, b, alpha);
        }
        /// <summary>
        /// Fisher–Yates shuffle: k is drawn from [0, n) before n is decremented, so the last
        /// unshuffled slot can swap with any earlier slot, including itself.
        /// </summary>
        public static void Shuffle<T>(this IList<T> array)
        {
            var n = array.Count;
            while (n > 1)
            {
                var k = Random.Next(n);
                n--;
                var temp = array[n];
                array[n] = array[k];
                array[k] = temp;
            }
        }

        /// <summary>
        /// Falls back to the enum name when there is no Sollevia DescriptionAttribute. A value that
        /// matches no single named member, such as a flag combination, makes GetField return null
        /// and throws.
        /// </summary>
        public static string Description(this Enum e)
        {
            var attributes = (DescriptionAttribute[])e.GetType().GetField(e.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Text : e.ToString();
        }

        /// <summary>
        /// Conditional("DEBUG") removes these calls, and the evaluation of their arguments, from
        /// builds without DEBUG defined; the bodies here are empty.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void CheckValidity(this Quaternion value)
        {

        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void CheckValidity(this Vector3 value)
        {

        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void CheckValidity(this float value)
        {

        }

        /// <summary>
        /// Math.Round rounds midpoints to even by default: 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static void Round(ref Vector2 value)
        {
            value.X = (float) Math.Round(value.X);
            value.Y = (float) Math.Round(value.Y);
        }

        #region Geometry

        /// <summary>
        /// min starts at MaxValue and max at MinValue so that the first point sets both. An empty
        /// array returns a box whose min is greater than its max.
        /// </summary>
        public static BoundingBox CreateBoundingBoxFromPoints(Vector3[] points)
        {
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);

            foreach (Vector3 point in points)
            {
                Vector3 temp = point;
                Vector3.Min(ref min, ref temp, out min);
                Vector3.Max(ref max, ref temp, out max);
            }

            return new BoundingBox(min, max);
        }

        #endregion

        /// <summary>
        /// Appends digits straight into the builder without creating an intermediate string.
        /// </summary>
        public static StringBuilder AppendNumber(this StringBuilder stringBuilder, int number)
        {
            return AppendNumber(stringBuilder, number, 0);
        }

        public static StringBuilder AppendNumber(this StringBuilder stringBuilder, int number, int minDigits)
        {
            // The sign is written first, and the rest works on the magnitude.
            if (number < 0)
            {
                stringBuilder.Append('-');
                number = -number;
            }

            int length = 0;

            // Digits come out least significant first. The do/while makes zero produce "0", and
            // minDigits adds leading zeros: 42 with minDigits 4 fills the buffer with
            // '2','4','0','0', which is read back as "0042".
            do
            {
                int digit = number % 10;
                numberBuffer[length] = (char)('0' + digit);
                number /= 10;
                length++;
            } while (number > 0 || length < minDigits);

            // length was left one past the last stored digit, so the loop below starts on that
            // digit.
            length--;

            for (; length >= 0; length--)
                stringBuilder.Append(numberBuffer[length]);

            return stringBuilder;
        }

        /// <summary>
        /// Searches for an element that matches the conditions defined by the specified predicate, and returns the first occurrence within the entire List
        /// </summary>
        /// <typeparam name="T">The type of elements in the list.</typeparam>
        /// <param name="list">The list to search.</param>
        /// <param name="match">The System.Predicate`1 delegate that defines the conditions of the element to search for.</param>
        public static T Find<T>(this List<T> list, Predicate<T> match)
        {
            // A null predicate throws. When nothing matches, default(T) is returned, which looks
            // the same as a match on a default-valued element.
            if (match == null)
                throw new ArgumentNullException("match");

            foreach (T element in list)
                if (match(element))
                    return element;

            return default(T);
        }

        /// <summary>
        /// Searches for an element that matches the conditions defined by the specified predicate,
        /// and returns the zero-based index of the first occurrence within the list
        /// </summary>
        /// <typeparam name="T">The type of elements in the list.</typeparam>
        /// <param name="list">The list to search.</param>
        /// <param name="match">The System.Predicate`1 delegate that defines the conditions of the element to search for.</param>
        /// <returns>The zero-based index of the first occurrence of an element that matches the conditions defined by match
        /// if found; otherwise, –1.</returns>
        public static int FindIndex<T>(this List<T> list, Predicate<T> match)
        {
            // Scans by index from the front and returns the first match, or -1 if there is none.
            if (match == null)
                throw new ArgumentNullException("match");

            for (int i = 0; i < list.Count; ++i)
                if (match(list[i]))
                    return i;

            return -1;
        } 
    }

    /// <summary>
    /// This is the attribute that Description looks up. The constructor argument is stored in Text,
    /// which Description returns in place of the enum name.
    /// </summary>
    class DescriptionAttribute : Attribute
    {
        public string Text;

        public DescriptionAttribute(string text)
        {
            Text = text;
        }
    }
}
