/*
 * Describes a planner step as two maps over a bot's WorldState, with the same int keys and
 * StateValue values: preconditions that must hold before it runs and effects it is meant to bring
 * about. It also has a cost that subclasses may make depend on the state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public abstract class Action
    {
        public abstract void ActivateAction(BotComponent botComponent);

        protected Dictionary<int, StateValue> preconditions = new Dictionary<int, StateValue>();
        public Dictionary<int, StateValue> Preconditions { get { return preconditions; } }
        protected Dictionary<int, StateValue> effects = new Dictionary<int, StateValue>();
        public Dictionary<int, StateValue> Effects { get { return effects; } }
        protected float cost = 1.0f;
        public virtual float GetCost(WorldState worldState) { return cost; }

        /// <summary>
        /// True only when every effect key already holds its target value; an action with no
        /// effects counts as complete at once.
        /// </summary>
        public bool ActionComplete(BotComponent botComponent)
        {
            foreach (var pair in effects)
            {
                if (botComponent.WorldState[pair.Key] != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors ActionComplete over the preconditions, so an action without preconditions can
        /// always start.
        /// </summary>
        public bool PreconditionsSatisfied(BotComponent botComponent)
        {
            foreach (var pair in preconditions)
            {
                if (botComponent.WorldState[pair.Key] != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
