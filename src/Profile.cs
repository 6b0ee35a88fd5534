/*
 * Node in a tree of named timing samples, holding the durations recorded in one frame plus
 * children keyed by name. CopyDataFrom mirrors another tree into this one.
 * CalculatePositionAndIndentation gives each visible node a row and depth, which DrawText and
 * DrawBars read, so it must run before drawing. Reset clears timings but keeps the node structure.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class Profile
    {
        private string name;
        private ProfileDisplayMode displayMode;
        internal Dictionary<string, Profile> children = new Dictionary<string, Profile>();

        internal List<System.TimeSpan> timings = new List<System.TimeSpan>();
        /// <summary>
        /// Sum of all recorded timings; zero when none were recorded.
        /// </summary>
        private System.TimeSpan TotalTime
        {
            get
            {
                System.TimeSpan totalTime = new System.TimeSpan();
                foreach (System.TimeSpan timeSpan in timings)
                {
                    totalTime += timeSpan;
                }
                return totalTime;
            }
        }

        /// <summary>
        /// Row and depth set by CalculatePositionAndIndentation and read by the draw methods.
        /// </summary>
        private int position;
        private int indentation;
        internal readonly Profile parent;

        public Profile(Profile parent, string name, ProfileDisplayMode displayMode)
        {
            this.parent = parent;
            this.name = name;
            this.displayMode = displayMode;
        }

        public void CopyDataFrom(Profile source)
        {
            this.timings.Clear();
            foreach (TimeSpan timing in source.timings)
            {
                timings.Add(timing);
            }

            Profile newChild;
            foreach(Profile child in source.children.Values)
            {
                // Children are matched by name, reusing existing nodes and creating missing ones
                // with the source's display mode.
                if (!this.children.TryGetValue(child.name, out newChild))
                {
                    newChild = new Profile(this, child.name, child.displayMode);
                    this.children[newChild.name] = newChild;
                }

                newChild.CopyDataFrom(child);
            }

            // Missing children were added above, so a larger count here means some names are
            // absent from the source; e.g. this {A, B} with source {A, C} becomes {A, B, C}, then
            // B is removed.
            if (this.children.Count > source.children.Count)
            {
                List<string> childrenToRemove = new List<string>(this.children.Count - source.children.Count);
                foreach(string key in this.children.Keys)
                {
                    if (!source.children.ContainsKey(key))
                    {
                        childrenToRemove.Add(key);
                    }
                }
                foreach(string key in childrenToRemove)
                {
                    this.children.Remove(key);
                }
            }
        }

        /// <summary>
        /// Assigns rows depth first and returns the last row used; a root at row 0 with two visible
        /// leaf children puts them at rows 1 and 2 and returns 2. HideAll children are skipped with
        /// their subtrees, and only ShowAll nodes lay out children.
        /// </summary>
        public int CalculatePositionAndIndentation(int pos, int indent)
        {
            this.position = pos;
            this.indentation = indent;

            if (displayMode == ProfileDisplayMode.ShowAll)
            {
                foreach (Profile child in children.Values)
                {
                    if (child.displayMode != ProfileDisplayMode.HideAll)
                    {
                        pos = child.CalculatePositionAndIndentation(pos + 1, indent + 1);
                    }
                }
            }

            return pos;
        }


        public void DrawText(SpriteBatch spriteBatch, SpriteFont font)
        {
            Rectangle profileRectangle = ProfileManager.Instance.DrawRectangle;
            // Each depth level indents by 20 pixels and each row is 20 pixels tall.
            Vector2 position = new Vector2(profileRectangle.X + (20 * this.indentation), profileRectangle.Y + (20 * this.position));
            spriteBatch.DrawString(font, name, position, Color.White);

            if (this.displayMode == ProfileDisplayMode.ShowAll)
            {
                foreach (Profile child in children.Values)
                {
                    if (child.displayMode != ProfileDisplayMode.HideAll)
                    {
                        child.DrawText(spriteBatch, font);
                    }
                }
            }
        }

        public void DrawBars(bool relative, Color[] barColors)
        {
            TimeSpan otherTime = new TimeSpan();
            TimeSpan parentTime = new TimeSpan();
            if (parent != null)
            {
                parentTime = parent.TotalTime;
            }

            Rectangle profileRectangle = ProfileManager.Instance.DrawRectangle;
            // Timings are drawn end to end in one row, each starting where the previous one ended.
            for (Int32 i = 0; i < timings.Count; ++i)
            {
                float minX = (float)otherTime.TotalSeconds;
                otherTime += timings[i];
                float maxX = (float)otherTime.TotalSeconds;

                if (relative && parent != null)
                {
                    // Relative bars are fractions of the parent's total, e.g. timings of 2 and 3
                    // ms under a 10 ms parent span 0-0.2 and 0.2-0.5 of the width.
                    minX /= (float)parentTime.TotalSeconds;
                    maxX /= (float)parentTime.TotalSeconds;
                }
                else
                {
                    // Otherwise seconds are scaled by ProfileManager.FrameRateWidth; the root,
                    // having no parent, always takes this path.
                    minX *= ProfileManager.FrameRateWidth;
                    maxX *= ProfileManager.FrameRateWidth;
                }

                Vector2 a = new Vector2(profileRectangle.X + (minX * profileRectangle.Width), profileRectangle.Y + (20f * position));
                Vector2 b = new Vector2(profileRectangle.X + (maxX * profileRectangle.Width), profileRectangle.Y + (20f * position) + 20f);
                // Colours cycle by timing index.
                DebugDraw.Instance.DrawRectangle(a, b, barColors[i % barColors.Length]);
            }

            if (this.displayMode == ProfileDisplayMode.ShowAll)
            {
                foreach (Profile child in children.Values)
                {
                    if (child.displayMode != ProfileDisplayMode.HideAll)
                    {
                        child.DrawBars(relative, barColors);
                    }
                }
            }
        }

        public void Reset()
        {
            // Children stay in place, so later measurements reuse the same nodes.
            this.timings.Clear();
            foreach (Profile child in this.children.Values)
            {
                child.Reset();
            }
        }
    }
}
