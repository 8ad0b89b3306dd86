/*
 * Checks the TelveLio.Common extension methods on ordinary values, on range bounds, and on empty
 * or null input, where each method gives a default value instead of a result.
 */
using System.Collections.Generic;
using TelveLio.Common;
using Xunit;

namespace TelveLio.Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void RoundMillions_RoundsToTheNearestMillion_MidpointsToEven()
        {
            // Midpoints round to the even million: 2,500,000 becomes 2,000,000 and 3,500,000
            // becomes 4,000,000.
            Assert.Equal(1000000m, 1234567m.RoundMillions());
            Assert.Equal(2000000m, 2500000m.RoundMillions());
            Assert.Equal(4000000m, 3500000m.RoundMillions());
        }

        [Fact]
        public void MinOrDefault_MaxOrDefault_GiveTheDefaultForAnEmptySequence()
        {
            Assert.Equal(1, new[] { 3, 1, 2 }.MinOrDefault());
            Assert.Equal(3, new[] { 3, 1, 2 }.MaxOrDefault());
            // An empty sequence gives default(T), which is 0 for int and null for string.
            Assert.Equal(0, new int[0].MinOrDefault());
            Assert.Null(new string[0].MaxOrDefault());
        }

        [Fact]
        public void GetValueOrDefault_GivesTheDefaultForAMissingKey()
        {
            var dic = new Dictionary<string, int> { { "a", 7 } };
            Assert.Equal(7, dic.GetValueOrDefault("a"));
            Assert.Equal(0, dic.GetValueOrDefault("b"));
        }

        [Fact]
        public void Between_IncludesBothBounds_AndANullValuePasses()
        {
            Assert.True(5.Between(1, 5));
            Assert.True(1.Between(1, 5));
            Assert.False(6.Between(1, 5));
            // The bounds are not swapped, so 3 fails because it is not at least 5.
            Assert.False(3.Between(5, 1));
            // A null nullable value passes any range, while a non-null one is checked like a plain
            // value.
            Assert.True(((int?)null).Between(1, 5));
            Assert.True(((int?)5).Between(1, 5));
            Assert.False(((int?)0).Between(1, 5));
        }

        [Fact]
        public void TrimNull_NullToString_TurnNullIntoAnEmptyString()
        {
            // TrimNull trims both ends of the text and turns null into an empty string.
            Assert.Equal("", ((string)null).TrimNull());
            Assert.Equal("a b", "  a b ".TrimNull());
            Assert.Equal("", ((object)null).NullToString());
            Assert.Equal("5", 5.NullToString());
        }
    }
}
