/*
 * Collects per-thread timing profiles and draws them as an overlay of bars, a millisecond scale, a
 * garbage collection count and current managed memory. A thread must be registered with
 * RegisterThreadForProfiling before it calls StartProfile, EndProfile or Measure, because each of
 * these looks up its profiler by the calling thread's managed id. Update polls a weak reference to
 * count collections and toggles the overlay with F1. Draw reads every thread's cached profile
 * under ProfileLock, lays out the rows, and then draws the scale and each thread's bars and text.
 * Call sites of methods marked Conditional("PROFILE") are dropped unless that symbol is defined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    class ProfileManager : ComponentBase<ProfileManager>
    {
        /// <summary>
        /// Frame rate whose frame time fills the whole width of the scale.
        /// </summary>
        public const float FrameRateWidth = 30;

        /// <summary>
        /// Points at an object that nothing else references, so it stops being alive once a garbage
        /// collection reclaims it. Update then counts one collection and creates a fresh tracker.
        /// </summary>
        WeakReference garbageCollectionTracker = new WeakReference(new object());
        SpriteBatch spriteBatch;
        SpriteFont font;
        string garbageCollectionCountString = string.Empty;
        StringBuilder memoryUsageString = new StringBuilder();
        int garbageCollectionCount;
        Vector2 garbageCollectionCountStringOrigin;
        string[] profileScaleStrings;
        Vector2[] profileScaleStringOrigins;

        /// <summary>
        /// Two color pairs, assigned to threads in the order Draw enumerates threadProfiles; a
        /// third thread reuses the red pair.
        /// </summary>
        static Color[][] barColors = new Color[][]
        {
            new Color[]
            {
                Color.Red,
                Color.DarkRed
            },
            new Color[]
            {
                Color.Green,
                Color.DarkGreen
            },
        };

        Dictionary<int, ThreadProfiler> threadProfiles = new Dictionary<int, ThreadProfiler>();
        /// <summary>
        /// Draw holds this lock while it walks threadProfiles and their cached profiles; it is
        /// exposed so other code can take the same lock.
        /// </summary>
        object profileLock = new object();
        Rectangle drawRectangle;
        bool enableOverlay = true;

        public object ProfileLock
        {
            get { return profileLock; }
        }

        public Rectangle DrawRectangle
        {
            get { return drawRectangle; }
        }

        public override void Initialize()
        {
            base.Initialize();

            font = Game.Instance.Content.Load<SpriteFont>("Fonts/DebugText");
            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);

            // Labels run from 0ms to 16ms. Each origin is half the text width, floored to a whole
            // pixel, with zero height, so a label drawn at a tick's x is centred over it with its
            // top at the given y.
            this.profileScaleStrings = new string[17];
            this.profileScaleStringOrigins = new Vector2[17];

            for (int i = 0; i < 17; i++)
            {
                this.profileScaleStrings[i] = string.Format("{0}ms", i);
                Vector2 measurement = font.MeasureString(this.profileScaleStrings[i]);
                measurement.Y = 0;
                measurement.X = (float)Math.Floor(0.5f * measurement.X);
                this.profileScaleStringOrigins[i] = measurement;
            }

            drawRectangle = Game.Instance.TitleSafeArea;
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // Checked once per Update, so several collections between two updates count as one.
            if (!this.garbageCollectionTracker.IsAlive)
            {
                this.garbageCollectionCount++;

                this.garbageCollectionTracker = new WeakReference(new object());

                this.garbageCollectionCountString =
                    String.Format("Garbage collections: {0}", this.garbageCollectionCount);

                // The origin x is the full text width, so the text's right edge lands on the draw
                // position and the string is right-aligned.
                garbageCollectionCountStringOrigin = font.MeasureString(this.garbageCollectionCountString);
                garbageCollectionCountStringOrigin.Y = 0;
            }

            if (InputManager.Instance.IsKeyPressed(Keys.F1))
            {
                enableOverlay = !enableOverlay;
            }
        }

        [Conditional("PROFILE")]
        public void Draw()
        {
            if (enableOverlay)
            {
                // The value returned by CalculatePositionAndIndentation is fed back, plus one, as
                // the starting row for the next thread. The final value sets how far the scale
                // lines reach. With no registered threads, maxBars stays 0.
                int maxBars = 0;
                lock (profileLock)
                {
                    foreach (var threadProfiler in threadProfiles.Values)
                    {
                        maxBars = threadProfiler.CachedBaseProfile.CalculatePositionAndIndentation(maxBars + 1, 0);
                    }

                    DrawProfileScale(maxBars);

                    int barColorIndex = 0;
                    foreach (var threadProfiler in threadProfiles.Values)
                    {
                        DebugDraw.Instance.Begin2D(PrimitiveType.TriangleList);
                        {
                            // Taking barColorIndex modulo the palette size cycles the two color
                            // pairs across threads.
                            threadProfiler.CachedBaseProfile.DrawBars(false, barColors[barColorIndex % barColors.Length]);
                        }
                        DebugDraw.Instance.End();

                        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                        {
                            threadProfiler.CachedBaseProfile.DrawText(spriteBatch, font);
                        }
                        spriteBatch.End();

                        barColorIndex++;
                    }
                }

                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                {
                    spriteBatch.DrawString(
                        font,
                        this.garbageCollectionCountString,
                        new Vector2(this.drawRectangle.Right - 20, this.drawRectangle.Y + 40),
                        Color.White,
                        0,
                        garbageCollectionCountStringOrigin,
                        1,
                        SpriteEffects.None,
                        0);

                    // Passing false reads the current managed heap size without forcing a
                    // collection first, so the reading does not itself add to the collection
                    // count.
                    int memoryValue = (int)GC.GetTotalMemory(false);

                    // Clearing and refilling one builder avoids creating a new string for the
                    // memory line on every frame.
                    memoryUsageString.Length = 0;
                    memoryUsageString.Append("Memory used: ");
                    Util.AppendNumber(memoryUsageString, memoryValue);

                    spriteBatch.DrawString(
                        font,
                        memoryUsageString,
                        new Vector2(this.drawRectangle.Right - 20, this.drawRectangle.Y + 120),
                        Color.White,
                        0,
                        garbageCollectionCountStringOrigin,
                        1,
                        SpriteEffects.None,
                        0);
                }
                spriteBatch.End();

                Util.ResetSpriteBatchRenderStates();
            }
        }

        private void DrawProfileScale(int numBars)
        {
            // 1000 / 30 gives about 33.33 ms, mapped onto the full width of the draw rectangle.
            const float maxMilliseconds = 1000.0f / FrameRateWidth;

            DebugDraw.Instance.Begin2D(PrimitiveType.LineList);
            {
                float profileBeginning = this.drawRectangle.X;
                const float millisecondTickLength = 0.2f;
                float currentMillisecond = 0.0f;
                float profileUnits;
                float profileXCoordinate;

                int count = 0;
                // Ticks are placed every 0.2 ms up to the frame time, which gives about 167 lines.
                // Every fifth tick, one per whole millisecond, is blue and the rest are gray. For
                // example, 5 ms is tick 25, drawn at X + 5/33.33 × Width, about 15% of the way
                // across.
                while (currentMillisecond < maxMilliseconds)
                {
                    profileUnits = currentMillisecond / maxMilliseconds;
                    profileXCoordinate = profileBeginning + profileUnits * this.drawRectangle.Width;

                    Color scaleColor;
                    if (count % 5 == 0)
                    {
                        scaleColor = Color.RoyalBlue;
                    }
                    else
                    {
                        scaleColor = Color.Gray;
                    }

                    // Each line runs from Y+20 down to 20 pixels per bar row plus one more row;
                    // for example, numBars 3 spans Y+20 to Y+80.
                    DebugDraw.Instance.DrawLine(
                        new Vector2(profileXCoordinate, this.drawRectangle.Y + 20),
                        new Vector2(profileXCoordinate, this.drawRectangle.Y + 20 * (numBars + 1)),
                        scaleColor);

                    count++;
                    currentMillisecond += millisecondTickLength;
                }
            }
            DebugDraw.Instance.End();

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            {
                // Starts at 1 so the 0ms label is skipped. The labels stop at 16ms, about 48% of
                // the width, while the ticks continue to about 33 ms.
                for (int i = 1; i < this.profileScaleStrings.Length; i++)
                {
                    float xCoordinate = this.drawRectangle.X + i / maxMilliseconds * this.drawRectangle.Width;

                    spriteBatch.DrawString(
                        font,
                        this.profileScaleStrings[i],
                        new Vector2(xCoordinate, this.drawRectangle.Y),
                        Color.White,
                        0,
                        this.profileScaleStringOrigins[i],
                        0.75f,
                        SpriteEffects.None,
                        0);
                }
            }
            spriteBatch.End();
        }

        [Conditional("PROFILE")]
        public void RegisterThreadForProfiling(Thread thread)
        {
            // Registering the same thread again replaces its dictionary entry with a new profiler.
            threadProfiles[thread.ManagedThreadId] = new ThreadProfiler(thread.Name);
        }

        [Conditional("PROFILE")]
        public void StartProfile()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // Throws KeyNotFoundException if the calling thread was never registered.
            threadProfiles[threadId].StartProfile();
        }

        [Conditional("PROFILE")]
        public void EndProfile()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            threadProfiles[threadId].EndProfile();
        }

        /// <summary>
        /// Unlike StartProfile and EndProfile, this method is not marked Conditional. Its calls
        /// stay in every build and still need the calling thread to be registered.
        /// </summary>
        public IDisposable Measure(string name)
        {
            return Measure(name, ProfileDisplayMode.ShowAll);
        }

        public IDisposable Measure(string name, ProfileDisplayMode displayMode)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            return threadProfiles[threadId].Measure(name, displayMode);
        }
    }
}
