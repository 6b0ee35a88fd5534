/*
 * Renders a 1024 by 1024 single-channel shadow map from the directional light toward
 * Util.LightDirection. CreateShadowMap first fits an orthographic light view-projection to the
 * camera frustum, cut off where it meets the ground plane y = 0. It then clears the target to
 * white and has the block, entity and particle managers draw their occluders into it with that
 * matrix. ShadowMap and LightViewProjection expose the results, and Initialize must run before
 * CreateShadowMap.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace Sollevia
{
    public class ShadowManager : ComponentBase<ShadowManager>
    {
        private const int shadowMapWidthHeight = 1024;

        private Matrix lightViewProjection;
        private RenderTarget2D shadowRenderTarget;

        public Texture2D ShadowMap { get { return shadowRenderTarget; } }
        public Matrix LightViewProjection { get { return lightViewProjection; } }

        private Vector3[] frustumCorners = new Vector3[8];

        public ShadowManager()
        {
            this.loadingName = "Effects";
        }

        public override void Initialize()
        {
            base.Initialize();

            GraphicsDevice device = Game.Instance.GraphicsDevice;
            // A single-channel float target with 24-bit depth and no mipmaps, created once here.
            shadowRenderTarget = new RenderTarget2D(device, shadowMapWidthHeight, shadowMapWidthHeight, false,
                SurfaceFormat.Single, DepthFormat.Depth24);
        }

        private Matrix CreateLightViewProjectionMatrix(Camera camera)
        {
            // A light view at the origin, used only to measure the frustum's extent in light
            // space.
            Matrix lightView = Matrix.CreateLookAt(Vector3.Zero, Util.LightDirection, Vector3.Up);
            // GetCorners puts the near corners in 0 to 3 and the far corners in 4 to 7.
            camera.Frustum.GetCorners(frustumCorners);
            for (int i = 0; i < 4; ++i)
            {
                Vector3 n = frustumCorners[i], f = frustumCorners[i + 4];
                // For example, n.Y = 10 and f.Y = -90 give lambda = 0.1, and p.Y = 0. Far corners
                // are replaced by these ground points, so the shadow covers only the ground the
                // camera sees.
                float lambda = (-n.Y) / (f.Y - n.Y);
                Vector3 p = n + lambda * (f - n);
                frustumCorners[i + 4] = p;
            }
            for (int i = 0; i < frustumCorners.Length; ++i)
            {
                frustumCorners[i] = Vector3.Transform(frustumCorners[i], lightView);
            }

            BoundingBox boundingBox = Util.CreateBoundingBoxFromPoints(frustumCorners);
            Vector3 delta = boundingBox.Max - boundingBox.Min;
            Vector3 halfExtent = 0.5f * delta;

            // Places the eye at the box's X/Y centre on its minimum-Z face, then converts it back
            // to world space.
            Vector3 viewPosition = boundingBox.Min + halfExtent;
            viewPosition.Z = boundingBox.Min.Z;
            viewPosition = Vector3.Transform(viewPosition, Matrix.Invert(lightView));
            Matrix view = Matrix.CreateLookAt(viewPosition, viewPosition + Util.LightDirection, Vector3.Up);
            // The orthographic size matches the box extent, and the near plane of -250 takes in
            // occluders up to 250 units behind the eye.
            Matrix projection = Matrix.CreateOrthographic(delta.X, delta.Y, -250, delta.Z);
            return view * projection;
        }

        public void CreateShadowMap(Camera camera)
        {
            lightViewProjection = CreateLightViewProjectionMatrix(camera);

            GraphicsDevice device = Game.Instance.GraphicsDevice;
            device.SetRenderTarget(shadowRenderTarget);
            device.Clear(Color.White);

            BlockManager.Instance.DrawShadowOccluders(camera, lightViewProjection);
            EntityManager.Instance.DrawShadowOccluders(camera, lightViewProjection);
            ParticleManager.Instance.DrawShadowOccluders(camera, lightViewProjection);

            // Restores the back buffer as the render target.
            device.SetRenderTarget(null);
        }

        [Conditional("DEBUG")]
        public void DrawDebug()
        {
        }
    }
}
