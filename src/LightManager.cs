/*
 * Hands out point lights from a fixed-size pool and keeps two kinds of managed lights alive:
 * lights that follow an entity, and lights that shrink to nothing over a set time. The pool is
 * sized when a level loads and emptied, with every list, when it unloads. Each frame Update moves
 * or fades managed lights and UpdateVisibleLights culls active lights against a camera.
 * SetEffectLightParameters then copies up to four visible lights into a shader, so culling must
 * run first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class LightManager : ComponentBase<LightManager>
    {
        /// <summary>
        /// Caps how many lights either SetEffectLightParameters overload writes into an effect.
        /// </summary>
        const int MaxLightsPerModel = 4;
        const int LightsPoolSize = 16;
        struct FollowLight
        {
            public Light Light;
            /// <summary>
            /// The followed entity is held through an EntityReference; once its Target reads null,
            /// Update releases the light.
            /// </summary>
            public EntityReference<Entity> Entity;
        }

        struct FadingLight
        {
            public Light Light;
            public System.TimeSpan LifeTime;
            public System.TimeSpan Time;
            public float OriginalRange;
        }

        LightPool<Light> lights = new LightPool<Light>();
        List<FollowLight> followLights = new List<FollowLight>(LightsPoolSize);
        List<FadingLight> fadingLights = new List<FadingLight>(LightsPoolSize);

        List<Light> visibleLights = new List<Light>(LightsPoolSize);

        public LightManager()
        {
            loadingName = "Lights";
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
        {
            yield return 0.0f;

            lights.Initialize(LightsPoolSize);

            yield return 1.0f;
        }

        public override void OnUnloadLevel()
        {
            lights.Reset();
            followLights.Clear();
            fadingLights.Clear();
            visibleLights.Clear();
        }

        public void AttachLight(Entity entity, Color color, float range)
        {
            FollowLight followLight = new FollowLight();
            followLight.Light = CreateLight(entity.Position, color, range);
            followLight.Entity = new EntityReference<Entity>(entity);
            followLights.Add(followLight);
        }

        public void CreateFadingLight(Vector3 position, Color color, float range,
                System.TimeSpan fadeTime)
        {
            FadingLight light = new FadingLight();
            light.Light = CreateLight(position, color, range);
            light.LifeTime = fadeTime;
            light.OriginalRange = range;
            fadingLights.Add(light);
        }

        /// <summary>
        /// Takes a light from the pool and sets its colour, range and position. Lights obtained
        /// here directly must be returned through ReleaseLight; Update releases attached and fading
        /// lights itself.
        /// </summary>
        public Light CreateLight(Vector3 position, Color color, float range)
        {
            Light light = lights.GetFreeLight();
            light.Color = color.ToVector3();
            light.Range = range;
            light.Position = position;

            return light;
        }

        public void ReleaseLight(Light light)
        {
            lights.ReleaseLight(light);
        }

        public override void Update(System.TimeSpan elapsedTime)
        {
            for (int i = 0; i < followLights.Count; i++)
            {
                FollowLight followLight = followLights[i];
                Entity entity = followLight.Entity.Target;
                if (entity != null)
                {
                    followLight.Light.Position = entity.Position;

                    // An entity with a PortalComponent has its light hidden while it is inside a
                    // portal, which also keeps the light out of UpdateVisibleLights.
                    PortalComponent portalComponent = entity.GetComponent<PortalComponent>();
                    if (portalComponent != null)
                        followLight.Light.Hidden = portalComponent.InPortal;
                }
                else
                {
                    // Decrementing i after RemoveAt makes the loop check the entry that moved into
                    // this slot.
                    lights.ReleaseLight(followLight.Light);
                    followLights.RemoveAt(i);
                    i--;
                }
            }

            for (int i = 0; i < fadingLights.Count; i++)
            {
                FadingLight fadingLight = fadingLights[i];
                fadingLight.Time += elapsedTime;
                if (fadingLight.Time <= fadingLight.LifeTime)
                {
                    // Range shrinks linearly: with a 2 second fade, after 0.5 seconds the fraction
                    // is 0.25 and the range is 75% of the original.
                    double fraction = fadingLight.Time.TotalSeconds /
                            fadingLight.LifeTime.TotalSeconds;
                    float dimFactor = 1.0f - (float)fraction;
                    fadingLight.Light.Range = fadingLight.OriginalRange * dimFactor;

                    // FadingLight is a struct, so the copy must be written back or the accumulated
                    // Time would be lost.
                    fadingLights[i] = fadingLight;
                }
                else
                {
                    // Once Time passes LifeTime, the light goes back to the pool and leaves the
                    // list.
                    lights.ReleaseLight(fadingLight.Light);
                    fadingLights.RemoveAt(i);
                    i--;
                }
            }
        }

        public void UpdateVisibleLights(Camera camera)
        {
            visibleLights.Clear();
            for (int i = 0; i < lights.ActiveLights.Count; i++)
            {
                Light light = lights.ActiveLights[i];
                // A light counts as visible when it is not hidden and its range sphere touches the
                // view frustum; collection stops after 16 lights.
                if (!light.Hidden &&
                    camera.Frustum.Intersects(new BoundingSphere(light.Position, light.Range)))
                {
                    visibleLights.Add(light);
                    if (visibleLights.Count >= LightsPoolSize)
                        break;
                }
            }
        }

        /// <summary>
        /// Picks, in visible-list order, the first four visible lights whose range sphere touches
        /// the model's bounding box, and writes how many were used to NumPointLights. Array slots
        /// past that count keep whatever they held before.
        /// </summary>
        public void SetEffectLightParameters(Effect effect, BoundingBox boundingBox)
        {
            var numPointLights = effect.Parameters[ModelShaderParams.NumPointLights];
            var pointLightPositions = effect.Parameters[ModelShaderParams.PointLightPositions].Elements;
            var pointLightColors = effect.Parameters[ModelShaderParams.PointLightColors].Elements;
            var pointLightRanges = effect.Parameters[ModelShaderParams.PointLightRanges].Elements;

            int index = 0;
            foreach (var light in visibleLights)
            {
                var sphere = new BoundingSphere(light.Position, light.Range);
                bool intersects;

                sphere.Intersects(ref boundingBox, out intersects);
                if (intersects)
                {
                    pointLightPositions[index].SetValue(light.Position);
                    pointLightColors[index].SetValue(light.Color);
                    pointLightRanges[index].SetValue(light.Range);

                    index++;

                    if (index >= MaxLightsPerModel) break;
                }
            }

            numPointLights.SetValue(index);
        }

        /// <summary>
        /// Copies the first four visible lights in list order, with no bounding-box test.
        /// </summary>
        public void SetEffectLightParameters(Effect effect)
        {
            var numPointLights = effect.Parameters[ModelShaderParams.NumPointLights];
            var pointLightPositions = effect.Parameters[ModelShaderParams.PointLightPositions].Elements;
            var pointLightColors = effect.Parameters[ModelShaderParams.PointLightColors].Elements;
            var pointLightRanges = effect.Parameters[ModelShaderParams.PointLightRanges].Elements;

            int num = Math.Min(visibleLights.Count, MaxLightsPerModel);

            for (int i = 0; i < num; i++)
            {
                var light = visibleLights[i];

                pointLightPositions[i].SetValue(light.Position);
                pointLightColors[i].SetValue(light.Color);
                pointLightRanges[i].SetValue(light.Range);
            }

            numPointLights.SetValue(num);
        }
    }
}
