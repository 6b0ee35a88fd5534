/*
 * Builds a navigation graph with one waypoint per grid square and runs an A* search over it in
 * slices. Walk and jump links come from edge heights, jump pad links from a traced flight, and
 * portal links from the colours the team may use. A search is set up with SetStartWaypoint and
 * AddGoalWaypoint, begun by StartSearch and resumed by ContinueSearch while it returns
 * NotFinished. Each call expands at most 20 waypoints and keeps its progress in the open and
 * closed sets and in fields on the waypoints. Every method that reads the grid needs
 * BuildWaypoints first. Per-waypoint additional costs are added to every link that leaves a
 * waypoint, and the total is held to a budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// A*-based script that takes an array of Waypoints queued for processing
    /// across several ticks.
    /// </summary>
    public class PathFinder
    {
        /// <summary>
        /// Caps how many waypoints one ContinueSearch call expands. When the cap is reached the
        /// call returns NotFinished with a partial path, so a long search spreads over several
        /// calls.
        /// </summary>
        private const int MaxWaypointsToConsiderInOneGo = 20;

        /// <summary>
        /// One list of waypoints per grid cell, indexed [XIndex, YIndex]. BuildWaypoints puts
        /// exactly one waypoint in each list, and link building reads element 0. The array stays
        /// null until BuildWaypoints runs.
        /// </summary>
        private List<Waypoint>[,] waypoints;
        /// <summary>
        /// Holds waypoints that have been found but not yet expanded. Together with closedSet, it
        /// records which waypoints StartSearch must reset, because each waypoint also carries its
        /// own SearchState.
        /// </summary>
        private List<Waypoint> openSet = new List<Waypoint>();
        private List<Waypoint> closedSet = new List<Waypoint>();
        /// <summary>
        /// Holds the waypoints nearest the requested goal positions. Each has IsGoal set while it
        /// is listed, and a search ends when it picks any of them.
        /// </summary>
        private List<Waypoint> goalWaypoints = new List<Waypoint>();
        /// <summary>
        /// Holds links from the reached waypoint back to the start, in reverse travel order.
        /// </summary>
        private List<Link> path = new List<Link>();
        private Waypoint startWaypoint;
        /// <summary>
        /// True from StartSearch until a call finds a path or empties the open set.
        /// </summary>
        private bool stillSearching;
        private int totalWayPointsConsidered;

        /// <summary>
        /// Fixed cost of a jump pad link, used instead of its distance.
        /// </summary>
        private float jumpPadCost = 15.0f;
        /// <summary>
        /// Added to the horizontal distance of a link flagged Jump.
        /// </summary>
        private float jumpAdditionalCost = 5.0f;
        /// <summary>
        /// Added to the horizontal distance of a link flagged KatanaJump.
        /// </summary>
        private float katanaJumpAdditionalCost = 15.0f;

        /// <summary>
        /// Budget for the sum of all waypoint additional costs. BuildWaypoints sets it to five per
        /// grid cell, and NormaliseAdditionalCosts enforces it.
        /// </summary>
        private float maxAdditionalCost;

        /// <summary>
        /// Returns the live list, which every search clears and refills, so a caller that keeps the
        /// reference sees it change.
        /// </summary>
        public List<Link> Path { get { return path; } }
        public bool StillSearching { get { return stillSearching; } }
        public float JumpPadCost { get { return jumpPadCost; } set { jumpPadCost = value; } }
        public float JumpAdditionalCost { get { return jumpAdditionalCost; } set { jumpAdditionalCost = value; } }
        public float KatanaJumpAdditionalCost { get { return katanaJumpAdditionalCost; } set { katanaJumpAdditionalCost = value; } }
        
        /// <summary>
        /// Rebuilds the whole graph for the given team in a fixed order. Waypoints come first so
        /// that links can reach any cell, then links, then portal links. Column fixups run last so
        /// their extra cost lands on every link already made, jump pad and portal links included.
        /// </summary>
        public void BuildWaypoints(Team team)
        {
            GridSquare[,] squares = Grid.Instance.Squares;
            waypoints = new List<Waypoint>[Grid.Instance.Width, Grid.Instance.Height];

            // Add a waypoint to every square
            foreach (GridSquare square in squares)
            {
                // Each waypoint sits at the top centre of its square.
                Vector3 pos = square.GetTopCenterPosition();
                Waypoint waypoint = new Waypoint(pos);
                waypoints[square.XIndex, square.YIndex] = new List<Waypoint> { waypoint };
            }

            // For example, a 20 by 20 grid gives 20 * 20 * 5 = 2000.
            maxAdditionalCost = Grid.Instance.Width * Grid.Instance.Height * 5;

            // Now all the waypoints have been added, link them together
            for (int x = 0; x < Grid.Instance.Width; ++x)
            {
                for (int y = 0; y < Grid.Instance.Height; ++y)
                {
                    GridSquare square = squares[x, y];

                    // Add special jump pad links
                    bool addNormalLinks = true;
                    // Only the top section decides whether a square is a jump pad; a square with
                    // no sections goes straight to normal links.
                    if (square.BlockSections.Count > 0)
                    {
                        BlockSection section = square.TopBlockSection;
                        string typeName = section.BlockTypeName;
                        if (typeName == "Long Jump Pad" || typeName == "Medium Jump Pad" || typeName == "High Jump Pad")
                        {
                            // A jump pad square gets no walking links, so a path can leave it only
                            // by the pad's own link or by a portal link.
                            addNormalLinks = false;
                            AddJumpPadWaypointLink(square, typeName, section.Rotation);
                        }
                    }

                    if (addNormalLinks)
                    {
                        // Directions 0 to 7 cover all eight neighbours; AddWaypointLink drops any
                        // that are off the grid or cannot be crossed.
                        for (int direction = 0; direction < 8; ++direction)
                        {
                            AddWaypointLink(square, (NeighborDirection)direction);
                        }
                    }
                }
            }

            foreach (Portal portal in BlockManager.Instance.Portals)
            {
                if (portal.ExitPortal != null)
                {
                    // Outside capture the flag, every portal with an exit gets a link. In capture
                    // the flag, a blue portal is linked only for Blue and a red one only for Red,
                    // while portals of any other colour are linked for every team.
                    if (GameMode.Instance.GameModeType != GameModeType.CaptureTheFlag ||
                        ((portal.Color != Portal.PortalColor.Blue || team == Team.Blue) &&
                        (portal.Color != Portal.PortalColor.Red || team == Team.Red)))
                    {
                        // This is a special communication that allows the computer player to recognise that it is
                        // near a portal and simulate pressing the actuator. It's not great, but it works I guess.
                        Waypoint sourceWaypoint = GetClosestWaypoint(portal.Position);
                        Waypoint destWaypoint = GetClosestWaypoint(portal.ExitPortal.Position);
                        // Portal links have a fixed cost of 10, whatever the distance between the
                        // two portals.
                        Link link = new Link(sourceWaypoint, destWaypoint, 10.0f, LinkFlags.PortalLink);
                        sourceWaypoint.Links.Add(link);

                        // If a counterpart link exists then add cross references
                        Link counterLink = Util.Find<Link>(destWaypoint.Links, x => x.Destination == sourceWaypoint);
                        if (counterLink != null)
                        {
                            link.ComplementaryLink = counterLink;
                            counterLink.ComplementaryLink = link;
                        }
                    }
                }
            }

            // After waypoints have been created, perform fixups based on block types

            FixupColumnWaypoints();
        }

        /// <summary>
        /// Wrapper that looks through the blocksections of call grid squares in
        /// the map and passes any column sections to FixUpColumnWaypoints
        /// </summary>
        private void FixupColumnWaypoints()
        {
            GridSquare[,] squares = Grid.Instance.Squares;
            for (int x = 0; x < Grid.Instance.Width; ++x)
            {
                for (int y = 0; y < Grid.Instance.Height; ++y)
                {
                    GridSquare square = squares[x, y];
                    foreach (BlockSection section in square.BlockSections)
                    {
                        string typeName = section.BlockTypeName;
                        // Every section in the stack is checked, not just the top one, so a column
                        // lying under other blocks still counts.
                        if (typeName == "Big Wall Style 1 Column")
                        {
                            FixupColumnWaypoints(square, section.Rotation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds additional cost to the links of waypoints on 
        /// the non-passable side of the given column piece.
        /// Assumes square is the gridsquare that contains the waypoint
        /// </summary>
        /// <param name="square">GridSquare to check for column's neighbour</param>
        /// <param name="rotation">Rotation of the column</param>
        private void FixupColumnWaypoints(GridSquare square, int rotation)
        {
            // The rotation picks the blocked side: 0 is Bottom, 1 Right, 2 Top and 3 Left, and any
            // other value throws. This mapping differs from the one used for jump pads.
            NeighborDirection neighbour;
            switch (rotation)
            {
                case 0:
                    neighbour = NeighborDirection.Bottom; break;
                case 1:
                    neighbour = NeighborDirection.Right; break;
                case 2:
                    neighbour = NeighborDirection.Top; break;
                case 3:
                    neighbour = NeighborDirection.Left; break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid rotation");
            }
            GridSquare neighbourSquare = square.GetNeighbor(neighbour);
            // At the map edge there is no neighbour, so nothing changes.
            if (neighbourSquare != null)
            {
                List<Waypoint> waypointList = GetWaypointList(neighbourSquare);
                foreach (Waypoint waypoint in waypointList)
                {
                    foreach (Link link in waypoint.Links)
                    {
                        // Raises the cost of every link that leaves the neighbour's waypoints by
                        // 20. Paths then avoid starting moves from behind the column without being
                        // barred from it, and a square beside two columns gets 40.
                        link.Cost += 20;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the direction that is opposite the passed in direction
        /// </summary>
        /// <param name="neighbour">Direction</param>
        /// <returns>Direction opposite of the passed in direction</returns>
        private NeighborDirection GetOppositeNeighbor(NeighborDirection neighbour)
        {
            // Used to read the neighbour's edge level that faces back toward the source square.
            switch (neighbour)
            {
                case NeighborDirection.Top:
                    return NeighborDirection.Bottom;
                case NeighborDirection.TopLeft:
                    return NeighborDirection.BottomRight;
                case NeighborDirection.TopRight:
                    return NeighborDirection.BottomLeft;
                case NeighborDirection.Left:
                    return NeighborDirection.Right;
                case NeighborDirection.Right:
                    return NeighborDirection.Left;
                case NeighborDirection.Bottom:
                    return NeighborDirection.Top;
                case NeighborDirection.BottomLeft:
                    return NeighborDirection.TopRight;
                case NeighborDirection.BottomRight:
                    return NeighborDirection.TopLeft;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// This is a very specific function designed to trace out the parabolic curve a player/enemy
        /// takes when runninng up a jump pad. Given a square with a jump pad type on it, it will find
        /// the last square in the jump pad's direction that the jump pad would be able to fling a
        /// player into. This same logic can be found in jump pad collision logic.
        /// </summary>
        /// <param name="square"></param>
        /// <param name="typeName"></param>
        /// <param name="rotation"></param>
        private void AddJumpPadWaypointLink(GridSquare square, string typeName, int rotation)
        {
            // The rotation picks the throw direction: 0 is Top, 1 Left, 2 Bottom and 3 Right, and
            // any other value throws.
            NeighborDirection direction;
            switch (rotation)
            {
                case 0:
                    direction = NeighborDirection.Top; break;
                case 1:
                    direction = NeighborDirection.Left; break;
                case 2:
                    direction = NeighborDirection.Bottom; break;
                case 3:
                    direction = NeighborDirection.Right; break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid rotation");
            }

            NeighborDirection oppositeNeighborDirection = GetOppositeNeighbor(direction);
            // The launch height is the pad square's level on the edge it throws toward.
            float squareTopHeight = square.Levels[direction];

            // Holds the horizontal distance from the pad to the next square's near edge; it grows
            // by Grid.SectionSize for each square passed.
            float distance = 5.0f;
            Vector3 v = Vector3.Zero;
            // The boost depends on the pad type, and an unrecognised name throws.
            if (typeName == "Long Jump Pad")
            {
                v = JumpPad.LongJumpPadVelocityBoost;
            }
            else if (typeName == "Medium Jump Pad")
            {
                v = JumpPad.MediumJumpPadVelocityBoost;
            }
            else if (typeName == "High Jump Pad")
            {
                v = JumpPad.HighJumpPadVelocityBoost;
            }
            else
            {
                throw new ArgumentException("Unrecognised jump pad type name: {0}", typeName);
            }

            GridSquare furthestSquare = square;

            // Trace square link logic used to fling player through the air
            GridSquare current = furthestSquare;
            float nextOppositeLevel;
            float intersectTime;
            float intersectHeight;
            do
            {
                GridSquare next = current.GetNeighbor(direction);
                if (next == null)
                {
                    break;
                }

                nextOppositeLevel = next.Levels[oppositeNeighborDirection];
                // Only the boost's Z component sets the horizontal speed, negated, so the time is
                // positive when Z is negative. For example, distance 5 and v.Z of -20 give t =
                // 0.25. With v.Y at 30 and gravity at 10, the height is top + 7.5 - 0.3125, or
                // about top + 7.19.
                intersectTime = distance / -v.Z;
                intersectHeight = squareTopHeight + v.Y * intersectTime - 0.5f * PhysicsManager.Gravity * intersectTime * intersectTime;
                // The next square is entered only if its near edge is strictly below the flight.
                // An edge at or above the flight, or the map edge, ends the trace at the current
                // square.
                if (!(nextOppositeLevel < intersectHeight))
                {
                    break;
                }

                distance += Grid.SectionSize;

                current = next;
                // Recalculate as current has changed
                nextOppositeLevel = next.Levels[direction];
                intersectTime = distance / -v.Z;
                intersectHeight = squareTopHeight + v.Y * intersectTime - 0.5f * PhysicsManager.Gravity * intersectTime * intersectTime;
            }
            while (nextOppositeLevel < intersectHeight);

            // If the first neighbour already blocks the flight, current is still the pad square
            // and no link is made.
            if (current != null && current != square)
            {
                Waypoint sourceWaypoint = GetWaypointList(square)[0];
                Waypoint destWaypoint = GetWaypointList(current)[0];
                // The cost is the fixed jumpPadCost, not the flight distance.
                Link link = new Link(sourceWaypoint, destWaypoint, jumpPadCost, LinkFlags.JumpPad);
                sourceWaypoint.Links.Add(link);

                // If a counterpart link exists then add cross references
                Link counterLink = Util.Find<Link>(destWaypoint.Links, x => x.Destination == sourceWaypoint);
                if (counterLink != null)
                {
                    link.ComplementaryLink = counterLink;
                    counterLink.ComplementaryLink = link;
                }
            }
        }

        /// <summary>
        /// Adds a one-way link from the square's waypoint to the neighbour's waypoint in the given
        /// direction, if CanCross allows it.
        /// </summary>
        private void AddWaypointLink(GridSquare square, NeighborDirection direction)
        {
            GridSquare neighbour = square.GetNeighbor(direction);
            if (neighbour == null)
            {
                return;
            }

            LinkFlags flags;
            if (CanCross(square, direction, out flags))
            {
                Waypoint sourceWaypoint = GetWaypointList(square)[0];
                Waypoint destWaypoint = GetWaypointList(neighbour)[0];
                Vector3 v = destWaypoint.Position - sourceWaypoint.Position;
                // Distance ignores height, using X and Z only, so a climb costs the same as flat
                // ground apart from the jump penalties. For example, waypoints 10 apart with a
                // Jump flag cost 10 + 5 = 15 with the default costs. CanCross sets at most one of
                // the two jump flags.
                float dist = (float)Math.Sqrt(v.X * v.X + v.Z * v.Z);
                if ((flags & LinkFlags.Jump) != 0)
                {
                    dist += jumpAdditionalCost;
                }
                if ((flags & LinkFlags.KatanaJump) != 0)
                {
                    dist += katanaJumpAdditionalCost;
                }

                Link link = new Link(sourceWaypoint, destWaypoint, dist, flags);
                // Links are one-way; the reverse link is made when the neighbour's own square is
                // processed, if it can cross back.
                sourceWaypoint.Links.Add(link);
                
                // If a counterpart link exists then add cross references
                Link counterLink = Util.Find<Link>(destWaypoint.Links, x => x.Destination == sourceWaypoint);
                // Whichever link of a pair is made second ties both together. A step that cannot
                // be made in reverse, such as a drop too high to climb back, has no complement.
                if (counterLink != null)
                {
                    link.ComplementaryLink = counterLink;
                    counterLink.ComplementaryLink = link;
                }
            }
        }

        /// <summary>
        /// Indexes by the square's own grid indices.
        /// </summary>
        private List<Waypoint> GetWaypointList(GridSquare square)
        {
            return waypoints[square.XIndex, square.YIndex];
        }

        /// <summary>
        /// Returns the two straight directions that make up the given diagonal direction
        /// </summary>
        /// <param name="direction">The diagonal direction to query</param>
        /// <returns>The pair of straight directions</returns>
        private Pair<NeighborDirection, NeighborDirection> GetAdjacentNeighbours(NeighborDirection direction)
        {
            // Only the four diagonals are accepted; a straight direction throws.
            if (direction == NeighborDirection.TopLeft)
            {
                return new Pair<NeighborDirection, NeighborDirection>(NeighborDirection.Top, NeighborDirection.Left);
            }
            else if (direction == NeighborDirection.TopRight)
            {
                return new Pair<NeighborDirection, NeighborDirection>(NeighborDirection.Top, NeighborDirection.Right);
            }
            else if (direction == NeighborDirection.BottomLeft)
            {
                return new Pair<NeighborDirection, NeighborDirection>(NeighborDirection.Bottom, NeighborDirection.Left);
            }
            else if (direction == NeighborDirection.BottomRight)
            {
                return new Pair<NeighborDirection, NeighborDirection>(NeighborDirection.Bottom, NeighborDirection.Right);
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Returns a bool indicating if it is possible ofr the avatar to cross between the given squares
        /// </summary>
        private bool CanCross(GridSquare square, NeighborDirection direction, out LinkFlags flags)
        {
            // Flags mark how the step is made: none for a walk, Jump for a step up of up to 6, and
            // KatanaJump for one of up to 11.
            flags = 0;
            // There is no crossing off the grid.
            GridSquare neighbour = square.GetNeighbor(direction);
            if (neighbour == null)
            {
                return false;
            }

            // Never cross a square that has an invisible wall
            if (neighbour.BlockSections.Count > 0)
            {
                // Only the top section is checked for an invisible wall.
                if (neighbour.TopBlockSection.BlockTypeName == "Invisible Wall")
                {
                    return false;
                }
            }

            // Levels are per-edge heights. The step compares the source's edge facing the
            // neighbour with the neighbour's edge facing back.
            float sqaureNeighbourLevel = square.Levels[direction];
            float neighbourSquareOppositeLevel = neighbour.Levels[GetOppositeNeighbor(direction)];

            // Check height of adjacent squares to see if we can make the climb
            if ((int)direction < 4) // We're considering only adjacent neighbors
            {
                // Direction values 0 to 3 are treated as the straight ones. For example, a source
                // edge of 2 and a neighbour edge of 7 give 7 > 3 but 7 <= 8, so the link is a
                // Jump. Any drop is a walk, because a lower edge is always within +1.
                if (neighbourSquareOppositeLevel <= sqaureNeighbourLevel + 1.0f)
                {
                    return true;
                }
                if (neighbourSquareOppositeLevel <= sqaureNeighbourLevel + 6.0f)
                {
                    flags |= LinkFlags.Jump;
                    return true;
                }
                if (neighbourSquareOppositeLevel <= sqaureNeighbourLevel + 11.0f)
                {
                    flags |= LinkFlags.KatanaJump;
                    return true;
                }
                return false;
            }

            // Check adjacent squares that are adjacent to those squares
            Pair<NeighborDirection, NeighborDirection> neighbourPair = GetAdjacentNeighbours(direction);
            // A diagonal needs both L-shaped routes through the two straight neighbours to be
            // plain walks with flags 0. A jump or a block on any of the four steps rules it out,
            // so diagonal links never carry flags. For TopLeft, the checks run square to Top,
            // Top's square to Left, square to Left, and Left's square to Top. Each first check
            // confirms that the neighbour exists before GetNeighbor's result is used.
            if (!CanCross(square, neighbourPair.First, out flags) || flags != 0)
            {
                return false;
            }
            if (!CanCross(square.GetNeighbor(neighbourPair.First), neighbourPair.Second, out flags) || flags != 0)
            {
                return false;
            }
            if (!CanCross(square, neighbourPair.Second, out flags) || flags != 0)
            {
                return false;
            }
            if (!CanCross(square.GetNeighbor(neighbourPair.Second), neighbourPair.First, out flags) || flags != 0)
            {
                return false;
            }

            // Flags are 0 here, left by the last successful check.
            return true;
        }

        public void SetStartWaypoint(Vector3 position)
        {
            // The start snaps to the nearest waypoint; StartSearch needs this call first.
            startWaypoint = GetClosestWaypoint(position);
        }
        
        public void ClearGoalWaypoints()
        {
            // Clears IsGoal on the old goals so they cannot end later searches.
            foreach (Waypoint waypoint in goalWaypoints)
            {
                waypoint.IsGoal = false;
            }

            goalWaypoints.Clear();
        }

        public void AddGoalWaypoint(Vector3 position)
        {
            // Positions in the same cell map to the same waypoint, which is then listed once per
            // call.
            Waypoint waypoint = GetClosestWaypoint(position);
            goalWaypoints.Add(waypoint);
            waypoint.IsGoal = true;
        }

        /// <summary>
        /// Starts a new search from the start waypoint toward the nearest of the goals and runs its
        /// first slice straight away.
        /// </summary>
        public FindPathResult StartSearch()
        {
            path.Clear();

            if (goalWaypoints.Count == 0)
            {
                // With no goals it returns without touching the search sets or stillSearching.
                return FindPathResult.NoPath;
            }

            startWaypoint.GScore = 0;
            // The heuristic is measured against all goals at once, and FScore is G + H.
            startWaypoint.HScore = startWaypoint.HeuristicEstimateTo(goalWaypoints);
            startWaypoint.FScore = startWaypoint.HScore;
            startWaypoint.LastLink = null;

            // Only waypoints touched by the previous search can have a state other than None, and
            // each of them sits in one of the two sets, so resetting those is enough. Scores of
            // other waypoints are overwritten when they are opened.
            foreach (Waypoint waypoint in openSet)
            {
                waypoint.SearchState = SearchState.None;
            }
            foreach (Waypoint waypoint in closedSet)
            {
                waypoint.SearchState = SearchState.None;
            }
            openSet.Clear();
            closedSet.Clear();

            openSet.Add(startWaypoint);
            startWaypoint.SearchState = SearchState.Open;

            stillSearching = true;
            totalWayPointsConsidered = 0;
            return ContinueSearch();
        }

        /// <summary>
        /// Expands up to MaxWaypointsToConsiderInOneGo waypoints per call, carrying on from the
        /// open and closed sets left by the previous call. After NoPath the open set is empty, so
        /// further calls return NoPath again.
        /// </summary>
        public FindPathResult ContinueSearch()
        {
            int waypointsConsideredThisPass = 0;

            while (openSet.Count > 0)
            {
                Waypoint waypoint = null;
                // Finds the lowest FScore by a linear scan; on a tie, the earliest entry in
                // openSet wins.
                foreach (var w in openSet)
                {
                    if (waypoint == null || w.FScore < waypoint.FScore)
                    {
                        waypoint = w;
                    }
                }

                // A goal is tested when it is chosen for expansion, not when first reached. A
                // cheaper route found later can therefore still replace its LastLink before it is
                // picked.
                if (waypoint.IsGoal)
                {
                    BacktracePath(waypoint);
                    stillSearching = false;
                    return FindPathResult.FoundPath;
                }

                openSet.Remove(waypoint);
                closedSet.Add(waypoint);
                waypoint.SearchState = SearchState.Closed;

                // A waypoint's additional cost is paid on every link that leaves it.
                float additionalCost = waypoint.AdditionalCost;

                foreach (Link link in waypoint.Links)
                {
                    Waypoint adjacentWaypoint = link.Destination;
                    // Closed waypoints are never reopened, even if a cheaper route to them
                    // appears.
                    if (adjacentWaypoint.SearchState == SearchState.Closed)
                    {
                        continue;
                    }

                    // For example, a GScore of 12, a link cost of 10 and an additional cost of 3
                    // give 25.
                    float tentativeGScore = waypoint.GScore + link.Cost + additionalCost;

                    if (adjacentWaypoint.SearchState == SearchState.Open)
                    {
                        // An open waypoint keeps its current route when that route is as cheap or
                        // cheaper.
                        if (adjacentWaypoint.GScore <= tentativeGScore)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        openSet.Add(adjacentWaypoint);
                        adjacentWaypoint.SearchState = SearchState.Open;
                        // HScore is computed once, when the waypoint is first opened.
                        adjacentWaypoint.HScore = adjacentWaypoint.HeuristicEstimateTo(goalWaypoints);
                    }

                    // Records the best incoming link so far; BacktracePath follows these.
                    adjacentWaypoint.LastLink = link;
                    adjacentWaypoint.GScore = tentativeGScore;
                    adjacentWaypoint.FScore = adjacentWaypoint.GScore + adjacentWaypoint.HScore;
                }

                waypointsConsideredThisPass++;
                totalWayPointsConsidered++;

                if (waypointsConsideredThisPass >= MaxWaypointsToConsiderInOneGo)
                {
                    // The partial path ends at the last expanded waypoint, and stillSearching
                    // stays true.
                    BacktracePath(waypoint);
                    return FindPathResult.NotFinished;
                }
            }

            // Ran out of waypoints to consider without reaching the goal, so end the search.
            stillSearching = false;
            return FindPathResult.NoPath;
        }

        private void BacktracePath(Waypoint waypoint)
        {
            path.Clear();
            // Follows LastLink back to the start, whose LastLink StartSearch set to null. Path[0]
            // is therefore the link into the end waypoint and the last entry leaves the start.
            // Backtracing from the start itself leaves the path empty.
            while (waypoint.LastLink != null)
            {
                path.Add(waypoint.LastLink);
                waypoint = waypoint.LastLink.Origin;
            }
        }

        public void Reset()
        {
            // The open and closed sets are not cleared here; the next StartSearch resets them.
            startWaypoint = null;
            ClearGoalWaypoints();
            path.Clear();
            stillSearching = false;
        }

        public Waypoint GetClosestWaypoint(Vector3 position)
        {
            // The cell comes from truncating toward zero and then clamping, so off-map positions
            // use edge cells. For example, with a section size of 10, X = 57 gives cell 5, X = -3
            // gives 0, and X past the map gives the last cell.
            int x = (int)(position.X / Grid.SectionSize);
            int z = (int)(position.Z / Grid.SectionSize);
            x = Util.Clamp(x, 0, waypoints.GetLength(0) - 1);
            z = Util.Clamp(z, 0, waypoints.GetLength(1) - 1);

            Waypoint closestWaypoint = null;
            float minDistance = 0.0f;
            // Only the single cell is searched, and Y counts in the distance but not in picking
            // the cell. With one waypoint per cell this returns that waypoint; an empty list gives
            // null.
            foreach (Waypoint waypoint in waypoints[x, z])
            {
                Vector3 delta = position - waypoint.Position;
                float distance = delta.LengthSquared();
                if (closestWaypoint == null || distance < minDistance)
                {
                    closestWaypoint = waypoint;
                    minDistance = distance;
                }
            }
            return closestWaypoint;
        }

        public void CreateRandomAdditionalCosts()
        {
            Vector3 position = Vector3.Zero;
            int width = Grid.Instance.Width;
            int height = Grid.Instance.Height;

            // Each of the 30 areas adds 10 at its centre, and the total is normalised after every
            // area.
            int numAreas = 30;
            for (int n = 0; n < numAreas; ++n)
            {
                position.X = Util.NextFloat(Util.Random, 0, width * Grid.SectionSize);
                position.Z = Util.NextFloat(Util.Random, 0, height * Grid.SectionSize);
                AddAdditionalAreaCost(position, 10.0f);
            }
        }

        public void AddAdditionalAreaCost(Vector3 position, float additionalCost)
        {
            // Spreads the added cost over a 7 by 7 block of cells centred on the closest square.
            // Cells off the grid are skipped.
            GridSquare square = Grid.Instance.GetClosestSquare(position);

            // Spread the cost over the waypoints around the area
            for (int x = -3; x <= 3; x++)
            {
                int neighborX = square.XIndex + x;
                if (neighborX < 0 || neighborX >= waypoints.GetLength(0))
                {
                    continue;
                }
                for (int y = -3; y <= 3; y++)
                {
                    int neighborY = square.YIndex + y;
                    if (neighborY < 0 || neighborY >= waypoints.GetLength(1))
                    {
                        continue;
                    }

                    foreach (Waypoint waypoint in waypoints[neighborX, neighborY])
                    {
                        // The weight falls linearly with the offset on each axis, and the two
                        // factors multiply. The centre gets 1, an offset of (3,0) gets 0.25 and
                        // (3,3) gets 0.0625, so a cost of 10 adds 10, 2.5 and 0.625.
                        float scale = 1.0f - Math.Abs(x / 4.0f);
                        scale *= 1.0f - Math.Abs(y / 4.0f);

                        waypoint.AdditionalCost += scale * additionalCost;
                    }
                }
            }

            // Each call trims the total back toward the budget.
            NormaliseAdditionalCosts();
        }

        /// <summary>
        /// Sets every waypoint's additional cost to zero.
        /// </summary>
        private void ClearAdditionalCosts()
        {
            int maxX = waypoints.GetUpperBound(0);
            int maxY = waypoints.GetUpperBound(1);
            for (int x = waypoints.GetLowerBound(0); x <= maxX; ++x)
            {
                for (int y = waypoints.GetLowerBound(1); y <= maxY; ++y)
                {
                    List<Waypoint> squareWaypoints = this.waypoints[x, y];
                    foreach (Waypoint waypoint in squareWaypoints)
                    {
                        waypoint.AdditionalCost = 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Works out how much total additional cost has been added to waypoints
        /// and removes it from each waypoints additional cost, in a uniform way
        /// every waypoints additional cost will be positive.
        /// </summary>
        public void NormaliseAdditionalCosts()
        {
            float total = 0.0f;
            int count = 0;

            int maxX = waypoints.GetUpperBound(0);
            int maxY = waypoints.GetUpperBound(1);
            for (int x = waypoints.GetLowerBound(0); x <= maxX; ++x)
            {
                for (int y = waypoints.GetLowerBound(1); y <= maxY; ++y)
                {
                    List<Waypoint> squareWaypoints = this.waypoints[x, y];
                    foreach (Waypoint waypoint in squareWaypoints)
                    {
                        total += waypoint.AdditionalCost;
                        count++;
                    }
                }
            }

            // For example, 400 waypoints, a budget of 2000 and a total of 2400 give 1, so each
            // cost drops by 1. Because results are clamped at 0, the total can stay above the
            // budget after one call. A total at or under the budget changes nothing.
            float averageIncrease = (total - maxAdditionalCost) / count;
            if (averageIncrease > 0)
            {
                for (int x = waypoints.GetLowerBound(0); x <= maxX; ++x)
                {
                    for (int y = waypoints.GetLowerBound(1); y <= maxY; ++y)
                    {
                        List<Waypoint> squareWaypoints = this.waypoints[x, y];
                        foreach (Waypoint waypoint in squareWaypoints)
                        {
                            waypoint.AdditionalCost -= averageIncrease;

                            if (waypoint.AdditionalCost < 0)
                            {
                                waypoint.AdditionalCost = 0;
                            }
                        }
                    }
                }
            }
        }

        [Conditional("DEBUG")]
        public void DrawDebug(Camera camera)
        {
            DebugDraw.Instance.Begin3D(PrimitiveType.LineList, camera);

            int maxX = waypoints.GetUpperBound(0);
            int maxY = waypoints.GetUpperBound(1);
            for (int x = waypoints.GetLowerBound(0); x <= maxX; ++x)
            {
                for (int y = waypoints.GetLowerBound(1); y <= maxY; ++y)
                {
                    List<Waypoint> squareWaypoints = this.waypoints[x, y];
                    foreach (Waypoint waypoint in squareWaypoints)
                    {
                        foreach (Link link in waypoint.Links)
                        {
                            Waypoint destination = link.Destination;
                            Vector3 start = waypoint.Position;
                            Vector3 end = destination.Position;
                            start.Y += 5;
                            end.Y += 5;
                            Vector3 firstHalf = end - start;
                            if ((link.Flags & LinkFlags.JumpPad) != 0)
                            {
                                DebugDraw.Instance.AddVertex(start, Color.White);
                                DebugDraw.Instance.AddVertex(end, Color.Red);
                            }
                            else if ((link.Flags & LinkFlags.KatanaJump) != 0)
                            {
                                DebugDraw.Instance.AddVertex(start, Color.White);
                                DebugDraw.Instance.AddVertex(start + 0.5f * firstHalf, Color.Green);
                            }
                            else
                            {
                                DebugDraw.Instance.AddVertex(start, Color.White);
                                DebugDraw.Instance.AddVertex(start + 0.5f * firstHalf, Color.Blue);
                            }
                        }
                    }
                }
            }

            DebugDraw.Instance.End();
        }
    }
}
