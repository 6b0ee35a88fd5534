/*
 * StateValue packs ints, bools, enum values and grid coordinates into one int, so world-state
 * tables can hold them all as one type. WorldStateNode is a search node with g, h and f scores and
 * a back link to the node and action that led to it. FindTargetGoal is a goal that only requires
 * having a target.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct StateValue
    {
        /// <summary>
        /// Every conversion stores into and reads from this single int.
        /// </summary>
        int value;

        public override bool Equals(object obj)
        {
            // A boxed StateValue is compared by value. Anything else goes to int.Equals, so a
            // boxed int with the same value also counts as equal.
            return obj is StateValue ? value == ((StateValue)obj).value : value.Equals(obj);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static implicit operator int(StateValue value)                       { return value.value; }
        public static implicit operator StateValue(int value)                       { return new StateValue { value = value }; }
        
        /// <summary>
        /// Any non-zero value reads as true, and true is stored as 1.
        /// </summary>
        public static implicit operator bool(StateValue value)                      { return value.value != 0; }
        public static implicit operator StateValue(bool value)                      { return new StateValue { value = value ? 1 : 0 }; }
        
        public static implicit operator WeaponType(StateValue value)                { return (WeaponType)value.value; }
        public static implicit operator StateValue(WeaponType value)                { return new StateValue { value = (sbyte)value }; }
        
        public static implicit operator TargetRange(StateValue value)               { return (TargetRange)(value.value); }
        public static implicit operator StateValue(TargetRange value)               { return new StateValue { value = (int)(value) }; }
        
        public static implicit operator GridCoordinates(StateValue value)               
        {
            GridCoordinates grid;
            // X is stored in the low 16 bits and Y in the high 16. For example, X 5 and Y 3 pack
            // to 196613 and unpack to 5 and 3. A Y of 32768 or more makes the int negative but
            // still unpacks to the same Y.
            grid.X = (ushort)(value.value & 0xFFFF);
            grid.Y = (ushort)((value.value >> 16));
            return grid;
        }
        public static implicit operator StateValue(GridCoordinates value)           
        {
            int x = value.X;
            int y = (value.Y << 16);

            return new StateValue { value = x + y };
        }

        public static bool operator == (StateValue a, StateValue b) { return a.value == b.value; }
        public static bool operator != (StateValue a, StateValue b) { return a.value != b.value; }

        public override string ToString()
        {
            return value.ToString();
        }
    }

    public class WorldStateNode
    {
        Dictionary<int, StateValue> unsatisfiedGoals = new Dictionary<int, StateValue>();
        public Dictionary<int, StateValue> UnsatisfiedGoals { get { return unsatisfiedGoals; } }

        float gScore;
        public float GScore { get { return gScore; } set { gScore = value; } }

        float hScore;
        public float HScore { get { return hScore; } set { hScore = value; } }

        float fScore;
        public float FScore { get { return fScore; } set { fScore = value; } }

        /// <summary>
        /// Following CameFrom from a node back to the start gives the chain of actions in reverse.
        /// </summary>
        WorldStateNode cameFrom = null;
        public WorldStateNode CameFrom { get { return cameFrom; } set { cameFrom = value; } }

        Action action;
        public Action Action { get { return action; } set { action = value; } }

        public float HeuristicEstimateTo(WorldState destination)
        {
            // The estimate is the number of goals still unsatisfied; the destination argument is
            // not read.
            return unsatisfiedGoals.Count;
        }    
    }

    /// <summary>
    /// Special goal the GOAP finds a way of completing.
    /// </summary>
    public class FindTargetGoal : Goal
    {
        public static readonly FindTargetGoal Instance = new FindTargetGoal();

        public FindTargetGoal()
        {
            // Stores true, held as 1 through the bool conversion, under HasTarget in the inherited
            // goals table.
            goals[(int)AIStateKey.HasTarget] = true;
        }
    }

}
