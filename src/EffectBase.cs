/*
 * Particle effects built from one or more particle systems, with a shared base class that passes
 * each lifecycle call on to every system and billboard chain it holds. Each concrete effect keeps
 * static settings and static renders, so all instances of that effect type share one render.
 * InitializeRender sizes that render for a given instance count, and Initialize gives each
 * instance its own ParticleSystem objects bound to it. After Create or SetPose places an effect,
 * the update, render-update, synchronize and draw passes run through the base methods, and
 * HasExpired reports when every particle system has finished.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{


	#region ShockExplosion
	public class ShockExplosion : BaseEffect
	{
		/// <summary>
		/// These settings are public and static, so changes made here apply to every ShockExplosion
		/// instance.
		/// </summary>
		public static ParticleSettings starFlareSettings = new ParticleSettings();

		public static ParticleSettings ringSettings = new ParticleSettings();

		public static ParticleSettings colorfulSettings = new ParticleSettings();

		private static ParticleSystemRender starFlareRender = new ParticleSystemRender();

		private static ParticleSystemRender ringRender = new ParticleSystemRender();

		private static ParticleSystemRender colorfulRender = new ParticleSystemRender();

		public override void InitializeRender(int maxInstances)
		{
			starFlareRender.Initialize("Textures/spikeystar", maxInstances, new Vector2(60.0f, 60.0f), ParticleType.Point);
			starFlareRender.BlendType = ParticleBlendType.Additive;

			ringRender.Initialize("Textures/ring", maxInstances, new Vector2(30.0f, 30.0f), ParticleType.Point);
			ringRender.BlendType = ParticleBlendType.Additive;

			// The render holds 200 particles per instance, matching the 200 that Initialize gives
			// each colorful system, so with maxInstances 8 it reserves 1600.
			colorfulRender.Initialize("Textures/blurstar", 200 * maxInstances, new Vector2(2.0f, 2.0f), ParticleType.Point);
			colorfulRender.BlendType = ParticleBlendType.Additive;
		}

		public override void Initialize()
		{
			ParticleSystem starFlare = new ParticleSystem();
			ParticleSystem ring = new ParticleSystem();

			ParticleSystem colorful = new ParticleSystem();

			// Each instance gets new ParticleSystem objects, but all of them feed the same static
			// render objects.
			starFlare.Initialize(1, starFlareSettings, starFlareRender);
			ring.Initialize(1, ringSettings, ringRender);
			colorful.Initialize(200, colorfulSettings, colorfulRender);

			particleSystems.Add(starFlare);
			particleSystems.Add(ring);
			particleSystems.Add(colorful);
		}
	}
	#endregion

	#region ImpactSmoke
	public class ImpactSmoke : BaseEffect
	{
		public static ParticleSettings debrisSettings = new ParticleSettings();

		public static ParticleSettings smokeSettings = new ParticleSettings();

		private static ParticleSystemRender debrisRender = new ParticleSystemRender();

		private static ParticleSystemRender smokeRender = new ParticleSystemRender();

		public override void InitializeRender(int maxInstances)
		{
			// Capacities are 10 and 5 per instance, matching the counts passed in Initialize
			// below.
			debrisRender.Initialize("Textures/toon_impact", 10 * maxInstances, new Vector2(1.0f, 1.0f), ParticleType.Point);

			smokeRender.Initialize("Textures/toon_impact_smoke", 5 * maxInstances, new Vector2(2.0f, 2.0f), ParticleType.Point);
		}

		public override void Initialize()
		{
			ParticleSystem debris = new ParticleSystem();
			ParticleSystem smoke = new ParticleSystem();

			debris.Initialize(10, debrisSettings, debrisRender);
			smoke.Initialize(5, smokeSettings, smokeRender);

			particleSystems.Add(debris);
			particleSystems.Add(smoke);
		}
	}
	#endregion

	public abstract class BaseEffect
	{
		protected List<ParticleSystem> particleSystems = new List<ParticleSystem>();
		protected List<BillboardChain> billboardChains = new List<BillboardChain>();

		protected Matrix worldMatrix;
		protected Vector3 localPosition;
		protected Vector3 localNormal;

		public List<ParticleSystem> ParticleSystems
		{
			get { return particleSystems; }
		}

		public List<BillboardChain> BillboardChains
		{
			get { return billboardChains; }
		}

		/// <summary>
		/// True when the list is empty or every particle system is expired; billboard chains are
		/// not checked.
		/// </summary>
		public virtual bool HasExpired
		{
			get
			{
				bool hasExpired = true;

				foreach (ParticleSystem particleSystem in particleSystems)
				{
					if (!particleSystem.Expired)
					{
						hasExpired = false;
						break;
					}
				}

				return hasExpired;
			}
		}

		/// <summary>
		/// Effects that are set up through this call must override it, as the base throws.
		/// </summary>
		public virtual void InitializeRender(int maxInstances)
		{
			throw new System.NotImplementedException();
		}

		public abstract void Initialize();

		public virtual void Create(Vector3 position, Vector3 normal)
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Create(position, normal);
			}
		}

		/// <summary>
		/// The base throws, so only an override may be called.
		/// </summary>
		public virtual void Update(System.TimeSpan elapsedTime)
		{
			throw new System.NotImplementedException();
		}

		/// <summary>
		/// Advances particle simulation only; render buffers are refreshed separately by
		/// UpdateRenderInThread.
		/// </summary>
		public virtual void UpdateInThread(System.TimeSpan elapsedTime)
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.UpdateInThread(elapsedTime);
			}
		}

		public virtual void UpdateRenderInThread()
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.ParticleSystemRender.UpdateRenderData(particleSystem);
			}

			foreach (BillboardChain billboardChain in billboardChains)
			{
				billboardChain.BillboardChainRender.UpdateRenderData(billboardChain);
			}
		}


		/// <summary>
		/// Synchronizes particle systems only; billboard chain renders are handled in
		/// SynchronizeRender.
		/// </summary>
		public virtual void Synchronize()
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Synchronize();
			}
		}

		public virtual void SynchronizeRender()
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.ParticleSystemRender.Synchronize();
			}

			foreach (BillboardChain billboardChain in billboardChains)
			{
				billboardChain.BillboardChainRender.Synchronize();
			}
		}

		public virtual void Draw(Camera camera)
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.ParticleSystemRender.Draw(camera);
			}

			foreach (BillboardChain billboardChain in billboardChains)
			{
				billboardChain.BillboardChainRender.Draw(camera);
			}
		}

		public virtual void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
		{
			// default doesn't do anything for shadows
		}

		/// <summary>
		/// In subclasses whose renders are static, as in both effects above, the matrix set here is
		/// shared by every instance of that effect type.
		/// </summary>
		public void SetWorldMatrix(Matrix worldMatrix)
		{
			this.worldMatrix = worldMatrix;

			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.ParticleSystemRender.SetWorldMatrix(worldMatrix);
			}
		}

		/// <summary>
		/// Stores the pose and copies it to every particle system, but not to billboard chains.
		/// </summary>
		public void SetPose(Vector3 position, Vector3 normal)
		{
			localPosition = position;
			localNormal = normal;

			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Position = position;
				particleSystem.Normal = normal;
			}
		}

		protected void SetParticleSizes(Vector2 size)
		{
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.ParticleSystemRender.ParticleSize = size;
			}
		}
	}
}
