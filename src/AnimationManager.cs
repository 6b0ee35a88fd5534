/*
 * Drives per-player animation on a separate thread registered with ThreadManager. UpdateInThread
 * advances each player's PlayerAnimationComponent. Synchronize is passed as the thread's second
 * callback and calls Synchronize on every player's component.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Class used to manage character animations.
    /// </summary>
    public class AnimationManager : ComponentBase<AnimationManager>
    {
        public AnimationManager() { loadingName = "Animations"; }

        public override void Initialize()
        {
            base.Initialize();

            // Both callbacks walk EntityManager.PlayerEntities as it stands at the moment they
            // run.
            ComponentBase<ThreadManager>.Instance.CreateNewThread("Animation", 5, UpdateInThread, Synchronize, 15); 
        }

        public void Synchronize()
        {
            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                player.GetComponent<PlayerAnimationComponent>().Synchronize();
            }
        }

        private void UpdateInThread(TimeSpan elapsedTime)
        {
            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                player.GetComponent<PlayerAnimationComponent>().UpdateInThread(elapsedTime);
            }
        }
    }
}
