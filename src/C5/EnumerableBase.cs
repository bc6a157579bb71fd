using System;
using System.Collections.Generic;
using System.Collections;

namespace C5
{
    /// <summary>
    /// A base class for IEnumerable&lt;T&gt; implementations. Provides a straightforward
    /// implementation of all methods.
    /// </summary>
    /// <typeparam name="T">The type of items of the collection.</typeparam>
    [Serializable]
    public abstract class EnumerableBase<T> : IEnumerable<T>
    {
        #region IEnumerable<T> Members

        /// <summary>
        /// Count the (not yet enumerated) items in a IEnumerable
        /// </summary>
        /// <param name="items">The IEnumerable in question</param>
        /// <returns>The number of items in the IEnumerable</returns>
        [Tested]
        protected static int countItems(IEnumerable<T> items)
        {
            // When items is an ICollectionValue, its Count is used without enumerating. That count
            // may differ from "not yet enumerated" if items is a partially consumed view.
            ICollectionValue<T> wrapper = items as ICollectionValue<T>;
            if (wrapper != null)
                return wrapper.Count;
            else
            {
                int count = 0;
                // Otherwise the sequence is consumed once, which costs O(n) and cannot be repeated
                // for single-pass sources.
                using (IEnumerator<T> e = items.GetEnumerator())
                    while (e.MoveNext())
                        count++;
                return count;
            }
        }
        /// <summary>
        /// Create an enumerator for this enumerable
        /// </summary>
        public abstract IEnumerator<T> GetEnumerator();


        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator delegates to the typed one, so subclasses only implement
            // the generic GetEnumerator.
            return GetEnumerator();
        }

        #endregion
    }
}
