using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class Katana : Weapon
    {
        /// <summary>
        /// The minimum time between adjacent trail segments.  We need this to
        /// prevent inexact clock synchronisation from causing rapid flickering of the katana
        /// trail.
        /// </summary>
        static readonly TimeSpan trailSegmentInterval = TimeSpan.FromSeconds(0.01);

        /// <summary>
        /// The amount of time an individual segment lasts for.
        /// </summary>
        static readonly TimeSpan trailSegmentDuration = TimeSpan.FromSeconds(0.3);

        /// <summary>
        /// The amount of time to leave the melee on after the player attacks.
        /// </summary>
        static readonly TimeSpan trailEnabledTime = TimeSpan.FromSeconds(0.6);


        OutputCallback<TriangleIntersectResult> katanaHitCallback;


        Vector3 bladeBaseLocator;

        /// <summary>
        /// The transformation matrix informing us where to put the 
        /// sheathed blade.
        /// </summary>
        Matrix sheathTransform;

       
         /// <summary>
        /// The points detailing the current path of the blade.  We use these to
        /// draw the blade trail, and to do intersection tests against the blade.
        /// </summary>
        List<TrailSegment> trailPoints = new List<TrailSegment>();

        /// <summary>
        /// The folk that have received damage from the katana during an attack.
        /// </summary>
        List<Player> alreadyHitPlayers = new List<Player>();

        /// <summary>
        /// A static BasicEffect used for drawing the melee trail.
        /// </summary>
        static BasicEffect basicEffect;

        /// <summary>
        /// The static array of vertices that form the blade trail.
        /// </summary>
        static VertexPositionColorTexture[] vertices;



        /// <summary>
        /// The amount of time remaining on the trail effect.  We use this
        /// to count down the period of time for which we're wishing to trail.
        /// </summary>
        TimeSpan trailTimeLeft;

        /// <summary>
        /// The colour of the katana trail.
        /// </summary>
        Color trailColor;

        /// <summary>
        /// If the trail is enabled or not.
        /// </summary>
        bool trailEnabled;


        bool bladeHidden;

        /// <summary>
        /// Is the katana showing?
        /// </summary>
        public bool BladeHidden
        {
            get { return bladeHidden; }
            set { bladeHidden = value; }
        }

        /// <summary>
        /// Gets or sets the color of the trail.
        /// </summary>
        public Color TrailColor
        {
            get { return trailColor; }
            set { trailColor = value; }
        }


        public override bool CanDropWeapon
        {
            get { return false; }
        }

        bool tryBlock;

        public bool TryBlock
        {
            get { return tryBlock; }
            set { tryBlock = value; }
        }


        #region Initializing and Destroying

        /// <summary>
        /// Static constructor.  Performs global initialisation of katana trail.
        /// </summary>
        static Katana()
        {
            // At the values above this is 3000000 / 100000 = 30 segments; the 2 extra cover the
            // segment being overwritten each frame and one about to expire, so the vertex array
            // always fits the largest trail. Changing either timing constant resizes the array
            // here, once, for all katanas.
            int totalSegments = (int)trailSegmentDuration.Ticks / (int)trailSegmentInterval.Ticks;
            totalSegments += 2;

            // Two vertices per segment, one at the blade base and one at the tip, so the trail can
            // be drawn as a single triangle strip.
            vertices = new VertexPositionColorTexture[totalSegments * 2];


            // Runs on first use of the class, so the graphics device and content manager must
            // already exist by then.
            basicEffect = new BasicEffect(Game.Instance.GraphicsDevice);
            basicEffect.VertexColorEnabled = true;
            basicEffect.TextureEnabled = true;
            basicEffect.Texture = Game.Instance.Content.Load<Texture2D>("Textures/katana_trace");
        }

        public Katana()
            : base()
        {
            // The delegate is built once and reused for every intersection query, rather than
            // allocated per frame.
            katanaHitCallback = new OutputCallback<TriangleIntersectResult>(KatanaHitCallback);
           
           
            modelName = "Weapons/katana";
            coolDownTime = TimeSpan.FromSeconds(0.9);
            maxAmmoInClip = 1;
        }


        /// <summary>
        /// Perform initial setup of the katana.
        /// </summary>
        public override void Create()
        {
            base.Create();
            // One round in the clip with a maximum of one, so the swing rate is governed only by
            // the cooldown.
            ammoInClip = 1;
            trailEnabled = false;
            trailPoints.Clear();
            // A fresh katana starts sheathed, with no trail and no leftover segments from a
            // previous owner.
            BladeHidden = true;
        }
        #endregion
        #region Firing

        public override void Fire()
        {
            Player player = Owner;

            ComponentBase<SoundManager>.Instance.Play3DCue("Katana Swipe", player);

            // The lunge direction is flattened to the horizontal plane. If the aim point sits
            // straight above or below the player, normalising fails and the velocity is left
            // unchanged.
            Vector3 playerForward = player.RayHitPosition - player.Position;
            Vector3 playerMotion = player.Velocity;

            playerForward.Y = 0.0f;
            if (Util.SafeNormalize(ref playerForward))
            {
                playerMotion.X = CharacterControllerComponent.MoveSpeed * playerForward.X;
                playerMotion.Z = CharacterControllerComponent.MoveSpeed * playerForward.Z;
                // Half the jump speed lifts the player slightly off the ground so the lunge
                // carries, instead of friction cutting it short.
                playerMotion.Y = 0.5f * CharacterControllerComponent.JumpSpeed;
                    
                player.Velocity = playerMotion;
            }
            
            // Enable the trail
            trailEnabled = true;
            trailTimeLeft = trailEnabledTime;
            BladeHidden = false;

            // Clear the list of people we've hit
            alreadyHitPlayers.Clear();
        }
        #endregion

        #region Update and Draw

        public override void Initialize()
        {
            base.Initialize();
            // Read after base initialisation, because the model and its locators are only
            // available from that point.
            bladeBaseLocator = model.Locators["BladeBase"].Translation;
        }
        /// <summary>
        /// When assigning a new owner, also assign new trail colours.
        /// </summary>
        /// <param name="player"></param>
        protected override void OnOwnerChanged(Player player)
        {
            base.OnOwnerChanged(player);

            // A null owner means the weapon was dropped or released; the old colour is kept in
            // that case.
            if (player != null)
                trailColor = player.PlayerColor;
        }


        /// <summary>
        /// Update the katana's position and the status of the trail.
        /// </summary>
        /// 
        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            Player player = Owner;

            // Update the sheath transformation - when not outstretched, the katana is 
            // propped up against the player's left arm.
            sheathTransform = player.GetComponent<PlayerAnimationComponent>().WorldTransforms[player.LeftWristBone];
            sheathTransform *= player.WorldMatrix;

            // Runs every frame, even when the trail is off, so old segments keep fading out.
            UpdateTrail(elapsedTime);
        }

        public override void Draw(Camera camera)
        {
            TransparencyState transparencyState = Util.SetTransparency(model, AlphaTransparency);

            // Don't draw if the transparency is 0
            if (transparencyState == TransparencyState.FullyTransparent)
                return;

            // Draw the weapon
            for (int i = 0; i < model.ModelParts.Count; ++i)
            {
                SolleviaModel.ModelPart part = model.ModelParts[i];
                Effect effect = part.Effect;

                if (SetPartParameters(i, effect.Parameters, camera))
                {
                    // Set shadow parameters
                    effect.Parameters[ModelShaderParams.LightViewProj].SetValue(ComponentBase<ShadowManager>.Instance.LightViewProjection);
                    effect.Parameters[ModelShaderParams.ShadowMap].SetValue(ComponentBase<ShadowManager>.Instance.ShadowMap);

                    // Set lighting parameters
                    ComponentBase<LightManager>.Instance.SetEffectLightParameters(effect, WorldBoundingBox);
                    
                    model.DrawPart(i);
                }
            }

            // Also draw the trail
            DrawTrail(camera);
        }

        public override void DrawNormalDepth(Camera camera)
        {
            TransparencyState transparencyState = Util.SetTransparency(model, AlphaTransparency);

            // Don't draw if the transparency is 0
            if (transparencyState == TransparencyState.FullyTransparent)
                return;

            // Draw the weapon
            for (int i = 0; i < model.ModelParts.Count; ++i)
            {
                SolleviaModel.ModelPart part = model.ModelParts[i];
                Effect effect = part.Effect;

                if (SetPartParameters(i, effect.Parameters, camera))
                {
                    // Set normal depth technique
                    EffectTechnique tempTechnique = effect.CurrentTechnique;
                    // The technique is swapped only for this draw and restored afterwards, so the
                    // main pass keeps the original one.
                    effect.CurrentTechnique = effect.Techniques["NormalDepth"];

                    model.DrawPart(i);

                    effect.CurrentTechnique = tempTechnique;
                }
            }

            // Also draw the trail
            DrawTrail(camera);
        }

        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            // Don't cast shadows at all if transparent enough
            if (AlphaTransparency <= 0.5f)
                return;

            // Draw the weapon
            for (int i = 0; i < model.ModelParts.Count; ++i)
            {
                SolleviaModel.ModelPart part = model.ModelParts[i];
                Effect effect = part.Effect;

                if (SetPartParameters(i, effect.Parameters, camera))
                {
                    // No need for opacity map yet, so using mostly normal depth technique
                    EffectTechnique tempTechnique = effect.CurrentTechnique;
                    effect.CurrentTechnique = effect.Techniques["CreateShadowMap"];

                    // Set light view projection
                    effect.Parameters[ModelShaderParams.LightViewProj].SetValue(lightViewProjection);

                    model.DrawPart(i);

                    effect.CurrentTechnique = tempTechnique;
                }
            }
        }

        /// <summary>
        /// Set the shader parameters (less view and projection, which are different per effect)
        /// for the current part of the katana.
        /// </summary>
        /// <param name="partIndex">The index of the part.</param>
        /// <param name="parameters">The parameter collection to set parameters on.</param>
        /// <param name="camera">The camera being used to draw.</param>
        /// <returns>True if the part was drawn, false if the part was (currently) ignored.</returns>
        bool SetPartParameters(int partIndex, EffectParameterCollection parameters, Camera camera)
        {
            // Part 0 is the blade and follows the weapon transform. Every other part uses the
            // wrist-bound sheath transform.
            if (partIndex == 0)
            {
                // The first part of the model is the actual blade itself.  In our 
                // snapped animation, the blade is hidden.
                if (bladeHidden)
                    return false;

                parameters[ModelShaderParams.World].SetValue(this.WorldMatrix);
            }
            else
            {
                // The second part of the model is the sheath.
                parameters[ModelShaderParams.World].SetValue(sheathTransform);
            }

            parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
            parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);

            return true;
        }

        /// <summary>
        /// Ages every segment, drops expired ones, and while the swing lasts adds or replaces the
        /// newest blade segment and queues hit tests over the area the blade swept.
        /// </summary>
        private void UpdateTrail(TimeSpan elapsedTime)
        {
            // Extinguish trail points
            for (int i = 0; i < trailPoints.Count; ++i)
            {
                TrailSegment trail = trailPoints[i];

                trail.timeLeft = trail.timeLeft - elapsedTime;
                if (trail.timeLeft < TimeSpan.Zero)
                    trail.timeLeft = TimeSpan.Zero;

                // TrailSegment is copied out of the list, changed and written back, which shows it
                // is a value type.
                trailPoints[i] = trail;
            }
            // A front segment is dropped only once the one after it has also expired. Until then
            // it remains the trailing edge of the first strip quad, which fades to zero rather
            // than being cut off.
            while (trailPoints.Count > 1 && trailPoints[1].timeLeft == TimeSpan.Zero)
                trailPoints.RemoveAt(0);

            // A lone expired segment cannot form a quad, so it is removed.
            if (trailPoints.Count == 1 && trailPoints[0].timeLeft == TimeSpan.Zero)
                trailPoints.RemoveAt(0);

            // Possibly add new point if necessary
            if (trailEnabled)
            {
                trailTimeLeft -= elapsedTime;

                // Once we've passed the trail time, or if the player dies, clear the trail
                if (trailTimeLeft < TimeSpan.Zero || !Owner.Alive)
                {
                    trailEnabled = false;
                    trailTimeLeft = TimeSpan.Zero;
                    return;
                }

                // Calculate position of the blade
                Vector3 bladeBase = LocalToGlobalPosition(bladeBaseLocator);
                Vector3 bladeEnd = LocalToGlobalPosition(weaponTipLocator);

                // Work out if a new trail point is necessary
                bool createNewSegment = false;
                if (trailPoints.Count >= 2)
                {
                    // Timeouts fall as segments age, so a gap of more than 0.01 s between the last
                    // two means enough time has passed to start a new segment. Otherwise the
                    // newest one is overwritten in place, which keeps the segment count within the
                    // vertex array.
                    if (trailPoints[trailPoints.Count - 1].timeLeft -
                        trailPoints[trailPoints.Count - 2].timeLeft > trailSegmentInterval)
                    {
                        createNewSegment = true;
                    }
                }
                else
                {
                    createNewSegment = true;
                }

                // Create or override current segment
                TrailSegment point;

                point.P1 = bladeBase;
                point.P2 = bladeEnd;
                point.timeLeft = trailSegmentDuration;

                if (createNewSegment)
                    trailPoints.Add(point);
                else
                    trailPoints[trailPoints.Count - 1] = point;
                
                // Detect collisions during the trail between the previous frame and now
                if (trailPoints.Count >= 2)
                {
                    // The blade's sweep between the previous segment and the current one forms a
                    // quad, split here into two triangles for the query.
                    Triangle t1 = new Triangle(trailPoints[trailPoints.Count - 1].P1,
                                               trailPoints[trailPoints.Count - 1].P2,
                                               trailPoints[trailPoints.Count - 2].P2);

                    Triangle t2 = new Triangle(trailPoints[trailPoints.Count - 1].P1,
                                               trailPoints[trailPoints.Count - 2].P2,
                                               trailPoints[trailPoints.Count - 2].P1);

                    // Collide with players' capsules only
                    CollisionFilter filter = new CollisionFilter();
                    filter.LayerFlags = PhysicsLayerFlags.CharacterAlive;
                    CharacterControllerComponent playerController = Owner.GetComponent<CharacterControllerComponent>();
                    if (playerController != null)
                        filter.ExcludedSystemGroup = playerController.RigidBody.SystemGroup;

                    ComponentBase<PhysicsManager>.Instance.QueueTriangleIntersectionQuery(t1, filter, katanaHitCallback);
                    ComponentBase<PhysicsManager>.Instance.QueueTriangleIntersectionQuery(t2, filter, katanaHitCallback);
                }
            }
        }

        private void DrawTrail(Camera camera)
        {

            // A strip needs at least two segments to make any triangles.
            if (trailPoints.Count < 2)
                return;

            GraphicsDevice g = Game.Instance.GraphicsDevice;

            g.BlendState = BlendState.NonPremultiplied;
            // The trail is depth-tested but does not write depth, so it does not hide transparent
            // geometry drawn after it. Culling is off because the strip can face either way as the
            // blade sweeps.
            g.DepthStencilState = DepthStencilState.DepthRead;

            g.RasterizerState = RasterizerState.CullNone;

            // Set up vertex positions / colours
            for (int i = 0; i < trailPoints.Count; ++i)
            {
                float completion;
                // Runs from 1 on a fresh segment down to 0 on an expired one. For example, 0.15 s
                // left gives 0.5, which places the segment halfway along the texture's U axis.
                completion = (float)trailPoints[i].timeLeft.Ticks / (float)trailSegmentDuration.Ticks;

                vertices[i * 2 + 0].Position = trailPoints[i].P1;
                vertices[i * 2 + 0].Color = trailColor;
                vertices[i * 2 + 0].TextureCoordinate = new Vector2(1.0f - completion, 1.0f);

                vertices[i * 2 + 1].Position = trailPoints[i].P2;
                vertices[i * 2 + 1].Color = trailColor;
                vertices[i * 2 + 1].TextureCoordinate = new Vector2(1.0f - completion, 0.0f);
            }

            basicEffect.View = camera.ViewMatrix;
            basicEffect.Projection = camera.ProjectionMatrix;

            basicEffect.CurrentTechnique.Passes[0].Apply();

            // N segments give 2N vertices and 2N - 2 strip triangles. For example, 5 segments give
            // 8 triangles.
            Game.Instance.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleStrip, vertices, 0, (trailPoints.Count * 2) - 2);

            // Restore default blend and depth stencil state
            g.BlendState = Util.DefaultBlendState;
            g.DepthStencilState = Util.DefaultDepthStencilState;
            g.RasterizerState = Util.DefaultRasterizerState;
        }

        #endregion

        void KatanaHitCallback(TriangleIntersectResult result)
        {
            // The filter only passes alive-character capsules, which is why the owning entity is
            // cast straight to Player.
            if (result.hitBody != null)
            {
                Player hitPlayer = (Player)result.hitBody.Entity;

                // Check if we've already hit this player
                if (alreadyHitPlayers.Contains(hitPlayer))
                    return;

                // The player is recorded before the block check, so a blocked hit also uses up
                // this swing's hit on them.
                alreadyHitPlayers.Add(hitPlayer);

                Vector3 viewDir = hitPlayer.EyePosition - Owner.EyePosition;

                if (hitPlayer.TryBlock(viewDir, WeaponType.Katana))
                    return;


                
                Player owner = Owner;

                Vector3 direction = hitPlayer.Position - owner.Position;
                // This assumes the two players are not at exactly the same position, since a zero
                // vector cannot be normalised.
                direction.Normalize();

                // Damage the player
                ComponentBase<GameMode>.Instance.OnDamage(hitPlayer, owner, 50,  DamageType.Katana, direction);

                ComponentBase<ParticleManager>.Instance.CreateBloodSplat(result.contactInfo.ContactPos, -result.contactInfo.Normal, 50);

                // Play the hit cue
                ComponentBase<SoundManager>.Instance.Play3DCue("Katana Hit", result.contactInfo.ContactPos);


            }
        }

        public override void ReleaseEntity()
        {
            ComponentBase<EntityManager>.Instance.ReleaseKatana(this);
        }
    }
}
