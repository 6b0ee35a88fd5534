/*
 * Places a cigar model each frame relative to its owning player, held at the left fingers or at
 * the mouth, using the owner's animated bone transforms.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class Cigar : Accessory
    {
        static readonly Matrix HandsTransform;
        static readonly Matrix MouthTransform;

        // Animation states
        bool inHand = false;
        public bool InHand { get { return inHand; } set { inHand = value; } }

        /// <summary>
        /// The hand offset turns the cigar 90 degrees about Z and shifts it; the mouth offset only
        /// translates.
        /// </summary>
        static Cigar()
        {
            HandsTransform = Matrix.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
            HandsTransform.Translation = new Vector3(0.2f, 0, 0.1f);
            MouthTransform = Matrix.Identity;
            MouthTransform.Translation = new Vector3(1f, -0.6f, -0.3f);
        }

        public Cigar()
        {
            updateMe = true;
            modelName = "Characters/cigar";
        }

        public override void Update(System.TimeSpan elapsedTime)
        {
            Player owner = Owner;
            if (owner != null)
            {
                // Offset in bone space, times the bone's world transform from the animation
                // component, times the owner's world matrix gives the cigar's world matrix. With
                // no owner, the previous matrix and visibility are kept.
                Matrix localTransform;
                if (inHand)
                {
                    localTransform = HandsTransform;
                    localTransform *= owner.GetComponent<PlayerAnimationComponent>().WorldTransforms[owner.LeftFingersBone];
                }
                else
                {
                    localTransform = MouthTransform;
                    localTransform *= owner.GetComponent<PlayerAnimationComponent>().WorldTransforms[owner.NeckBone];
                }

                WorldMatrix = localTransform * owner.WorldMatrix;
                Visible = owner.Visible;
            }
        }
    }
}
