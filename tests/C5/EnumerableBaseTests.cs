/*
 * Checks that countItems walks a plain LINQ sequence but takes Count from an ICollectionValue:
 * Sized reports 7 and throws if enumerated, so getting 7 proves its enumerator never ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C5;
using Xunit;

namespace torneTec.SetupGen.Tests.C5
{
    public class EnumerableBaseTests
    {
        private class Sized : EnumerableBase<int>, ICollectionValue<int>
        {
            public int Count => 7;
            public override IEnumerator<int> GetEnumerator() { throw new InvalidOperationException("enumerated"); }
            public static int CountItems(IEnumerable<int> items) => countItems(items);
        }

        [Fact]
        public void CountItems_EnumeratesPlainSequence_TakesCountOfCollectionValue()
        {
            Assert.Equal(3, Sized.CountItems(new[] { 1, 2, 3 }.Select(i => i)));
            Assert.Equal(7, Sized.CountItems(new Sized()));
        }
    }
}
