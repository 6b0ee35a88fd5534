namespace Sollevia
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;

    /// <summary>
    /// Waypoint a node used by the PathFinder system within the game world
    /// This class represents a point within the game world used to navigate from point to point
    /// </summary>
    public class Waypoint
    {
        /// <summary>
        /// The position of this waypoint in 3d world space.
        /// </summary>
        private Vector3 position;

        /// <summary>
        /// The GScore of a node is the cost of getting from the start node to where we are now. This is
        /// different to the H score which is the cost of getting from this node to the goal.
        /// </summary>
        private float gScore;

        /// <summary>
        /// The estimated cost to goal (H score) is a heuristic estimate of how much it costs to get to
        /// the goal from this node.</summary>
        private float hScore;

        /// <summary>
        /// The F score field is used to record the total cost of this node, and is a combination
        /// of the G score and the H score.
        /// </summary>
        private float fScore;

        /// <summary>
        /// An additional value to add to the H score. This is present so we can slightly influence the pathfinding externally.
        /// </summary>
        private float additionalCost;

        /// <summary>
        /// The last edge taken to reach this waypoint - used to rebuild the path after pathfinding
        /// is complete.
        /// </summary>
        private Link lastLink;

        /// <summary>
        /// The SearchState determines whether this node is currently a part of the unvisited, open or
        /// closed sets.
        /// </summary>
        private SearchState searchState;

        /// <summary>
        /// If it is a goal node
        /// </summary>
        private bool isGoal;

        /// <summary>
        /// The links to/from adjacent nodes.
        /// </summary>
        private List<Link> links = new List<Link>();

        /// <summary>
        /// Gets the links to adjacent nodes.
        /// </summary>
        public List<Link> Links
        {
            get { return this.links; }
        }

        /// <summary>
        /// Accesses the position property.
        /// </summary>
        public Vector3 Position
        {
            get { return this.position; }
        }

        /// <summary>
        /// Accesses the GScore property.
        /// </summary>
        public float GScore
        {
            get { return this.gScore; }
            set { this.gScore = value; }
        }

        /// <summary>
        /// Accesses the HScore property.
        /// </summary>
        public float HScore
        {
            get { return this.hScore; }
            set { this.hScore = value; }
        }

        /// <summary>
        /// Accesses the FScore property.
        /// </summary>
        public float FScore
        {
            get { return this.fScore; }
            set { this.fScore = value; }
        }

        /// <summary>
        /// Accesses the LastArc property.
        /// </summary>
        public Link LastLink
        {
            get { return this.lastLink; }
            set { this.lastLink = value; }
        }

        /// <summary>
        /// Accesses the AdditionalCost property.
        /// </summary>
        public float AdditionalCost
        {
            get { return this.additionalCost; }
            set { this.additionalCost = value; }
        }

        /// <summary>
        /// Accesses the SearchState property.
        /// </summary>
        public SearchState SearchState
        {
            get { return this.searchState; }
            set { this.searchState = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this node is a goal in the A* search.
        /// </summary>
        public bool IsGoal
        {
            get { return this.isGoal; }
            set { this.isGoal = value; }
        }

        /// <summary>
        /// Constructs a new object at the specified position.
        /// </summary>
        /// <param name="position">the position of the new waypoint.</param>
        public Waypoint(Vector3 position)
        {
            this.position = position;
        }

        /// <summary>
        /// HeuristicEstimateTo is an implementation of the diagonal distance formula.
        /// It estimates the distance from this node to a specific destination.
        /// </summary>
        /// <param name="destination">the destination which we are estimating the distance to.</param>
        /// <returns>the distance.</returns>
        public float HeuristicEstimateTo(Waypoint destination)
        {
            // Y is ignored, so height differences do not count toward the estimate.
            float distX = Math.Abs(destination.Position.X - this.position.X);
            float distZ = Math.Abs(destination.Position.Z - this.position.Z);

            float minXZ = Math.Min(distX, distZ);

            // This is the straight part left after the diagonal steps, i.e. the larger of the two
            // distances minus the smaller.
            float straightDistance = distX + distZ - (2 * minXZ);

            // Diagonal steps cost the square root of 2. For example, distX 3 and distZ 1 gives
            // 1.414 + 2 = 3.414.
            float distance = (1.4142135f * minXZ) + (straightDistance);

            // The 1% increase breaks ties between equal-cost paths toward the goal, at the risk of
            // slightly overestimating the cost.
            distance *= 1.01f;

            // The additional cost is added after scaling, so callers can make this node less
            // attractive.
            return distance + this.additionalCost;
        }

        /// <summary>
        /// Estimates the distance from this node to the nearest of several destinations.
        /// </summary>
        /// <param name="destinations">the destinations which we are estimating the distance to.</param>
        /// <returns>the distance.</returns>
        public float HeuristicEstimateTo(List<Waypoint> destinations)
        {
            // An empty list returns positive infinity.
            float distance = float.PositiveInfinity;

            foreach (Waypoint destination in destinations)
            {
                distance = Math.Min(distance, this.HeuristicEstimateTo(destination));
            }

            return distance;
        }

        /// <summary>
        /// Gets a string description of this class.
        /// </summary>
        /// <returns>a string decription of this class.</returns>
        public override string ToString()
        {
            return string.Format("Waypoint: {0}", this.position);
        }
    }
}
