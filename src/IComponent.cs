/*
 * Declares the contract for a component: initialization and loading weights, a loading name, an
 * Initialized flag, per-frame updates and hooks for loading and unloading a level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public interface IComponent
    {
        float InitializationWeight
        {
            get;
        }

        float LoadingWeight
        {
            get;
        }

        string LoadingName
        {
            get;
        }

        bool Initialized
        {
            get;
        }

        void Initialize();
        void Update(TimeSpan elapsedTime);
        void OnUnloadLevel();
        /// <summary>
        /// Because level loading returns an iterator, the caller can run it step by step and read a
        /// float after each step.
        /// </summary>
        IEnumerable<float> OnLoadLevel(ProgressReport progressReport);
    }
}
