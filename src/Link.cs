namespace Sollevia
{
    using System;

    /// <summary>
    /// A link between two waypoints.
    /// </summary>
    public class Link
    {
        /// <summary>
        /// The waypoints which this link connects.
        /// </summary>
        public Waypoint Origin, Destination;

        /// <summary>
        /// The eucliend distance between <see cref="Origin"/> and <see cref="Destination"/>.
        /// </summary>
        public float Cost;

        /// <summary>
        /// The nature of this link's connectivity - walking? Dropping?
        /// </summary>
        public LinkFlags Flags;

        /// <summary>
        /// This property is assigned nowhere in this class; it must be linked after construction.
        /// </summary>
        public Link ComplementaryLink;

        /// <summary>
        /// Creates a new link.
        /// </summary>
        /// <param name="origin">the origin waypoint.</param>
        /// <param name="dest">the destination waypoint.</param>
        /// <param name="cost">the distance between the two waypoints.</param>
        /// <param name="flags">the characteristics of this link.</param>
        public Link(Waypoint origin, Waypoint dest, float cost, LinkFlags flags)
        {
            this.Origin = origin;
            this.Destination = dest;
            // The cost is stored exactly as passed in; nothing here checks it against the distance
            // between the two waypoints.
            this.Cost = cost;
            this.Flags = flags;
        }

        /// <summary>
        /// Gets a string description of this object.
        /// </summary>
        /// <returns>a string description of this object.</returns>
        public override string ToString()
        {
            // Both Origin and Destination must be set, or formatting the text throws.
            return string.Format("Link: {0} to {1}", Origin.Position, Destination.Position);
        }
    }
}
