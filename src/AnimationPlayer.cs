/*
 * Poses a skinned model each frame by blending its active animation clips on top of the bind pose.
 * One clip state is created per named clip, and its position in that list is the clip index every
 * public method takes. PlayClip adds an index to a sorted enabled list. Update advances each
 * enabled clip, multiplies its weighted bone transforms onto the local poses and drops finished
 * clips. It then builds world and skinning matrices, in that order.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    class AnimationPlayer
    {
        // Transforms of each bone of this model relative to parent.
        Matrix[] boneTransforms;

        // Absolute transforms (used for rendering).
        Matrix[] worldTransforms;

        // Skinning transforms.
        Matrix[] skinTransforms;

        /// <summary>
        /// Per-bone extra transforms applied after the bind pose while EnableManualTransforms is
        /// true; each starts as identity, so it has no effect until SetManualTransform replaces it.
        /// </summary>
        Matrix[] manualTransforms;
        bool enableManualTransforms = true;

        SolleviaModel model;

        List<AnimationClipState> animationClipStates;
        /// <summary>
        /// Indices of clips to update, kept ascending and without duplicates by OnClipStarted, so
        /// clips are always combined in index order whatever order they were started in.
        /// </summary>
        List<int> enabledAnimationClips;

        /// <summary>
        /// Product of the enabled clips' weighted movement transforms, rebuilt from identity on
        /// every Update.
        /// </summary>
        Matrix movementTransform;

        public Matrix[] SkinTransforms { get { return skinTransforms; } }
        public Matrix[] WorldTransforms { get { return worldTransforms; } }

        public Matrix MovementTransform { get { return movementTransform; } }

        public bool EnableManualTransforms
        {
            get { return enableManualTransforms; }
            set { enableManualTransforms = value; }
        }

        public AnimationPlayer(SolleviaModel model, IList<string> animationNames)
        {
            this.model = model;

            int bonesCount = model.Bones.Count;
            boneTransforms = new Matrix[bonesCount];
            worldTransforms = new Matrix[bonesCount];
            skinTransforms = new Matrix[bonesCount];
            manualTransforms = new Matrix[bonesCount];
            for (int i = 0; i < bonesCount; i++)
                manualTransforms[i] = Matrix.Identity;

            animationClipStates = new List<AnimationClipState>(animationNames.Count);
            enabledAnimationClips = new List<int>(animationNames.Count);
            // Clip states are appended in the order of animationNames, so clip index i refers to
            // animationNames[i].
            foreach (string animationName in animationNames)
                animationClipStates.Add(new AnimationClipState(
                        model, model.AnimationClips[animationName]));
        }

        public void PlayClip(
                int clipIndex,
                AnimationStartBehaviour startBehaviour,
                AnimationEndBehaviour endBehaviour)
        {
            AnimationClipState animationClipState = animationClipStates[clipIndex];
            animationClipState.EndBehaviour = endBehaviour;
            animationClipState.StartClip(startBehaviour);
            OnClipStarted(clipIndex);
        }

        public void StopAllClips(AnimationEndBehaviour endBehaviour)
        {
            foreach (AnimationClipState animationClipState in animationClipStates)
            {
                animationClipState.StopClip(endBehaviour);
            }
        }

        /// <summary>
        /// Stopping does not remove the clip from the enabled list; Update removes it later.
        /// </summary>
        public void StopClip(int clipIndex, AnimationEndBehaviour endBehaviour)
        {
            AnimationClipState animationClipState = animationClipStates[clipIndex];
            animationClipState.StopClip(endBehaviour);
        }

        public void SetClipSpeedModifier(int clipIndex, float speedModifier)
        {
            AnimationClipState animationClipState = animationClipStates[clipIndex];
            animationClipState.SpeedModifier = speedModifier;
        }

        /// <summary>
        /// Inserts clipIndex at its sorted place. With enabled [1, 4], starting 3 inserts before 4
        /// to give [1, 3, 4]. Starting 4 again returns unchanged, and starting 7 reaches the end
        /// and is appended.
        /// </summary>
        void OnClipStarted(int clipIndex)
        {
            for (int i = 0; i < enabledAnimationClips.Count; i++)
            {
                int enabledClip = enabledAnimationClips[i];
                if (enabledClip == clipIndex)
                    return;

                if (enabledClip > clipIndex)
                {
                    enabledAnimationClips.Insert(i, clipIndex);
                    return;
                }
            }

            enabledAnimationClips.Add(clipIndex);
        }

        public void SetManualTransform(int index, Matrix tranform)
        {
            manualTransforms[index] = tranform;
        }

        public AnimationClipState GetClipState(int index)
        {
            return animationClipStates[index];
        }

        public void Update(System.TimeSpan elapsedTime)
        {
            int i;
            if (enableManualTransforms)
            {
                for (i = 0; i < boneTransforms.Length; i++)
                {
                    // Each frame starts again from the bind pose, so clip transforms from earlier
                    // frames never build up.
                    boneTransforms[i] = model.Bones[i].bindPose * manualTransforms[i];
                }
            }
            else
            {
                for (i = 0; i < boneTransforms.Length; i++)
                {
                    boneTransforms[i] = model.Bones[i].bindPose;
                }
            }

            movementTransform = Matrix.Identity;

            for (i = 0; i < enabledAnimationClips.Count; i++)
            {
                AnimationClipState animationClip = animationClipStates[enabledAnimationClips[i]];
                animationClip.Update(elapsedTime);
                // A clip leaves the enabled list only once it reports not Enabled and a weight of
                // exactly zero; until then a stopped clip still contributes. Decrementing i
                // revisits the slot the next clip shifted into.
                if (!animationClip.Enabled && animationClip.Weight == 0)
                {
                    enabledAnimationClips.RemoveAt(i);
                    i--;
                    continue;
                }

                int j;
                for (j = 0; j < boneTransforms.Length; j++)
                {
                    // A weight of exactly 1 uses the clip transform as is; any other weight goes
                    // through Util.SlerpTransform from identity towards the clip transform.
                    if (animationClip.Weight == 1)
                        boneTransforms[j] *= animationClip.BoneTransforms[j];
                    else
                        boneTransforms[j] *=
                                Util.SlerpTransform(Matrix.Identity,
                                                    animationClip.BoneTransforms[j],
                                                    animationClip.Weight);
                }

                if (animationClip.Weight == 1)
                    movementTransform *= animationClip.MovementTransform;
                else
                    movementTransform *=
                            Util.SlerpTransform(Matrix.Identity,
                                                animationClip.MovementTransform,
                                                animationClip.Weight);
            }

            // World transforms must be computed before skin transforms, which read them.
            UpdateWorldTransforms();
            UpdateSkinTransforms();
        }

        /// <summary>
        /// Walks bones in index order, composing each local transform with its parent's world
        /// transform. Bone 0 is treated as the root. Every parent index must be lower than its
        /// child's, so that the parent is already updated this frame.
        /// </summary>
        void UpdateWorldTransforms()
        {
            // Root bone.
            worldTransforms[0] = boneTransforms[0];

            // Child bones.
            for (int bone = 1; bone < worldTransforms.Length; bone++)
            {
                int parentBone = model.Bones[bone].parentBone;
                worldTransforms[bone] = boneTransforms[bone] * worldTransforms[parentBone];
            }
        }

        void UpdateSkinTransforms()
        {
            for (int i = 0; i < skinTransforms.Length; i++)
            {
                // The inverse bind pose takes a vertex out of bind-pose space, then the current
                // world transform places it in the animated pose.
                skinTransforms[i] = model.Bones[i].inverseBindPose * worldTransforms[i];
            }
        }
    }
}
