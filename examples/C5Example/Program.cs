// Shows EnumerableBase<T> counting a plain sequence and an ICollectionValue<T>.
using System;
using System.Collections.Generic;
using C5;

namespace C5Example
{
    /// <summary>
    /// The numbers 0 to Count - 1; counts how often it is enumerated.
    /// </summary>
    public class Range : EnumerableBase<int>, ICollectionValue<int>
    {
        public Range(int count) { Count = count; }
        public int Count { get; private set; }
        public int Enumerations { get; private set; }
        public override IEnumerator<int> GetEnumerator()
        {
            // Code in an iterator body runs on the first MoveNext, not when GetEnumerator returns,
            // so only enumerations that actually start are counted.
            Enumerations++;
            for (int i = 0; i < Count; i++)
                yield return i;
        }
        /// <summary>
        /// Passes items straight to EnumerableBase's static countItems; Main uses it for both a
        /// plain sequence and a Range.
        /// </summary>
        public static int CountItems(IEnumerable<int> items) { return countItems(items); }
    }

    public static class Program
    {
        private static IEnumerable<int> Evens(int below)
        {
            for (int i = 0; i < below; i += 2)
                yield return i;
        }

        public static void Main()
        {
            // Evens(9) yields 0, 2, 4, 6 and 8, so five items are printed.
            Console.WriteLine("plain sequence of the even numbers below 9: {0} items", Range.CountItems(Evens(9)));
            Range range = new Range(1000);
            // Arguments are evaluated left to right, so Enumerations is read after counting; as
            // the tests show, countItems takes Count from an ICollectionValue without enumerating,
            // so this prints 1000 items and 0 enumerations.
            Console.WriteLine("ICollectionValue Range(1000): {0} items, enumerated {1} times", Range.CountItems(range), range.Enumerations);
        }
    }
}
