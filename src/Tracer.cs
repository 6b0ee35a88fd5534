/*
 * Shows a one-second bullet trail between two points. A smoke chain stretched from start to end
 * fades and thins, while a short bright bullet chain travels along the line and stops at the end.
 * Both chains use static renders shared across instances. Create resets the chains and the timer,
 * and UpdateInThread advances them each tick.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    class Tracer : BaseEffect
    {
        private static TimeSpan lifeTime = TimeSpan.FromSeconds(1.0);
        private static float bulletSpeed = 500.0f;
        private static Color bulletColor = new Color(1.0f, 1.0f, 0.25f, 1.0f);

        BillboardChain smoke = new BillboardChain();
        BillboardChain bullet = new BillboardChain();

        TimeSpan time;
        float maxAlpha;

        static BillboardChainRender smokeRender = new BillboardChainRender();
        static BillboardChainRender bulletRender = new BillboardChainRender();
        Vector3 direction;
        Vector3 end;

        public override bool HasExpired { get { return time >= lifeTime; } }

        public Tracer()
        {
            this.billboardChains.Add(this.smoke);
            this.billboardChains.Add(this.bullet);
        }

        public override void InitializeRender(int maxInstances)
        {
            smokeRender.Initialize("Textures/tracer_smoke", 2, maxInstances, ParticleBlendType.AlphaBlend);
            bulletRender.Initialize("Textures/tracer_bullet", 2, maxInstances, ParticleBlendType.Additive);
        }

        public override void Initialize()
        {
            smoke.Initialize(2, smokeRender);
            bullet.Initialize(2, bulletRender);
        }

        public void Create(Vector3 start, Vector3 end, float maxAlpha)
        {
            // The end element's third value is a tenth of the distance, for example 20 for a
            // 200-unit trace.
            float length = 0.1f * Vector3.Distance(start, end);
            this.maxAlpha = maxAlpha;
            Color color = new Color(0.9f, 0.9f, 0.9f, maxAlpha);
            smoke.ClearElements();
            smoke.AddElement(start, 1.0f, 0.0f, color);
            smoke.AddElement(end, 1.0f, length, color);
            this.time = TimeSpan.Zero;
            this.end = end;

            this.direction = end - start;
            this.direction.Normalize();
            // Shifts the bullet's start a random whole number of units along the line; its second
            // element then sits 10 units further on.
            start = start + direction * Util.Random.Next(0, 10);

            bullet.ClearElements();
            bullet.AddElement(start, 1.0f, 0.0f, bulletColor);
            bullet.AddElement(start + direction * 10.0f, 1.0f, 1.0f, bulletColor);
        }

        public override void UpdateInThread(TimeSpan elapsedTime)
        {
            this.time += elapsedTime;
            // Clamping keeps fade at or above zero and lets HasExpired see time equal to lifeTime.
            if (this.time > lifeTime)
            {
                time = lifeTime;
            }
            // Fade runs from 1 down to 0. At 0.25 s it is 0.75, so with maxAlpha 0.8 the smoke
            // alpha byte is 0.75 * 0.8 * 255 = 153 and its width is 0.75.
            float fade = 1.0f - (float)(this.time.TotalSeconds / lifeTime.TotalSeconds);
            for (int i = 0; i < smoke.Elements.Count; i++)
            {
                var element = smoke.Elements[i];
                element.color.A = (byte)(fade * maxAlpha * 255f);
                element.width = fade;
                smoke.Elements[i] = element;
            }
            float seconds = (float)elapsedTime.TotalSeconds;
            for (int i = 0; i < bullet.Elements.Count; i++)
            {
                var element = bullet.Elements[i];
                // Each bullet element moves 500 units per second, about 8 units in a 16 ms tick.
                // Once its projection on direction passes the end's projection, it snaps to end,
                // so the bullet collapses there.
                element.position += direction * (bulletSpeed * seconds);
                if (Vector3.Dot(element.position, direction) > Vector3.Dot(end, direction))
                {
                    element.position = end;
                }
                bullet.Elements[i] = element;
            }

            base.UpdateInThread(elapsedTime);
        }
    }
}
