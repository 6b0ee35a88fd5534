/*
 * Accessories are model entities attached to a player. They draw with the owner's alpha
 * transparency and skip drawing when the owner is fully transparent. Helmet follows its owner on
 * each update: it places itself at the owner's neck bone in world space and copies the owner's
 * visibility.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class Accessory : Entity
    {
        /// <summary>
        /// The owner is held through an EntityReference, and Owner reads and writes its Target.
        /// </summary>
        private EntityReference<Player> owner = new EntityReference<Player>();
        public Player Owner { get { return owner.Target; } set { owner.Target = value; } }

        public override void Initialize()
        {
            base.Initialize();

            SetTechnique("DrawWithShadowMapToon");
        }

        public override void Draw(Camera camera)
        {
            // The owner's alpha decides whether to skip, draw opaque or draw translucent. After a
            // translucent draw, the device blend state is set back to Util.DefaultBlendState so
            // later draws are unaffected.
            TransparencyState transparencyState = Util.SetTransparency(model, Owner.AlphaTransparency);
            if (transparencyState == TransparencyState.FullyTransparent)
                return;

            base.Draw(camera);

            if (transparencyState == TransparencyState.Translucent) Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
        }

        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            // A shadow is cast only while the owner's alpha is above 0.5; for example, 0.4 casts
            // none.
            if (Owner.AlphaTransparency <= 0.5f)
                return;

            base.DrawShadowOccluder(camera, lightViewProjection);
        }

        public override void DrawNormalDepth(Camera camera)
        {
            TransparencyState transparencyState = Util.SetTransparency(model, Owner.AlphaTransparency);
            if (transparencyState == TransparencyState.FullyTransparent)
                return;

            base.DrawNormalDepth(camera);

            if (transparencyState == TransparencyState.Translucent) Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
        }
    }

    public class Helmet : Accessory
    {
        public Helmet()
        {
            updateMe = true;
            
            modelName = "Characters/helmet";
        }
        
        public override void Update(TimeSpan elapsedTime)
        {
            Player owner = Owner;

            if (owner != null)
            {
                // The neck bone transform is in the owner's model space, so multiplying by the
                // owner's world matrix afterwards places the helmet in world space.
                Matrix worldMatrix = owner.GetComponent<PlayerAnimationComponent>().WorldTransforms[owner.NeckBone];
                worldMatrix *= owner.WorldMatrix;

                WorldMatrix = worldMatrix;
                Visible = owner.Visible;
            }
        }
    }

}
