/*
 * Checks how SoundManager handles 3D cues. A one-shot cue is dropped once it finishes, while a
 * looping cue keeps playing until it is stopped. A cue attached to an entity sets its Distance
 * variable from the entity's position and stops when the entity is removed. Update is called
 * directly with zero elapsed time to drive this bookkeeping.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace Sollevia.Tests
{
    public class SoundTests
    {
        [Fact]
        public void PlayedCueIsPlayingAndDroppedOnceFinished()
        {
            TestGame.Run(game =>
            {
                Cue loop = SoundManager.Instance.Play3DCue("Portal Loop", Vector3.Zero);
                Cue shot = SoundManager.Instance.Play3DCue("Menu Select", Vector3.Zero);
                // Polls at most 200 times with 10 ms sleeps, about 2 seconds in all, and stops
                // early once the short cue is disposed.
                for (int i = 0; i < 200 && !shot.IsDisposed; i++)
                {
                    Thread.Sleep(10);
                    SoundManager.Instance.Update(TimeSpan.Zero);
                }
                Assert.True(shot.IsDisposed);
                Assert.True(loop.IsPlaying);

                // One Update after stopping is enough for the manager to dispose the loop.
                loop.Stop(AudioStopOptions.AsAuthored);
                SoundManager.Instance.Update(TimeSpan.Zero);
                Assert.True(loop.IsDisposed);
            });
        }

        [Fact]
        public void LoopedCueFollowsItsEntityAndStopsWhenItLeaves()
        {
            TestGame.Run(game =>
            {
                // With no camera (as before the first match) the listener is at the origin.
                CameraManager.Instance.SetNumSplitScreen(0);
                Entity entity = new Entity();
                entity.Position = new Vector3(30, 0, 40);
                EntityManager.Instance.AddEntity(entity);
                Cue cue = SoundManager.Instance.Play3DCue("Banana Fuse", entity, true);
                // The listener is at the origin, so the distance to (30, 0, 40) is sqrt(900 +
                // 1600) = 50, compared to three decimal places.
                Assert.Equal(50, cue.GetVariable("Distance"), 3);

                // Moving to (0, 0, 120) gives a distance of 120, and this only shows up after the
                // next Update reads the new position.
                entity.Position = new Vector3(0, 0, 120);
                SoundManager.Instance.Update(TimeSpan.Zero);
                Assert.Equal(120, cue.GetVariable("Distance"), 3);

                // Removing the entity makes the next Update both stop and dispose its cue.
                EntityManager.Instance.RemoveEntity(entity);
                SoundManager.Instance.Update(TimeSpan.Zero);
                Assert.True(cue.IsStopped);
                Assert.True(cue.IsDisposed);
            });
        }
    }
}
