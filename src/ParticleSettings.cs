using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace Sollevia
{
    /// <summary>
    /// Stores all valies for the initialisation/update of a particle system.
    /// </summary>
    public class ParticleSettings
    {
        /// <summary>
        /// Gets or sets the emission duration (s).
        /// </summary>
        public float EmissionDuration
        {
            get { return emissionDuration; }
            set { emissionDuration = value; }
        }

        /// <summary>
        /// Gets or sets the number of particles to emit at creation.
        /// </summary>
        public int NumEmitted
        {
            get { return numEmitted; }
            set { numEmitted = value; }
        }

        /// <summary>
        /// Gets or sets the emission type.
        /// </summary>
        public ParticleEmissionType EmissionType
        {
            get { return emissionType; }
            set { emissionType = value; }
        }

        /// <summary>
        /// Gets or sets the emission rate (particles per s).
        /// </summary>
        public float EmissionRate
        {
            get { return emissionRate; }
            set { emissionRate = value; }
        }

        /// <summary>
        /// Gets or sets the emission angle (degree).
        /// </summary>
        public float EmissionAngle
        {
            get { return emissionAngle; }
            set { emissionAngle = value; }
        }

        /// <summary>
        /// Gets or sets the initial speed.
        /// </summary>
        [XmlIgnore]
        public float InitialSpeed
        {
            // The getter returns the midpoint of the range; the setter collapses the range to one
            // value, e.g. min 2 and max 4 read as 3.
            get { return (minSpeed + maxSpeed) / 2.0f; }
            set { minSpeed = value; maxSpeed = value; }
        }

        /// <summary>
        /// Gets or sets the minimal initial speed.
        /// </summary>
        public float MinInitialSpeed
        {
            get { return minSpeed; }
            set 
            { 
                // Raising the minimum above the maximum drags the maximum along, so min never
                // exceeds max whichever setter is called first.
                minSpeed = value;
                if (minSpeed > maxSpeed)
                    maxSpeed = minSpeed;
            }
        }

        /// <summary>
        /// Gets or sets the maximal initial speed.
        /// </summary>
        public float MaxInitialSpeed
        {
            get { return maxSpeed; }
            set 
            { 
                // Lowering the maximum below the minimum drags the minimum down, keeping the range
                // valid for random sampling.
                maxSpeed = value;
                if (maxSpeed < minSpeed)
                    minSpeed = maxSpeed;
            }
        }

        /// <summary>
        /// Gets or sets the initial rotation angle (degree).
        /// </summary>
        [XmlIgnore]
        public float InitialRotation
        {
            get { return (minRotation + maxRotation) / 2.0f; }
            set { minRotation = value; maxRotation = value; }
        }

        /// <summary>
        /// Gets or sets the minimal initial rotation angle (degree).
        /// </summary>
        public float MinInitialRotation
        {
            get { return minRotation; }
            set 
            { 
                minRotation = value;
                if (minRotation > maxRotation)
                    maxRotation = minRotation;
            }
        }

        /// <summary>
        /// Gets or sets the maximal initial rotation angle (degree).
        /// </summary>
        public float MaxInitialRotation
        {
            get { return maxRotation; }
            set 
            { 
                maxRotation = value;
                if (maxRotation < minRotation)
                    minRotation = maxRotation;
            }
        }

        /// <summary>
        /// Gets or sets the initial rotation speed (degree per second).
        /// </summary>
        [XmlIgnore]
        public float InitialRotationSpeed
        {
            get { return (minRotationSpeed + maxRotationSpeed) / 2.0f; }
            set { minRotationSpeed = value; maxRotationSpeed = value; }
        }

        /// <summary>
        /// Gets or sets the minimal initial rotation speed (degree per second).
        /// </summary>
        public float MinInitialRotationSpeed
        {
            get { return minRotationSpeed; }
            set 
            { 
                minRotationSpeed = value;
                if (minRotationSpeed > maxRotationSpeed)
                    maxRotationSpeed = minRotationSpeed;
            }
        }

        /// <summary>
        /// Gets or sets the maximal initial rotation speed (degree per second).
        /// </summary>
        public float MaxInitialRotationSpeed
        {
            get { return maxRotationSpeed; }
            set 
            { 
                maxRotationSpeed = value;
                if (maxRotationSpeed < minRotationSpeed)
                    minRotationSpeed = maxRotationSpeed;
            }
        }

        /// <summary>
        /// Gets or sets the initial scale factor.
        /// </summary>
        [XmlIgnore]
        public float InitialScale
        {
            get { return (minScale + maxScale) / 2.0f; }
            set { minScale = value; maxScale = value; }
        }

        /// <summary>
        /// Gets or sets the minimal initial scale factor.
        /// </summary>
        public float MinInitialScale
        {
            get { return minScale; }
            set 
            { 
                minScale = value;
                if (minScale > maxScale)
                    maxScale = minScale;
            }
        }

        /// <summary>
        /// Gets or sets the maximal initial scale factor.
        /// </summary>
        public float MaxInitialScale
        {
            get { return maxScale; }
            set 
            { 
                maxScale = value;
                if (maxScale < minScale)
                    minScale = maxScale;
            }
        }

        /// <summary>
        /// Gets or sets the lifetime (s).
        /// </summary>
        [XmlIgnore]
        public float LifeTime
        {
            get { return (minLifeTime + maxLifeTime) / 2.0f; }
            set { minLifeTime = value; maxLifeTime = value; }
        }

        /// <summary>
        /// Gets or sets the minimal lifetime (s).
        /// </summary>
        public float MinLifeTime
        {
            get { return minLifeTime; }
            set 
            { 
                minLifeTime = value;
                if (minLifeTime > maxLifeTime)
                    maxLifeTime = minLifeTime;
            }
        }

        /// <summary>
        /// Gets or sets the maximal lifetime (s).
        /// </summary>
        public float MaxLifeTime
        {
            get { return maxLifeTime; }
            set 
            { 
                maxLifeTime = value;
                if (maxLifeTime < minLifeTime)
                    minLifeTime = maxLifeTime;
            }
        }

        /// <summary>
        /// Gets or sets the color interpolator.
        /// </summary>
        public ColorInterpolator Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// Gets or sets the velocity interpolator.
        /// </summary>
        public Interpolator RelativeVelocity
        {
            get { return relativeVelocity; }
            set { relativeVelocity = value; }
        }

        /// <summary>
        /// Gets or sets the rotation speed interpolator
        /// </summary>
        public Interpolator RotationSpeed
        {
            get { return rotationSpeed; }
            set { rotationSpeed = value; }
        }

        /// <summary>
        /// Gets or sets the scale factor interpolator.
        /// </summary>
        public Interpolator Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        /// <summary>
        /// Gets or sets the acceleration.
        /// </summary>
        public Vector3 Acceleration
        {
            get { return acceleration; }
            set { acceleration = value; }
        }

        /// <summary>
        /// Emits particles when the particle system is created.
        /// </summary>
        /// <param name="particleSystem">The particle system.</param>
        public void OnCreate(ParticleSystem particleSystem)
        {
            EmitParticles(numEmitted, particleSystem);
        }

        /// <summary>
        /// Emits particles. (Only internal since particles should be emitted only by 
        /// setting a fixed emitting rate or at creation.)
        /// </summary>
        /// <param name="num">The number of particles to emit.</param>
        /// <param name="particleSystem">The particle system.</param>
        private void EmitParticles(int num, ParticleSystem particleSystem)
        {
            Vector3 normal = particleSystem.Normal;
            Vector3 position = particleSystem.Position;
            Particle particle;
            particle.time = TimeSpan.Zero;
            particle.color = Microsoft.Xna.Framework.Color.White;

            for (int i = 0; i < num; i++)
            {
                // Emission stops once the list reaches its capacity, so that capacity is the hard
                // limit on live particles and surplus particles are dropped, not queued.
                if (particleSystem.Particles.Count >= particleSystem.Particles.Capacity)
                    return;

                // direction
                Vector3 direction;

                // Surface emission uses one random direction helper and any other type the volume
                // helper, both spread around the system normal by the emission angle.
                if (emissionType == ParticleEmissionType.Surface)
                    direction = Util.RandomDeviantSurface(normal, emissionAngle);
                else
                    direction = Util.RandomDeviantVolume(normal, emissionAngle);

                // The stored direction includes the sampled speed, so its length is the particle
                // velocity.
                particle.direction = 
                    Util.NextFloat(Util.Random, minSpeed, maxSpeed) * direction;

                // position
                particle.position = position;

                // lifetime
                particle.lifeTime = TimeSpan.FromSeconds(Util.NextFloat(Util.Random, 
                    minLifeTime, maxLifeTime));

                // rotation
                particle.rotation = Util.NextFloat(Util.Random, minRotation, maxRotation);
                particle.rotationSpeed = Util.NextFloat(Util.Random, 
                    minRotationSpeed, maxRotationSpeed);

                // scale
                particle.scale = Util.NextFloat(Util.Random, minScale, maxScale);
                // Applies the interpolators' values at time zero, overriding the sampled rotation
                // speed and scale wherever an interpolator has values.
                InitialiseParticle(ref particle);                
                particleSystem.Particles.Add(particle);
            }
        }

        /// <summary>
        /// Updates the particles emission and emits some.
        /// </summary>
        /// <param name="particleSystem">The particle system.</param>
        public void UpdateEmission(ParticleSystem particleSystem)
        {
            // Emission counts total particles due since start rather than per frame, so rounding
            // does not accumulate; after the duration no more are emitted.
            if (particleSystem.Time.TotalSeconds < emissionDuration)
            {
                // For example, 2.5 seconds at 10 per second gives 25 due; with 20 already emitted,
                // 5 are emitted now.
                int absParticles =
                    (int)(particleSystem.Time.TotalSeconds * emissionRate);
                int numParticles = absParticles - particleSystem.NumParticlesEmitted;

                if (numParticles > 0)
                    EmitParticles(numParticles, particleSystem);

                // The counter records particles due even if capacity dropped some, so dropped
                // particles are not retried later.
                particleSystem.NumParticlesEmitted = absParticles;
            }
        }

        /// <summary>
        /// Updates the particle system. Only updates the existing particles, nothing about 
        /// emitting particles.
        /// </summary>
        /// <param name="elapsedTimeSpan">Elapsed timespan.</param>
        /// <param name="particleSystem">The particle system.</param>
        public void Update(TimeSpan elapsedTimeSpan, ParticleSystem particleSystem)
        {
            float elapsedTime = (float)elapsedTimeSpan.TotalSeconds;

            int i;

            for (i = 0; i < particleSystem.Particles.Count; i++)
            {
                // Particle is a struct, so this is a copy; changes take effect only when written
                // back into the list.
                Particle particle = particleSystem.Particles[i];
                // Both old and new fractions are needed because velocity scaling is relative
                // between them.
                float oldTime = particle.TimeFraction;
                particle.time += elapsedTimeSpan;
                float newTime = particle.TimeFraction;

                // start color
                if (color.Colors.Count > 0)
                    particle.color = color.GetColor(newTime);

                // relative velocity
                if (relativeVelocity.Values.Count > 0)
                {
                    // The interpolated value acts as a factor on the initial velocity; multiplying
                    // by new over old moves the direction from the old factor to the new one, e.g.
                    // 2 to 1 halves the speed.
                    float oldVelocity = relativeVelocity.GetValue(oldTime);

                    // A near-zero old factor would give a huge or infinite ratio, so the velocity
                    // is left unchanged then, and it cannot recover from zero.
                    if (oldVelocity > 1.0e-6)
                        particle.direction *= relativeVelocity.GetValue(newTime) / 
                            oldVelocity;
                }

                // rotation speed
                if (rotationSpeed.Values.Count > 0)
                    particle.rotationSpeed = rotationSpeed.GetValue(newTime);

                // scaling factor
                if (scale.Values.Count > 0)
                    particle.scale = scale.GetValue(newTime);

                // copy back but accounting for the update
                particle.direction += acceleration * elapsedTime;
                // Acceleration is applied before the position step, so the position moves with the
                // updated velocity.
                particle.position += particle.direction * elapsedTime;
                particle.rotation += particle.rotationSpeed * elapsedTime;

                // remove the particle if necessary
                if (!particle.HasExpired)
                    particleSystem.Particles[i] = particle;
                else
                {
                    // Removing shifts later particles down one, so the index steps back to avoid
                    // skipping the next particle.
                    particleSystem.Particles.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Performs the initialisation settings for a particle.
        /// </summary>
        /// <param name="particle">The particle to initialise.</param>
        public void InitialiseParticle(ref Particle particle)
        {
            // Multiplies the sampled speed by the starting velocity factor rather than replacing
            // it.
            if (relativeVelocity.Values.Count > 0)
                particle.direction *= relativeVelocity.GetValue(0.0f);

            if (rotationSpeed.Values.Count > 0)
                particle.rotationSpeed = rotationSpeed.GetValue(0.0f);

            if (scale.Values.Count > 0)
                particle.scale = scale.GetValue(0.0f);

            if (color.Colors.Count > 0)
                particle.color = color.GetColor(0.0f);
        }

        private float emissionDuration;
        private int numEmitted;
        private ParticleEmissionType emissionType;
        private float emissionRate;
        private float emissionAngle;
        private float minSpeed;
        private float maxSpeed;
        private float minRotation;
        private float maxRotation;
        private float minRotationSpeed;
        private float maxRotationSpeed;
        private float minScale = 1.0f;
        private float maxScale = 1.0f;
        private float minLifeTime = 1.0f;
        private float maxLifeTime = 1.0f;
        private ColorInterpolator color = new ColorInterpolator();
        private Interpolator relativeVelocity = new Interpolator();
        private Interpolator rotationSpeed = new Interpolator();
        private Interpolator scale = new Interpolator();
        private Vector3 acceleration;
    }

    /// <summary>
    /// A single particle.
    /// </summary>
    public struct Particle
    {
        /// <summary>
        /// Gets a value indicating whether the particle as expired.
        /// </summary>
        public bool HasExpired
        {
            // A particle expires once its age reaches the lifetime, so a zero lifetime removes it
            // on its first update.
            get { return time >= lifeTime; }
        }

        /// <summary>
        /// Gets the current time fraction.
        /// </summary>
        public float TimeFraction
        {
            // Normalised age, 0 at birth and 1 at expiry; a zero lifetime divides by zero and
            // gives NaN or infinity.
            get { return (float)time.Ticks / (float)lifeTime.Ticks; }
        }

        /// <summary>
        /// The position.
        /// </summary>
        public Vector3 position;

        /// <summary>
        /// The current direction of motion.
        /// </summary>
        public Vector3 direction;

        /// <summary>
        /// The lifetime of the particle before it vanishes.
        /// </summary>
        public TimeSpan lifeTime;

        /// <summary>
        /// The current time.
        /// </summary>
        public TimeSpan time;

        /// <summary>
        /// The current color of the particle.
        /// </summary>
        public Color color;

        /// <summary>
        /// The current rotation angle (degree).
        /// </summary>
        public float rotation;

        /// <summary>
        /// The current rotation speed (degree per second).
        /// </summary>
        public float rotationSpeed;

        /// <summary>
        /// The current scale factor.
        /// </summary>
        public float scale;
    }
}
