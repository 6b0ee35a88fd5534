using System;
using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// A single-use instance that contains the settings and current planning data for creating an action plan.
    /// </summary>
    public class ActionPlanner
    {
        /// <summary>
        /// Constructer for ActionPlanner.
        /// </summary>
        public ActionPlanner()
        {
            // Add actions that are not weapon-specific
            actions = new List<Action>
            {
                new SeeTargetAction(), 
                new PickupClosestItemAction(), 
                new PickupHealthOrArmorAction(), 
                new FindTargetAction(),
                new CaptureEnemyFlagAction(),
                new GetEnemyFlagAction(),
                new KillEnemyFlagCarrierAction(),
                new ReturnFriendlyFlagAction(),
                new ProtectFriendlyFlagCarrierAction()
            };

            // Nodes move between these sets and the pool but are never freed, so one planner
            // reuses the same node objects across every plan it builds.
            openSet = new List<WorldStateNode>();
            closedSet = new List<WorldStateNode>();
            nodesStack = new Stack<WorldStateNode>();

            // Loop through all weapons
            for (int i = 0; i < (int)WeaponType.Count; ++i)
            {
                // Attack
                if (i != (int)WeaponType.ShockRifle && i != (int)WeaponType.CocoFlash) // Shock rifle doesn't have a "primary attack" - it requires a combo; the coco flash only blinds
                    actions.Add(new AttackAction((WeaponType)i));

                // SelectWeapon action
                actions.Add(new SelectWeaponAction((WeaponType)i));

                // PickupWeapon action
                if (i != (int)WeaponType.Katana)
                    actions.Add(new PickupWeaponAction((WeaponType)i));
            }

            // Loop through all target ranges
            for (int i = 0; i < (int)TargetRange.Count; ++i)
                actions.Add(new GetWithinRangeAction((TargetRange)i));
        }

        /// <summary>
        /// Creates an action plan from the current node to an end goal. Returns false if no plan could be created.
        /// </summary>
        /// <param name="goal">The goal to achieve.</param>
        /// <param name="currentState">The current world state.</param>
        /// <param name="actionPlan">Will contain a queue of actions.</param>
        /// <returns>True if there was no error in the creation process.</returns>
        public bool CreateActionPlan(Goal goal, WorldState currentState, Queue<Action> actionPlan)
        {
            // Move all the nodes to the stack so that we don't have to allocate new ones
            foreach (WorldStateNode node in openSet)
                nodesStack.Push(node);

            // Every node from the last search goes back to the pool, so any WorldStateNode
            // returned earlier must not be held on to by callers.
            foreach (WorldStateNode node in closedSet)
                nodesStack.Push(node);

            openSet.Clear();
            closedSet.Clear();

            // The search runs backward from the goal: a node records which goal values still
            // differ from the current state, and a node with none left is the start of the plan.
            WorldStateNode startNode = GetStartNode(currentState, goal.Goals);

            startNode.GScore = 0f;
            startNode.HScore = startNode.HeuristicEstimateTo(currentState);
            startNode.FScore = startNode.HScore;
            startNode.CameFrom = null;
            startNode.Action = null;

            openSet.Add(startNode);

            // Running out of open nodes means no chain of actions can satisfy the goals, and the
            // method returns false with actionPlan left unchanged.
            while (openSet.Count > 0)
            {
                // Get the node with the lowest F score
                WorldStateNode currentNode = null;

                // This is a linear scan, so each step costs O(open set size). On a tie in F score
                // the earliest node in the list wins, because only a strictly lower score replaces
                // it.
                foreach (WorldStateNode node in openSet)
                {
                    if (currentNode == null ||
                        node.FScore < currentNode.FScore)
                        currentNode = node;
                }

                // If there are no unsatisfied goals in the current state, we're done!
                if (currentNode.UnsatisfiedGoals.Count == 0)
                {
                    // The node with no unsatisfied goals is the first action to perform, so
                    // walking CameFrom back to the goal node gives actions in execution order with
                    // no need to reverse.
                    BacktracePlan(currentNode, actionPlan);

                    return true;
                }

                // Move from the open set to the closed set
                openSet.Remove(currentNode);
                closedSet.Add(currentNode);

                // Loop through actions
                foreach (Action action in actions)
                {
                    // If the action doesn't have any effects that will help meet the goal, skip over it
                    bool hasUsefulEffect = false;
                    // An action is only expanded when it sets at least one unsatisfied key to
                    // exactly the wanted value. For example, an action whose effect sets the key
                    // to the opposite value is skipped.
                    foreach (KeyValuePair<int, StateValue> unsatisified in currentNode.UnsatisfiedGoals)
                    {
                        foreach (KeyValuePair<int, StateValue> effect in action.Effects)
                        {
                            // If the key and the value matches
                            if ((effect.Key == unsatisified.Key) && (effect.Value == unsatisified.Value))
                            {
                                hasUsefulEffect = true;
                                break;
                            }
                        }

                        if (hasUsefulEffect)
                            break;
                    }

                    if (!hasUsefulEffect)
                        continue;

                    // GetNextNode may return a pooled node, and if the two lookups below find a
                    // match it is pushed back onto the stack and replaced by the existing node.
                    WorldStateNode nextNode = GetNextNode(currentState, currentNode, action);

                    // If the closed set contains this exact node, skip over it
                    if (FindExistingMatchingNode(ref nextNode, closedSet))
                        continue;

                    // Find out the GScore for this node if the action were taken
                    float gScore = currentNode.GScore + action.GetCost(currentState);

                    // If the open set also contains this exact node
                    if (FindExistingMatchingNode(ref nextNode, openSet))
                    {
                        // Use the node that has the shortest path between itself and the goal
                        if (nextNode.GScore <= gScore)
                            continue;
                    }
                    else
                    {
                        // Otherwise, add it to the open set
                        openSet.Add(nextNode);
                        // H is worked out only the first time a node enters the open set, because
                        // a node's unsatisfied goals, and so its estimate, stay the same when a
                        // cheaper path to it is found later.
                        nextNode.HScore = nextNode.HeuristicEstimateTo(currentState);
                    }

                    // This runs both for a new node and for an open node reached by a cheaper
                    // path, so the back link and action always belong to the lowest G found so
                    // far.
                    nextNode.CameFrom = currentNode;
                    nextNode.GScore = gScore;
                    nextNode.FScore = nextNode.GScore + nextNode.HScore;
                    nextNode.Action = action;
                }
            }

            return false;
        }

        private void BacktracePlan(WorldStateNode node, Queue<Action> actionPlan)
        {
            actionPlan.Clear();
            // The start node has a null Action, which ends the walk even though its CameFrom is
            // also null.
            while (node != null && node.Action != null)
            {
                actionPlan.Enqueue(node.Action);
                node = node.CameFrom;
            }
        }

        /// <summary>
        /// Nodes count as equal when their unsatisfied-goal sets are equal, whatever path led to
        /// them. On a match the new node goes back to the pool and the ref is changed to the stored
        /// one.
        /// </summary>
        private bool FindExistingMatchingNode(ref WorldStateNode newNode, List<WorldStateNode> nodeSet)
        {
            foreach (WorldStateNode node in nodeSet)
            {
                // If the node is the same as one in the set, return true
                if (DictionariesMatch(newNode.UnsatisfiedGoals, node.UnsatisfiedGoals))
                {
                    // Push the new node onto the stack and use the node from the set
                    nodesStack.Push(newNode);
                    newNode = node;
                    return true;
                }
            }

            return false;
        }

        private bool DictionariesMatch(Dictionary<int, StateValue> a, Dictionary<int, StateValue> b)
        {
            // If the dictionaries are not the same length they can't be the same
            if (a.Count != b.Count)
                return false;

            foreach (KeyValuePair<int, StateValue> kvp in a)
            {
                // If the dictionary doesnt' the same key with the same value
                StateValue value;
                if (!b.TryGetValue(kvp.Key, out value) ||
                    value != kvp.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The new node's goals are the action's preconditions that the current state does not
        /// meet, plus every goal of the old node that this action's effects do not satisfy. When a
        /// key appears in both, the goal from the old node wins because it is written second.
        /// </summary>
        private WorldStateNode GetNextNode(WorldState currentState, WorldStateNode node, Action action)
        {
            WorldStateNode nextNode = GetNodeFromStack();

            foreach (KeyValuePair<int, StateValue> kvp in action.Preconditions)
            {
                StateValue currentStateValue = currentState[kvp.Key];

                // If the current state has an unsatisfied precondition
                if (currentStateValue != kvp.Value)
                    nextNode.UnsatisfiedGoals[kvp.Key] = kvp.Value;
            }

            foreach (KeyValuePair<int, StateValue> kvp in node.UnsatisfiedGoals)
            {
                StateValue stateValue;

                // If the action doesn't have an effect that matches the unsatisfied goal in the node
                if (!action.Effects.TryGetValue(kvp.Key, out stateValue) ||
                     stateValue != kvp.Value)
                    nextNode.UnsatisfiedGoals[kvp.Key] = kvp.Value;
            }

            return nextNode;
        }

        private WorldStateNode GetStartNode(WorldState currentState, Dictionary<int, StateValue> goals)
        {
            WorldStateNode node = GetNodeFromStack();

            foreach (KeyValuePair<int, StateValue> kvp in goals)
            {
                StateValue currentStateValue = currentState[kvp.Key];

                // If the goal is not satisifed, add it to the unsatisfied goals
                if (currentStateValue != kvp.Value)
                    node.UnsatisfiedGoals[kvp.Key] = kvp.Value;
            }

            return node;
        }

        private WorldStateNode GetNodeFromStack()
        {
            WorldStateNode node;

            if (nodesStack.Count > 0)
            {
                node = nodesStack.Pop();
                // Only UnsatisfiedGoals is cleared here. The scores, CameFrom and Action keep
                // stale values until the caller sets them.
                node.UnsatisfiedGoals.Clear();
            }
            else
                node = new WorldStateNode();

            return node;
        }

        private List<Action> actions;                   // Action library containing all actions
        private List<WorldStateNode> openSet;           // Nodes that need to be explored.
        private List<WorldStateNode> closedSet;         // Nodes that need to no longer be explored.
        private Stack<WorldStateNode> nodesStack;       // Contains a stack of in-active nodes.
    }
}
