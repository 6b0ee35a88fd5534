namespace Sollevia
{
    //using statements

    /// <summary>
    /// A struct to hold a pair of values.
    /// </summary>
    /// <typeparam name="T">The type of the first member.</typeparam>
    /// <typeparam name="U">The type of the second member.</typeparam>
    public struct Pair<T, U>
    {
        //properties
        public T First { get; set; }
        public U Second { get; set; }

        /// <summary>
        /// Initializes a new instance of the Pair struct.
        /// </summary>
        /// <param name="first">The first value.</param>
        /// <param name="second">The second value.</param>
        public Pair(T first, U second)
            : this()
        {
            this.First = first;
            this.Second = second;
        }
    }
}
