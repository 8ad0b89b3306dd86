/*
 * Exercises the static Utilities helpers: database value conversion, CSV export, weekday counting,
 * factorials, combination enumeration, deep cloning, data-contract serialization, free file names,
 * reading members by name and text-key classification. Each test feeds small values whose results
 * can be traced by hand, and error cases are checked by exception type and message. Tests that
 * write files delete them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using TelveLio.Common;
using Xunit;

namespace TelveLio.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Holds one property of each kind the CSV test needs: text, nullable int, decimal, bool
        /// and a list; the expected CSV has no Ignored column, so a list property is not written.
        /// </summary>
        public class Row
        {
            public string Name { get; set; }
            public int? Qty { get; set; }
            public decimal Price { get; set; }
            public bool Flag { get; set; }
            public List<int> Ignored { get; set; }
        }

        public class Reading
        {
            public double Value { get; set; }
        }

        /// <summary>
        /// Left and Right can point to one child, so the clone test can see whether shared
        /// references stay shared.
        /// </summary>
        [Serializable]
        public class Node
        {
            public string Name;
            public Node Left;
            public Node Right;
        }

        public class NotSerializable
        {
        }

        [Fact]
        public void ConvertDBValue_ConvertsNumbers_AndNullOnlyToNullable()
        {
            // A long becomes an int and a decimal becomes a double; DBNull and null map to null
            // only when the target type is nullable.
            Assert.Equal(5, Utilities.ConvertDBValue<int>(5L));
            Assert.Equal(2.5d, Utilities.ConvertDBValue<double>(2.5m));
            Assert.Equal("x", Utilities.ConvertDBValue<string>("x"));
            Assert.Null(Utilities.ConvertDBValue<int?>(DBNull.Value));
            Assert.Null(Utilities.ConvertDBValue<int?>(null));

            // For a non-nullable target, null throws a plain Exception, and a failed cast is
            // wrapped with the InvalidCastException kept as the inner exception.
            var nullError = Assert.Throws<Exception>(() => Utilities.ConvertDBValue<int>(DBNull.Value));
            Assert.Equal("Cannot convert null to System.Int32", nullError.Message);
            var castError = Assert.Throws<Exception>(() => Utilities.ConvertDBValue<string>(5));
            Assert.Equal("Cannot convert 5 to type System.String", castError.Message);
            Assert.IsType<InvalidCastException>(castError.InnerException);
        }

        [Fact]
        public void ConvertToCSV_QuotesSimpleProperties_AndTotalsNumericColumns()
        {
            var rows = new List<Row>
            {
                new Row { Name = "a\"b", Qty = 2, Price = 10, Flag = true },
                new Row { Name = "c", Qty = null, Price = 5 },
            };
            string nl = Environment.NewLine;

            // Every value is quoted and any inner quote is doubled, and a null Qty gives "". The
            // total row leaves the text and bool columns empty and sums numbers while skipping
            // null: Qty is 2 and Price is 10 + 5 = 15. Data rows end with a newline; the total row
            // does not.
            Assert.Equal(
                "\"Name\",\"Qty\",\"Price\",\"Flag\"" + nl +
                "\"a\"\"b\",\"2\",\"10\",\"True\"" + nl +
                "\"c\",\"\",\"5\",\"False\"" + nl +
                "\"\",\"2\",\"15\",\"\"",
                Utilities.ConvertToCSV(rows, true, true));
            // Without a header or a total, the single row keeps its trailing newline.
            Assert.Equal("\"c\",\"\",\"5\",\"False\"" + nl, Utilities.ConvertToCSV(rows.Skip(1).ToList(), false, false));

            // A double's text may use exponent notation or a symbol; NaN has no decimal form and
            // is left out of the total.
            var readings = new List<Reading> { new Reading { Value = 0.00001 }, new Reading { Value = double.NaN }, new Reading { Value = 2 } };
            // 0.00001 is written as 1E-05, and the total of 2.00001 leaves NaN out.
            Assert.Equal("\"1E-05\"" + nl + "\"NaN\"" + nl + "\"2\"" + nl + "\"2.00001\"", Utilities.ConvertToCSV(readings, false, true));
        }

        [Fact]
        public void GetBusinessDays_CountsWeekdaysWithBothEnds()
        {
            // 2024-01-01 is a Monday.
            Assert.Equal(6, Utilities.GetBusinessDays(new DateTime(2024, 1, 1, 17, 0, 0), new DateTime(2024, 1, 8, 9, 0, 0)));
            // A Sunday-to-Saturday week counts its five weekdays; in the first case, two Mondays a
            // week apart count as 6 whatever the time of day.
            Assert.Equal(5, Utilities.GetBusinessDays(new DateTime(2023, 12, 31), new DateTime(2024, 1, 6)));
            Assert.Equal(1, Utilities.GetBusinessDays(new DateTime(2024, 1, 3), new DateTime(2024, 1, 3)));

            var error = Assert.Throws<Exception>(() => Utilities.GetBusinessDays(new DateTime(2024, 1, 2), new DateTime(2024, 1, 1)));
            Assert.Equal("Start date cannot be greater than end date.", error.Message);
        }

        [Fact]
        public void Factorial_GivesNFactorial_AndReturnsANegativeUnchanged()
        {
            // 0! and 1! are both 1 and 5! is 120; a negative argument comes back unchanged.
            Assert.Equal(1d, Utilities.Factorial(0));
            Assert.Equal(1d, Utilities.Factorial(1));
            Assert.Equal(120d, Utilities.Factorial(5));
            Assert.Equal(-3d, Utilities.Factorial(-3));
        }

        [Fact]
        public void EvaluateCollections_VisitsEachCombinationInOrder_UntilTheTestSucceeds()
        {
            var seen = new List<string>();
            // The list overload passes each 2-item subset of four items in position order, all six
            // of them (4 choose 2).
            Utilities.EvaluateCollections(2, new List<string> { "a", "b", "c", "d" }, sub => { seen.Add(string.Concat(sub)); return false; });
            Assert.Equal(new[] { "ab", "ac", "ad", "bc", "bd", "cd" }, seen);

            seen.Clear();
            // The index overload passes index arrays and stops once the test returns true, here
            // after the third array, so 12 and later arrays are never seen.
            Utilities.EvaluateCollections(2, 4, idx => { seen.Add(string.Join("", idx)); return seen.Count == 3; });
            Assert.Equal(new[] { "01", "02", "03" }, seen);

            seen.Clear();
            Utilities.EvaluateCollections(3, 3, idx => { seen.Add(string.Join("", idx)); return false; });
            Assert.Equal(new[] { "012" }, seen);
        }

        [Fact]
        public void EvaluateCollections_RefusesRGreaterThanN()
        {
            // Each overload refuses an r larger than its item count, each with its own message.
            var listError = Assert.Throws<Exception>(() => Utilities.EvaluateCollections(3, new List<int> { 1, 2 }, sub => false));
            Assert.Equal("r cannot be greater than list count.", listError.Message);
            var indexError = Assert.Throws<Exception>(() => Utilities.EvaluateCollections(3, 2, idx => false));
            Assert.Equal("r cannot be greater than n.", indexError.Message);
        }

        [Fact]
        public void Clone_CopiesDeeply_KeepingSharedReferences()
        {
            var child = new Node { Name = "child" };
            var source = new Node { Name = "root", Left = child, Right = child };

            var copy = Utilities.Clone(source);

            Assert.NotSame(source, copy);
            Assert.Equal("root", copy.Name);
            Assert.NotSame(child, copy.Left);
            Assert.Equal("child", copy.Left.Name);
            // The copy shares one child between Left and Right, as the source does, instead of
            // copying it twice.
            Assert.Same(copy.Left, copy.Right);
            // Null clones to null, and a type without [Serializable] throws ArgumentException.
            Assert.Null(Utilities.Clone<Node>(null));
            Assert.Throws<ArgumentException>(() => Utilities.Clone(new NotSerializable()));
        }

        [Fact]
        public void Serialize_WritesADataContractFile()
        {
            // GetTempFileName creates an empty file; Serialize writes to it, and the list is read
            // back with DataContractSerializer.
            string path = Path.GetTempFileName();
            try
            {
                Utilities.Serialize(new List<string> { "a", "b" }, path);
                using (var stream = File.OpenRead(path))
                    Assert.Equal(new[] { "a", "b" }, (List<string>)new DataContractSerializer(typeof(List<string>)).ReadObject(stream));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GetUniqueFileName_NumbersTheNameUntilItIsFree()
        {
            // A fresh directory named by a GUID keeps files left by other runs from taking the
            // names under test.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string seed = Path.Combine(dir, "report.csv");
                Assert.Equal(seed, Utilities.GetUniqueFileName(seed));

                File.WriteAllText(seed, "");
                // Once a name is taken, a number goes before the extension and counts up to the
                // first free name; the expected paths use a backslash separator.
                Assert.Equal(dir + "\\report1.csv", Utilities.GetUniqueFileName(seed));
                File.WriteAllText(Path.Combine(dir, "report1.csv"), "");
                Assert.Equal(dir + "\\report2.csv", Utilities.GetUniqueFileName(seed));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GetPropertyValue_PropertyName_ReadMembersByName()
        {
            var row = new Row { Name = "n", Qty = 3 };
            // GetPropertyValue returns the member's value as an object, and PropertyName reads the
            // member name out of the lambda.
            Assert.Equal("n", Utilities.GetPropertyValue("Name", row));
            Assert.Equal(3, Utilities.GetPropertyValue("Qty", row));
            Assert.Equal("Qty", Utilities.PropertyName(() => row.Qty));
        }

        [Fact]
        public void IsTextKey_AcceptsLettersDigitsAndPunctuation_NotControlKeys()
        {
            // The numeric keypad's Subtract and Decimal keys count as text keys while Space does
            // not; the key name is the assertion message, so a failure names its key.
            foreach (var key in new[] { Key.A, Key.Z, Key.D5, Key.NumPad3, Key.OemComma, Key.OemPeriod, Key.Subtract, Key.Decimal })
                Assert.True(Utilities.IsTextKey(key), key.ToString());
            foreach (var key in new[] { Key.Tab, Key.Enter, Key.Escape, Key.Down, Key.F1, Key.Space })
                Assert.False(Utilities.IsTextKey(key), key.ToString());
        }
    }
}
