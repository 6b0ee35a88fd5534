using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
	/// <summary>
	/// A fading, widening billboard chain that trails a followed entity, plus an emitted particle
	/// burst; it expires once the entity is gone and all the smoke has faded.
	/// </summary>
	public class SmokeTrail : BaseEffect
	{
        private const float initialWidth = 2.0f;

        private static readonly TimeSpan lifeTime = TimeSpan.FromSeconds(2);

        private static readonly Color smokeColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);

        private const float maxHeadSegmentLength = 2.0f;

        public static ParticleSettings particlesSettings = new ParticleSettings();

        private static ParticleSystemRender particlesRender = new ParticleSystemRender();
        private static BillboardChainRender smokeRender = new BillboardChainRender();

        /// <summary>
        /// Position of the chain's head. If null, the chain will not be updated
        /// to reflect changes in position of its tail.
        /// </summary>
        private Vector3? position;

        /// <summary>
        /// The entity that this trail follows.
        /// </summary>
        public Entity FollowEntity
        {
            get { return followEntity.Target; }
            set { followEntity.Target = value; }
        }

        /// <summary>
        /// The smoke trail drawn behind the followed entity.
        /// </summary>
        private BillboardChain smoke = new BillboardChain();

        /// <summary>
        /// Keeps track of the particles emitted by the followed entity.
        /// </summary>
        private ParticleSystem particles = new ParticleSystem();

        /// <summary>
        /// Reference to the entity to follow.
        /// </summary>
        private EntityReference<Entity> followEntity = new EntityReference<Entity>();

        /// <summary>
        /// Length of the head segment of the trail.
        /// </summary>
        private float headSegmentLength = 0.0f;

        /// <summary>
        /// Indicates whether the trail's effects have expired.
        /// </summary>
        public override bool HasExpired
        {
            get { return followEntity.Target == null && smoke.Elements.Count == 0 && particles.Expired; }
        }

        /// <summary>
        /// Initializes a new instance of the SmokeTrail class.
        /// </summary>
        public SmokeTrail()
        {
            billboardChains.Add(smoke);
            particleSystems.Add(particles);
        }

        /// <summary>
        /// Initializes the renderers shared by all smoke trails.
        /// </summary>
        /// <param name="maxInstances">The maximum number of instances this effect can draw at one time.</param>
        public override void InitializeRender(int maxInstances)
        {
            // The renderers are static and shared by every trail, so the chain length of 50 and
            // 100 particles per instance must match Initialize.
            smokeRender.Initialize("Textures/smoke_trail", 50, maxInstances, ParticleBlendType.AlphaBlend);
            
            // Each particle system uses up to 100 particle instances.
            particlesRender.Initialize("Textures/rocket_bright", 100 * maxInstances, new Vector2(2.5f, 2.5f), ParticleType.Point);
            particlesRender.BlendType = ParticleBlendType.Additive;
        }

        public override void Initialize()
        {
            smoke.Initialize(50, smokeRender);
            particles.Initialize(100, particlesSettings, particlesRender);
        }

        public void Create(Entity followEntity)
        {
            Color color = smokeColor;

            // Create a colour with the same R, G and B as the original colour and which is
            // invisible. This will be used at the start of the trail to ensure that it fades
            // out nicely.
            Color invisibleColor = color;
            // The first element is transparent so the tail end of the trail fades instead of
            // ending in a hard edge.
            invisibleColor.A = 0;

            // Add elements. The first has invisible colouring (alpha = 0), while the
            // second has full alpha.
            smoke.ClearElements();
            smoke.AddElement(followEntity.Position, initialWidth, 0.0f, invisibleColor);
            smoke.AddElement(followEntity.Position, initialWidth, 0.0f, color);
            headSegmentLength = 0.0f;
            this.followEntity.Target = followEntity;

            // Particles are aimed opposite to the velocity; a zero velocity would make Normalize
            // produce NaN.
            Vector3 backwardsParticleDirection = -followEntity.Velocity;
            backwardsParticleDirection.Normalize();

            particles.Create(followEntity.Position, backwardsParticleDirection);

            position = followEntity.Position;
        }

        public override void Synchronize()
        {
            if (followEntity.Target != null)
            {
                position = followEntity.Target.Position;
                // Leads the position by 0.02 of the velocity so the head does not lag behind the
                // entity when drawn.
                position = position + 0.02f * followEntity.Target.Velocity;
            }
            else
            {
                // A null position stops growth in UpdateInThread and stops the particles from
                // emitting.
                position = null;
            }

            base.Synchronize();
        }

        public override void UpdateInThread(TimeSpan elapsedTime)
        {
            if (position.HasValue && smoke.Elements.Count > 0)
            {
                Vector3 pos = position.Value;
                
                // Get the last element in the chain.
                BillboardChain.Element head = smoke.Elements[smoke.Elements.Count - 1];

                // Calculate the distance between the chain element's position and that
                // of the follow entity with which it is synchronised.
                float difference = (head.position - pos).Length();

                // This would be used to initialize the position lock of the new tailing element.
                float newStart = head.texCoord + difference / 5.0f;

                // Grow.
                headSegmentLength += difference;
                // The head element is moved along until the segment reaches 2 units; after that a
                // new element is added and the old head stays where it is.
                if (headSegmentLength < maxHeadSegmentLength)
                {
                    head.position = pos;
                    head.texCoord = newStart;
                    smoke.Elements[smoke.Elements.Count - 1] = head;
                }
                else
                {
                    smoke.AddElement(pos, initialWidth, newStart, smokeColor);
                    headSegmentLength = 0.0f;
                }
            }

            // Fade out and widen each element.
            float secs = (float)elapsedTime.TotalSeconds;

            for (int i = 0; i < smoke.Elements.Count; i++)
            {
                BillboardChain.Element tail = smoke.Elements[i];
                // Alpha drops by 255 over the 2 second lifetime, which is about 127.5 per second,
                // and is clamped at zero before the cast to byte.
                float newA = tail.color.A - (float)(255.0 * elapsedTime.TotalSeconds / lifeTime.TotalSeconds);
                if (newA < 0.0f)
                    newA = 0.0f;
 
                tail.color.A = (byte)newA;
                tail.width = tail.width + 2.0f * secs;
                tail.texCoord = tail.texCoord - 0.5f * secs;
                smoke.Elements[i] = tail;
            }

            // A leading element is removed only once the element after it is also invisible, so
            // the fade between them keeps drawing until both are transparent.
            while (smoke.Elements.Count > 1 &&
                smoke.Elements[1].color.A == 0)
            {
                smoke.Elements.RemoveAt(0);
            }

            // A single element left on its own cannot form a segment, so it is removed once
            // transparent, which lets HasExpired become true.
            if (smoke.Elements.Count == 1 && smoke.Elements[0].color.A == 0)
            {
                smoke.Elements.RemoveAt(0);
            }

            smoke.BillboardChainRender.UpdateRenderData(smoke);

            if (position.HasValue)
            {
                particles.Position = position.Value;
            }
            else
            {
                particles.StopEmitting();
            }

            base.UpdateInThread(elapsedTime);
        }

        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            smoke.BillboardChainRender.DrawShadowOccluder(camera, lightViewProjection);
        }
	}
}
