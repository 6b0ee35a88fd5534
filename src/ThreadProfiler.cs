/*
 * Times nested sections of one thread's frame. StartProfile and EndProfile bracket the frame, and
 * each Measure call pushes a child of the current profile until the returned object is disposed.
 * Measurers are pooled in a stack indexed by measurerStackIndex, so they must be disposed in
 * reverse order of creation, as nested using blocks do. EndProfile copies the finished tree into
 * CachedBaseProfile under the profile lock and clears the working timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Sollevia
{
    class ThreadProfiler
    {
        private class Measurer : IDisposable
        {
            Stopwatch stopWatch = new Stopwatch();
            Profile profile = null;
            public Profile Profile
            {
                get { return profile; }
            }

            ThreadProfiler threadProfiler;

            public Measurer(ThreadProfiler threadProfiler)
            {
                this.threadProfiler = threadProfiler;
            }

            public void Initialize(String name, ProfileDisplayMode displayMode)
            {
                Profile parent = threadProfiler.currentProfile;
                // Reuses the child of that name, so the display mode only takes effect when the
                // child is first created.
                if (!parent.children.TryGetValue(name, out profile))
                {
                    profile = new Profile(parent, name, displayMode);
                    parent.children[name] = profile;
                }
                threadProfiler.currentProfile = profile;
                stopWatch.Start();
            }

            public void Dispose()
            {
                stopWatch.Stop();
                profile.timings.Add(stopWatch.Elapsed);
                // Pops back to the parent and returns this measurer to the pool for the next
                // Measure call.
                threadProfiler.currentProfile = profile.parent;
                stopWatch.Reset();
                profile = null;
                threadProfiler.ReleaseMeasurer();
            }
        }

        private List<Measurer> measurers = new List<Measurer>();
        private Profile cachedBaseProfile;
        public Profile CachedBaseProfile
        {
            get { return cachedBaseProfile; }
        }

        private Stopwatch totalStopwatch = new Stopwatch();
        private Profile baseProfile;
        private Profile currentProfile;

        private bool started = false;

        public ThreadProfiler(String threadName)
        {
            this.baseProfile = new Profile(null, threadName, ProfileDisplayMode.ShowAll);
            this.cachedBaseProfile = new Profile(null, threadName, ProfileDisplayMode.ShowAll);
            this.currentProfile = this.baseProfile;
        }

        public void StartProfile()
        {
            started = true;
            totalStopwatch.Start();
        }

        public void EndProfile()
        {
            baseProfile.timings.Add(totalStopwatch.Elapsed);
            CacheProfiles();
            totalStopwatch.Reset();
            baseProfile.Reset();
            started = false;
        }

        private void CacheProfiles()
        {
            // Code reading CachedBaseProfile under the same lock sees either the previous or the
            // new copy, never a partial one.
            lock (ProfileManager.Instance.ProfileLock)
            {
                this.cachedBaseProfile.CopyDataFrom(this.baseProfile);
            }
        }

        int measurerStackIndex = 0;
        public IDisposable Measure(String name, ProfileDisplayMode displayMode)
        {
            // The pool grows only when nesting goes deeper than before; later frames reuse the
            // objects.
            if (measurers.Count <= measurerStackIndex)
            {
                measurers.Add(new Measurer(this));
            }

            Measurer result = measurers[measurerStackIndex++];
            result.Initialize(name, displayMode);
            return result;
        }

        public void ReleaseMeasurer()
        {
            measurerStackIndex--;
        }
    }
}
