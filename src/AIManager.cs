/*
 * Runs bot AI on a worker thread. Initialize registers UpdateInThread and Synchronize with
 * ThreadManager under the Bot worker index. Both methods walk every player entity and forward the
 * call to its BotComponent. AssignBotRoles splits each team's bots between attacker and defender
 * roles. OnUnloadLevel replaces the shared ActionPlanner, so each new level gets a fresh planner.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
	public class AIManager : ComponentBase<AIManager>
    {
        #region Variables

        /// <summary>
        /// The <see cref="ActionPlanner"/>.
        /// </summary>
        public ActionPlanner ActionPlanner
        {
            get { return actionPlanner; }
        }

        /// <summary>
        /// The <see cref="ActionPlanner"/>.
        /// </summary>
        private ActionPlanner actionPlanner = new ActionPlanner();

        #endregion

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public AIManager()
        {
            loadingName = "AI";
        }

        /// <summary>
        /// Initializes the environment.
        /// </summary>
        public override void Initialize() 
        {
            base.Initialize();

            // UpdateInThread is passed as the worker's per-frame callback and Synchronize as its
            // synchronization callback, so any change to either method affects what runs on the
            // Bot worker thread.
            ComponentBase<ThreadManager>.Instance.CreateNewThread("AI", 
                (int)WorkerThreadIndex.Bot, 
                UpdateInThread, 
                Synchronize,
                0);
        }

        /// <summary>
        /// Updates the AI.
        /// </summary>
        /// <param name="elapsedTime">Time since the last frame.</param>
        private void UpdateInThread(TimeSpan elapsedTime)
        {
            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                // Players without a BotComponent, such as human players, return null here and are
                // skipped.
                BotComponent bot = player.GetComponent<BotComponent>();

                if (bot != null)
                {
                    bot.UpdateInThread(elapsedTime);
                }
            }
        }

        /// <summary>
        /// Synchronize AI with current gamestate.
        /// </summary>
        public void Synchronize()
        {
            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                BotComponent bot = player.GetComponent<BotComponent>();

                if (bot != null)
                {
                    bot.Synchronize();
                }
            }
        }

        /// <summary>
        /// Occurs when the game is starting.
        /// </summary>
        public void AssignBotRoles()
        {
            // Each team keeps its own counts, so the balance on one team never affects the roles
            // on the other.
            int redAttackers = 0;
            int redDefenders = 0;
            int blueAttackers = 0;
            int blueDefenders = 0;

            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                BotComponent bot = player.GetComponent<BotComponent>();

                if (bot != null)
                {
                    if (player.Team == Team.Blue)
                    {
                        // A tie goes to Attacker, so roles alternate starting with Attacker in the
                        // order PlayerEntities lists the bots. For example, three blue bots get
                        // Attacker, Defender, Attacker, giving two attackers and one defender.
                        if (blueDefenders >= blueAttackers)
                        {
                            bot.CtfRole = CtfRole.Attacker;
                            blueAttackers++;
                        }
                        else
                        {
                            bot.CtfRole = CtfRole.Defender;
                            blueDefenders++;
                        }
                    }
                    else if (player.Team == Team.Red)
                    {
                        if (redDefenders >= redAttackers)
                        {
                            bot.CtfRole = CtfRole.Attacker;
                            redAttackers++;
                        }
                        else
                        {
                            bot.CtfRole = CtfRole.Defender;
                            redDefenders++;
                        }
                    }
                }
            }
        }

        public override void OnUnloadLevel()
        {
            // The ActionPlanner property returns this new instance from now on, while code that
            // kept the old reference still holds the previous planner.
            actionPlanner = new ActionPlanner();
        }

        public void DrawDebug(Camera camera)
        {
        }
    }
}
