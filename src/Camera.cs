/*
 * Keeps a perspective camera's view and projection matrices, plus a frustum built from their
 * product, and rebuilds each one only when its inputs change. Setting Position or LookAt marks the
 * view as stale. Changing the Viewport marks the projection as stale, recomputes a safe screen
 * rectangle and, if requested at construction, allocates a new render target. Update first lets a
 * followed entity move the camera, then rebuilds whatever is marked. Only the projection starts
 * out marked, so Initialize is what builds the view matrix when Position and LookAt keep their
 * defaults.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class Camera
    {
        private Matrix projectionMatrix;
        private Matrix viewMatrix;
        private Viewport viewport;
        /// <summary>
        /// The default pose sits 30 units up and 10 along +Z, looking at the origin.
        /// </summary>
        private Vector3 position = new Vector3(0,30,10);
        private Vector3 lookAt = new Vector3(0,0,0);
        private EntityReference<Entity> followEntity = new EntityReference<Entity>();
        /// <summary>
        /// One frustum instance is reused. Each matrix rebuild sets its Matrix to view times
        /// projection, so callers holding Frustum always see the current planes.
        /// </summary>
        private BoundingFrustum frustum = new BoundingFrustum(Matrix.Identity);
        private bool projectionMatrixNeedsUpdate;
        private bool viewMatrixNeedsUpdate;
        /// <summary>
        /// Fixed at construction. It decides whether every viewport change also reallocates
        /// RenderTarget.
        /// </summary>
        private bool createRenderTarget;
        /// <summary>
        /// Expressed relative to the viewport's top-left corner, not to the screen.
        /// </summary>
        private Rectangle localSafeRegion;

        private RenderTarget2D renderTarget;

        public Camera(Viewport viewport, bool createRenderTarget)
        {
            this.createRenderTarget = createRenderTarget;
            this.viewport = viewport;
            OnViewportChanged();
        }

        public Matrix ProjectionMatrix { get { return projectionMatrix; } }
        public Matrix ViewMatrix { get { return viewMatrix; } }
        public BoundingFrustum Frustum { get { return frustum; } }

        public Vector3 Position
        {
            get { return position; }
            set
            {
                position = value;
                viewMatrixNeedsUpdate = true;
            }
        }

        public Vector3 LookAt
        {
            get { return lookAt; }
            set
            {
                lookAt = value;
                viewMatrixNeedsUpdate = true;
            }
        }

        public Viewport Viewport
        {
            get { return viewport; }
            set
            {
                viewport = value;
                OnViewportChanged();
            }
        }

        /// <summary>
        /// Keeps a two-way link. The old target's Camera is cleared before the new one is stored,
        /// and the new target's Camera points back here. Assigning null only detaches.
        /// </summary>
        public Entity FollowEntity
        {
            get
            {
                return followEntity.Target;
            }
            set
            {
                if (followEntity.Target != null)
                {
                    followEntity.Target.Camera = null;
                }
                followEntity.Target = value;
                if (value != null)
                {
                    value.Camera = this;
                }
            }
        }

        public Rectangle LocalSafeRegion { get { return localSafeRegion; } }

        public RenderTarget2D RenderTarget { get { return renderTarget; } }
        

        private void OnViewportChanged()
        {
            projectionMatrixNeedsUpdate = true;
            UpdateLocalSafeRegion();

            if (createRenderTarget)
            {
                UpdateRenderTarget();
            }
        }

        /// <summary>
        /// Intersects the title-safe area with the viewport shrunk by 10 pixels per side, then
        /// shifts the result into viewport coordinates. Example: title area (64,36,1152,648) and
        /// viewport (640,0,640,720) shrink to (650,10,620,700). That gives X 650, Y 36, width
        /// 1216-650=566 and height 684-36=648, which localizes to (10,36,566,648).
        /// </summary>
        private void UpdateLocalSafeRegion()
        {
            Rectangle titleRegion = Game.Instance.TitleSafeArea;
            Rectangle screenRegion = new Rectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height);
            screenRegion.Inflate(-10, -10);

            localSafeRegion.X = Math.Max(titleRegion.X, screenRegion.X);
            localSafeRegion.Y = Math.Max(titleRegion.Y, screenRegion.Y);
            localSafeRegion.Width = Math.Min(titleRegion.Right, screenRegion.Right) - localSafeRegion.X;
            localSafeRegion.Height = Math.Min(titleRegion.Bottom, screenRegion.Bottom) - localSafeRegion.Y;
            localSafeRegion.X -= viewport.X;
            localSafeRegion.Y -= viewport.Y;
        }

        public void Initialize()
        {
            UpdateViewMatrix();
            UpdateProjectionMatrix();
        }

        /// <summary>
        /// Clears both stale flags, so the next Update keeps these matrices until Position, LookAt
        /// or Viewport changes.
        /// </summary>
        public void SetViewProjectionMatrices(Matrix view, Matrix projection)
        {
            viewMatrix = view;
            projectionMatrix = projection;
            frustum.Matrix = viewMatrix * projectionMatrix;
            viewMatrixNeedsUpdate = false;
            projectionMatrixNeedsUpdate = false;
        }

        public void UpdateViewMatrix()
        {
            viewMatrix = Matrix.CreateLookAt(position, lookAt, Vector3.Up);
            frustum.Matrix = viewMatrix * projectionMatrix;
            viewMatrixNeedsUpdate = false;
        }

        private void UpdateProjectionMatrix()
        {
            // Uses a 45-degree vertical field of view, the viewport's aspect ratio, and near and
            // far planes at 1 and 1000.
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), viewport.AspectRatio, 1.0f, 1000.0f);
            frustum.Matrix = viewMatrix * projectionMatrix;
            projectionMatrixNeedsUpdate = false;
        }

        private void UpdateRenderTarget()
        {
            PresentationParameters pp = Game.Instance.GraphicsDevice.PresentationParameters;
            // Matches the back buffer's format, depth format and multisampling. PreserveContents
            // keeps the target's pixels when it is set again.
            renderTarget = new RenderTarget2D(Game.Instance.GraphicsDevice,
                viewport.Width, viewport.Height, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount,
                RenderTargetUsage.PreserveContents);
        }

        /// <summary>
        /// The follow step runs first, so a position it sets is turned into a view matrix in the
        /// same call.
        /// </summary>
        public void Update(TimeSpan elapsedTime)
        {
            if (followEntity.Target != null)
            {
                followEntity.Target.SetCameraPosition(this);
            }
            if (viewMatrixNeedsUpdate) UpdateViewMatrix();
            if (projectionMatrixNeedsUpdate) UpdateProjectionMatrix();
        }
    }
}
