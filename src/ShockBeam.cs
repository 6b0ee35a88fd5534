/*
 * Builds the visual for one shock rifle shot between two points: a spiral of particles along the
 * beam plus a billboard chain down its centre. Create lays out both for a new shot. UpdateInThread
 * then re-colours and re-widens the chain each frame from shared keyframe curves, so a band of
 * colour sweeps along it. Renderers and curves are static and shared by all instances, and
 * InitializeRender sizes them for the number of beams that can exist at once.
 */
namespace Sollevia
{
    // using statements
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public class ShockBeam : BaseEffect
    {
        public static ParticleSettings blurSettings = new ParticleSettings();
        private static ParticleSystemRender blurRender = new ParticleSystemRender();
        private static readonly TimeSpan lifeTime = TimeSpan.FromSeconds(1.0);
        private static Interpolator widthValues = new Interpolator();
        private static ColorInterpolator colorValues = new ColorInterpolator();
        private const float ParticlesPerUnitLength = 5.0f;
        private TimeSpan time;
        private float length;

        // particle systems
        private ParticleSystem blur = new ParticleSystem();

        // billboard chains
        private static BillboardChainRender centreBeamRender = new BillboardChainRender();
        private BillboardChain centreBeam = new BillboardChain();
        private const float DivisionsPerUnitLength = 0.5f;
        private const float MaxLength = 500.0f;
        private const int MaxParticleElements = 300;
        private const int MaxBillboardElements = 250;

        /// <summary>
        /// Keyframes span 0 to 1. Width rises from 0 to full at 0.3 and eases to 0.63 by 1, while
        /// colour goes from red through yellow at 0.5 to black.
        /// </summary>
        static ShockBeam()
        {
            widthValues.AddValue(0.0f, 0.0f);
            widthValues.AddValue(0.3f, 1.0f);
            widthValues.AddValue(1.0f, 0.63f);
            colorValues.AddColor(0.0f, new Color(1.0f, 0.0f, 0.0f));
            colorValues.AddColor(0.5f, new Color(1.0f, 0.82f, 0f));
            colorValues.AddColor(1.0f, new Color(0.0f, 0.0f, 0.0f));
        }

        public ShockBeam()
        {
            billboardChains.Add(centreBeam);
            particleSystems.Add(blur);
        }

        public override bool HasExpired
        {
            get
            {
                // Particle lifetimes run up to 1.25 s, longer than the 1 s beam lifetime, so both
                // conditions are checked.
                return blur.Expired && time >= lifeTime;
            }
        }

        public override void InitializeRender(int maxInstances)
        {
            // Shared render buffers are sized for the per-beam maxima times maxInstances.
            blurRender.Initialize("Textures/shock_beam_particles", MaxParticleElements *
                maxInstances, new Vector2(0.75f, 0.75f), ParticleType.Point);
            blurRender.BlendType = ParticleBlendType.Additive;
            centreBeamRender.Initialize("Textures/shock_beam_centre",
                MaxBillboardElements, maxInstances, ParticleBlendType.Additive);
        }

        public override void Initialize()
        {
            blur.Initialize(MaxParticleElements, blurSettings, blurRender);
            centreBeam.Initialize(MaxBillboardElements, centreBeamRender);
        }

        public override void Create(Vector3 start, Vector3 end)
        {
            time = TimeSpan.Zero;
            float spiralWidth = 0.5f;
            Vector3 directionNormal = end - start;
            length = directionNormal.Length();
            // The direction is normalized before the length is clamped to MaxLength, so a long
            // shot is drawn only over its first 500 units.
            directionNormal /= length;
            float divider;
            if (length > MaxLength)
            {
                length = MaxLength;
            }

            Vector3 perpendicular1 = Util.Perpendicular(directionNormal);
            Vector3 perpendicular2 = Vector3.Cross(perpendicular1, directionNormal);

            Vector3 deviation;
            Vector3 pos;
            const float rotationSpeed = 1.5f;

            #region Blur Particles

            float particleSpiralWidth = spiralWidth;

            // Places one particle every 1/5 unit, capped at 300 particles, so the spiral covers at
            // most the first 60 units; a 100-unit beam stops after index 299, at step 59.8.
            for (float step = 0.0f, index = 0.0f; step < length; ++index, step = index / ParticlesPerUnitLength)
            {
                if (step >= length || index >= MaxParticleElements)
                {
                    break;
                }

                // Lifetime grows from 0.75 s at the start to 1.25 s at the end, so the far part of
                // the spiral fades last.
                TimeSpan particleLifeTime = TimeSpan.FromSeconds(0.75f + 0.5f * (step / length));
                pos = start + step * directionNormal;

                // An offset of radius 0.5 around the beam axis, whose angle turns 1.5 radians per
                // unit of distance, traces the spiral.
                deviation = perpendicular1 * (float)(particleSpiralWidth * Math.Cos(step * rotationSpeed)) +
                    perpendicular2 * (float)(particleSpiralWidth * Math.Sin(step * rotationSpeed));
                Particle particle = new Particle();

                for (int count = 0; count < 1; ++count)
                {
                    particle.position = pos;
                    if (count == 0)
                    {
                        particle.position += deviation;
                    }
                    else
                    {
                        particle.position -= deviation;
                    }
                    particle.lifeTime = particleLifeTime;
                    particle.time = TimeSpan.Zero;
                    // Particles drift forward at 0.5, plus a random sideways push of up to 0.5
                    // along each perpendicular.
                    particle.direction = spiralWidth * directionNormal;
                    particle.direction += Util.NextFloat(Util.Random, -spiralWidth, spiralWidth) * perpendicular1;
                    particle.direction += Util.NextFloat(Util.Random, -spiralWidth, spiralWidth) * perpendicular2;
                    particle.rotation = 0.0f;
                    particle.rotationSpeed = 0.0f;
                    particle.scale = 1.0f;
                    particle.color = new Color();
                    blur.AddParticle(particle);
                }
            }
            #endregion

            #region Centre Beam
            centreBeam.ClearElements();
            Color elementColor = Color.Black;
            // Creates one chain element per two units of length, spaced evenly from start to the
            // clamped end; for example, 100 units give 50 elements. Colours start black and are
            // set on update.
            int elementMax = (int)(length * DivisionsPerUnitLength);

            for (int i = 0; i < elementMax; ++i)
            {
                divider = (float)i / (elementMax - 1);
                float ratio = divider * length;
                pos = start + ratio * directionNormal;

                centreBeam.AddElement(pos, 1.0f, ratio * spiralWidth / 5.0f, elementColor);
            }
            #endregion

        }

        public override void UpdateInThread(TimeSpan elapsedTime)
        {
            time += elapsedTime;
            float elapsedTimeSeconds = (float)time.TotalSeconds;
            {
                float length;
                const float speed = 100.0f;
                for (int i = 0, n = centreBeam.Elements.Count; i < n; ++i)
                {
                    length = (float)i / (n - 1) * this.length;
                    // At a fixed point, the curve input falls by 2 per second, so a given value
                    // moves along the beam at 200 units per second. For example, at distance 100
                    // the input is 1.5 at t = 0 and 0.5 at t = 0.5.
                    float value = (length / speed - 2.0f * elapsedTimeSeconds + 0.5f);
                    BillboardChain.Element element = centreBeam.Elements[i];
                    element.width = 3.0f * widthValues.GetValue(value);
                    element.color = colorValues.GetColor(value);
                    centreBeam.Elements[i] = element;

                }
            }
            base.UpdateInThread(elapsedTime);
        }
    }
}
