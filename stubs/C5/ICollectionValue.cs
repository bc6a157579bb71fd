// Stand-in for C5.ICollectionValue<T> (C5 collection library): a collection that knows its size.
using System.Collections.Generic;

namespace C5
{
    /// <summary>
    /// A collection of items that knows how many items it holds.
    /// </summary>
    /// <typeparam name="T">The type of items of the collection.</typeparam>
    public interface ICollectionValue<T> : IEnumerable<T>
    {
        /// <summary>
        /// The number of items in the collection.
        /// </summary>
        int Count { get; }
    }
}
