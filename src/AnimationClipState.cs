/*
 * Plays one clip on a model and blends it in or out. Each Update moves the weight toward 1 while
 * enabled and toward 0 while disabled, and advances the time by the scaled elapsed time. It then
 * handles the clip end by EndBehaviour and recomputes the bone and movement transforms. StartClip
 * and StopClip only flip the enabled flag and may jump the weight, so fading happens over later
 * Update calls. Callers read BoneTransforms, MovementTransform and Weight after Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class AnimationClipState
    {
        SolleviaModel model;

        float weight;
        bool enabled;
        AnimationEndBehaviour endBehaviour;
        AnimationClip animationClip;

        float speedModifier = 1.0f;
        TimeSpan currentTime = TimeSpan.Zero;
        /// <summary>
        /// Last keyframe index found for each bone, kept between updates so GetTransform starts its
        /// search there; every entry starts at 0.
        /// </summary>
        int[] currentKeyframes;

        /// <summary>
        /// One matrix per model bone; bones whose clip list has no keyframes keep the identity set
        /// in the constructor.
        /// </summary>
        Matrix[] boneTransforms;
        Matrix movementTransform = Matrix.Identity;
        int currentMovementKeyFrame;

        public event AnimationClipEventHandler ClipReachedEnd;
        
        /// <summary>
        /// Length of a full fade: Update changes the weight by elapsed/blendTime, so at 1/60 s per
        /// frame the weight moves about 0.167 per frame and 0 to 1 takes six frames.
        /// </summary>
        static readonly TimeSpan blendTime = TimeSpan.FromSeconds(0.1f);

        public AnimationClip AnimationClip
        {
            get { return animationClip; }
        }
        public Matrix[] BoneTransforms
        {
            get { return boneTransforms; }
        }
        public Matrix MovementTransform
        {
            get { return movementTransform; }
        }
        public float Weight
        {
            get { return weight; }
        }
        public bool Enabled
        {
            get { return enabled; }
        }
        public TimeSpan CurrentTime
        {
            get { return currentTime; }
        }
        public float TimeFraction
        {
            get 
            {
                // Playback position as a fraction of the duration, e.g. 0.5 s into a 2 s clip
                // gives 0.25; the setter maps 0.25 back to 0.5 s.
                return (float)currentTime.Ticks / (float)animationClip.Duration.Ticks;
            }
            set
            {
                currentTime = new TimeSpan((Int64)(animationClip.Duration.Ticks * value));
            }
        }
        public AnimationEndBehaviour EndBehaviour
        {
            get { return endBehaviour; }
            set { endBehaviour = value; }
        }
        public float SpeedModifier
        {
            get { return speedModifier; }
            set { speedModifier = value; }
        }

        public AnimationClipState(SolleviaModel model, AnimationClip animationClip)
        {
            this.model = model;

            // Both arrays are sized by the model's bone count, so the clip must not hold keyframe
            // lists for more bones than the model has.
            int boneCount = model.Bones.Count;
            currentKeyframes = new int[boneCount];
            boneTransforms = new Matrix[boneCount];

            this.animationClip = animationClip;
            
            for (int i = 0; i < boneCount; ++i)
            {
                boneTransforms[i] = Matrix.Identity;
            }
        }

        public void StartClip(AnimationStartBehaviour startBehaviour)
        {
            // Time resets only when the clip was disabled; starting a clip that is already enabled
            // keeps its position.
            if (!enabled)
            {
                // when activating restart clip
                currentTime = TimeSpan.Zero;
            }

            enabled = true;

            // if we start instantly set weight directly
            if (startBehaviour == AnimationStartBehaviour.StartInstantly)
            {
                // For other start behaviours the weight stays where it is and Update raises it
                // gradually.
                weight = 1.0f;
            }
        }

        public void StopClip(AnimationEndBehaviour endBehaviour)
        {
            // The argument only decides whether the weight drops now; the EndBehaviour property
            // used at the clip end is left unchanged.
            enabled = false;

            // if we end instantly set weight directly
            if (endBehaviour == AnimationEndBehaviour.StopInstantly)
            {
                weight = 0.0f;
            }
        }

        // Update of the animation state
        // increases current time of this clip
        public void Update(TimeSpan elapsedTime)
        {
            // if enabled increase weight
            if (enabled && (weight < 1.0f))
            {
                weight += (float)elapsedTime.Ticks / (float)AnimationClipState.blendTime.Ticks;

                // clamp to max
                if (weight > 1.0f)
                {
                    weight = 1.0f;
                }
            }

            // if disabled decrease weight
            if (!enabled && (weight > 0.0f))
            {
                weight -= (float)elapsedTime.Ticks / (float)AnimationClipState.blendTime.Ticks;

                // clamp to min
                if (weight < 0.0f)
                {
                    weight = 0.0f;
                }
            }

            // only update if more than one keyframe
            if (animationClip.Duration != TimeSpan.Zero && currentTime < animationClip.Duration)
            {
                // increase current time
                currentTime += new TimeSpan((int)(elapsedTime.Ticks * speedModifier));

                // we reached the end
                if (currentTime >= animationClip.Duration)
                {
                    // Time only advances while below the duration, so this fires once per crossing
                    // of the end, only while enabled, and before the time wraps or is clamped;
                    // zero-length clips never advance.
                    if (enabled && ClipReachedEnd != null)
                    {
                        ClipReachedEnd(this);
                    }

                    if (endBehaviour == AnimationEndBehaviour.Loop)
                    {
                        // Loop keeps the overshoot; for example 1.05 s into a 1 s clip continues
                        // at 0.05 s.
                        currentTime = new TimeSpan(currentTime.Ticks % animationClip.Duration.Ticks);
                    }
                    else
                    {
                        // Non-looping clips hold the final time; any behaviour besides Loop,
                        // StopInstantly and BlendOut stays enabled at the last pose.
                        currentTime = animationClip.Duration;

                        if (enabled && (endBehaviour == AnimationEndBehaviour.StopInstantly || endBehaviour == AnimationEndBehaviour.BlendOut))
                        {
                            // Disabling lets later Update calls fade a BlendOut clip to zero
                            // weight, while StopInstantly drops the weight at once.
                            enabled = false;

                            if (endBehaviour == AnimationEndBehaviour.StopInstantly)
                            {
                                weight = 0.0f;
                            }
                        }
                    }

                }
            }

            // Runs on every Update, including when the time did not move.
            UpdateBoneTransforms();
        }

        // Update bone transforms from current animation clip data
        private void UpdateBoneTransforms()
        {
            for (int boneIndex = 0; boneIndex < animationClip.Keyframes.Count; ++boneIndex)
            {
                List<Keyframe> keyframes = animationClip.Keyframes[boneIndex];

                // only update transform of bone if there is at least one keyframe
                if (keyframes.Count > 0)
                {
                    boneTransforms[boneIndex] = GetTransform(keyframes, ref currentKeyframes[boneIndex]);
                }
            }

            // update movement transform if current clip has movement information
            if (animationClip.MovementKeyFrames.Count > 0)
            {
                movementTransform = GetTransform(animationClip.MovementKeyFrames, ref currentMovementKeyFrame);
            }
        }

        /// <summary>
        /// Finds the keys around currentTime by walking the cached index forward past keys before
        /// the time and backward over keys at or after it, then blends them. For keys at 0, 0.5 and
        /// 1.0 s, time 0.7 s and cache 0, previous becomes 0 then 1, coming becomes 2, the cache
        /// ends at 1 and the fraction is (0.7-0.5)/(1.0-0.5) = 0.4.
        /// </summary>
        private Matrix GetTransform(List<Keyframe> keyframes, ref int currentKeyFrame)
        {
            // find key frame that comes after current time
            int comingKeyFrame = -1;
            int previousKeyFrame = -1;
            while (previousKeyFrame == -1 || comingKeyFrame == -1)
            {
                if (currentTime > keyframes[currentKeyFrame].Time)
                {
                    previousKeyFrame = currentKeyFrame;
                    if (currentKeyFrame < keyframes.Count - 1)
                    {
                        ++currentKeyFrame;
                    }
                    else
                    {
                        // we reached the last keyframe (movement will jump to starting position)
                        if (endBehaviour == AnimationEndBehaviour.Loop)
                        {
                            // Past the last key a looping clip blends toward the first key, whose
                            // time is moved one duration later below.
                            comingKeyFrame = 0;
                        }
                        else // blendout and others
                        {
                            // Non-looping clips hold the last key, since previous and coming
                            // become the same index.
                            comingKeyFrame = previousKeyFrame;
                        }
                    }
                }
                else
                {
                    comingKeyFrame = currentKeyFrame;
                    if (currentKeyFrame > 0)
                    {
                        --currentKeyFrame;
                    }
                    else
                    {
                        // we reached the first keyframe (movement will jump to starting position)
                        if (endBehaviour == AnimationEndBehaviour.Loop)
                        {
                            // Before the first key a looping clip blends from the last key, whose
                            // time is moved one duration earlier below.
                            previousKeyFrame = keyframes.Count - 1;
                        }
                        else // blendout and others
                        {
                            previousKeyFrame = comingKeyFrame;
                        }
                    }
                }
            }

            Matrix transform;

            // only interpolate if there are at least two different keyframes
            if (comingKeyFrame != previousKeyFrame)
            {
                TimeSpan t1 = keyframes[previousKeyFrame].Time;
                TimeSpan t2 = keyframes[comingKeyFrame].Time;

                if (t1 == currentTime)
                {
                    transform = keyframes[previousKeyFrame].Transform;
                }
                else if (t2 == currentTime)
                {
                    transform = keyframes[comingKeyFrame].Transform;
                }
                else
                {
                    // keyframe crossover
                    if (currentTime < t1)
                    {
                        // E.g. keys at 0.2 and 0.8 s in a 1 s clip at time 0.1 s: t1 becomes -0.2
                        // s and the fraction is (0.1+0.2)/(0.2+0.2) = 0.75.
                        t1 -= animationClip.Duration;
                    }
                    if (currentTime > t2)
                    {
                        // E.g. keys at 0 and 0.8 s in a 1 s clip at time 0.9 s: t2 becomes 1.0 s
                        // and the fraction is (0.9-0.8)/(1.0-0.8) = 0.5.
                        t2 += animationClip.Duration;
                    }

                    TimeSpan time = currentTime - t1;
                    float fraction = (float)time.Ticks / (float)(t2 - t1).Ticks;
                    transform = Util.SlerpTransform(keyframes[previousKeyFrame].Transform, keyframes[comingKeyFrame].Transform, fraction);
                }
            }
            else
            {
                // Equal indices come from single-key lists or a non-looping clip held at either
                // end; that key is used as is, with no zero-length interval to divide by.
                transform = keyframes[comingKeyFrame].Transform;
            }

            return transform;
        }
    }
}
