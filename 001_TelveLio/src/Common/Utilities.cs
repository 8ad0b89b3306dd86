/*
 * Static helpers for the WPF application: walking up the visual tree, turning a property lambda
 * into its name, converting database values, exporting objects to quoted CSV with an optional
 * totals row, writing and naming files, cloning through DataContractSerializer, counting weekdays,
 * and enumerating index combinations for a caller-supplied test. ConvertToCSV uses IsValueType and
 * IsNumericType to choose which columns to write and sum, and quote to escape each field. The
 * methods keep no state between calls.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Controls;
using System.IO;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;

namespace TelveLio.Common
{
    public class Utilities
    {
        /// <summary>
        /// Compares exact runtime types, so a parent whose type is a subclass of T does not match.
        /// Each recursive call climbs one visual parent, and null comes back once the root is
        /// passed without a match; the starting element itself is never tested.
        /// </summary>
        public static T FindParentByType<T>(DependencyObject child) where T : DependencyObject
        {
            Type parentType = typeof(T);

            //get parent element
            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
            { //we've reached the end of the tree
                return null;
            }

            if (parent.GetType() == parentType) 
            { //this is the element we're looking for
                return parent as T;
            }
            else
            { //keep iterating
                return FindParentByType<T>(parent);
            }
        }

        /// <summary>
        /// Called as PropertyName(() =&gt; Amount) to get Amount. The lambda body must be a plain
        /// member access, or the cast throws InvalidCastException.
        /// </summary>
        public static string PropertyName<T>(Expression<Func<T>> expr)
        {
            MemberExpression body = (MemberExpression)expr.Body;
            return body.Member.Name;
        }

        /// <summary>
        /// Null or DBNull gives default(T), which is null, but only when T is Nullable&lt;&gt;; any
        /// other T throws. The six listed numeric targets go through Convert.ChangeType, so a
        /// decimal 2.5 read into int rounds to even and gives 2, and a numeric string is parsed.
        /// Every other target, nullable numerics included, is a plain unboxing cast, so a boxed
        /// long read as int? fails. Only InvalidCastException is wrapped; format and overflow
        /// errors from the conversion pass out unchanged.
        /// </summary>
        public static T ConvertDBValue<T>(object thing)
        {
            T val = default(T);
            Type type = typeof(T);

            if (thing == null || thing == DBNull.Value)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    //type is nullable so converting from null to it must be okay
                }
                else
                {
                    throw new Exception("Cannot convert null to " + type.FullName);
                }
            }
            else
            {
                try
                {
                    if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(decimal) || type == typeof(float) || type == typeof(double))
                    {
                        double checkVal = Convert.ToDouble(thing);
                        val = (T)Convert.ChangeType(thing, type);
                    }
                    else
                    {
                        val = (T)thing;
                    }
                }
                catch (InvalidCastException ex)
                {
                    throw new Exception("Cannot convert " + (thing == null || thing == DBNull.Value ? "null" : thing.ToString()) + " to type " + type.FullName, ex);
                }
            }
            return val;
        }

        public static string ConvertToCSV<T>(IList<T> list, bool includeHeaders, bool includeTotals)
        {
            StringBuilder sb = new StringBuilder(100000000);
            var props = typeof(T).GetProperties();
            // Only readable properties whose type IsValueType accepts become columns: numbers,
            // bool, char, DateTime, string and their nullable forms. They appear in the order
            // reflection returns them.
            props = props.Where(x => x.CanRead && IsValueType(x.PropertyType)).ToArray();
            Decimal[] totals = new Decimal[props.Length];
            bool[] isNumeric = new bool[props.Length];
            for (int i = 0; i < props.Length; i++) isNumeric[i] = IsNumericType(props[i].PropertyType);
            if (includeHeaders)
            {
                for (int i = 0; i < props.Count(); i++)
                {
                    sb.Append(quote(props[i].Name));
                    if (i < props.Count() - 1) sb.Append(",");
                }
                sb.Append(Environment.NewLine);
            }
            string val;
            foreach (T t in list)
            {
                for (int i = 0; i < props.Count(); i++)
                {
                    val = (props[i].GetValue(t, null) ?? "").ToString();
                    // Null numeric values become empty strings and are left out of the total, and so is
                    // a value with no decimal form (NaN, infinity, past decimal's range); exponent
                    // notation is parsed.
                    decimal number;
                    if (includeTotals && isNumeric[i] && Decimal.TryParse(val, NumberStyles.Float, CultureInfo.CurrentCulture, out number)) totals[i] += number;
                    // Every field is quoted, so commas and line breaks inside values stay within
                    // one field.
                    sb.Append(quote(val));
                    if (i < props.Count() - 1) sb.Append(",");
                }
                sb.Append(Environment.NewLine);
            }
            // The totals row is written without a trailing line break. A numeric column with no
            // parseable values totals 0, and totals print in the current culture, the same culture
            // used to parse them.
            if (includeTotals)
            {
                string totalsVal;
                for (int i = 0; i < props.Count(); i++)
                {
                    totalsVal = "";
                    if (isNumeric[i]) totalsVal = totals[i].ToString();
                    sb.Append(quote(totalsVal));
                    if (i < props.Count() - 1) sb.Append(",");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the text in double quotes and doubles any inner quotes, so a"b becomes "a""b".
        /// Null becomes an empty quoted field.
        /// </summary>
        protected static string quote(string s)
        {
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Type.GetTypeCode reports an enum by its underlying integer type, so enum properties
        /// count as numeric here. In ConvertToCSV their values print as names, which do not parse,
        /// so their total stays 0. Nullable&lt;&gt; is unwrapped one level and tested again.
        /// </summary>
        public static bool IsNumericType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                case TypeCode.Object:
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        return IsNumericType(Nullable.GetUnderlyingType(type));
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Accepts the numeric types, bool, char, DateTime and string, plus the Nullable&lt;&gt;
        /// forms of those. Any other struct or class, such as Guid or TimeSpan, reports
        /// TypeCode.Object and is rejected.
        /// </summary>
        public static bool IsValueType(Type type)
        {
            if (type == null) return false;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.DateTime:
                case TypeCode.String:
                    return true;
                case TypeCode.Object:
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        return IsValueType(Nullable.GetUnderlyingType(type));
                    }
                    return false;
            }
            if (IsNumericType(type)) return true;
            return false;
        }

        /// <summary>
        /// Null or empty arguments throw before any write. The listed file-system errors are shown
        /// to the user in a message box and give false, while any other exception is rethrown. An
        /// existing file is overwritten.
        /// </summary>
        public static bool TryWriteAllText(string filename, string data)
        {
            bool noErrors = true;
            if (String.IsNullOrEmpty(filename)) throw new InvalidDataException("filename is null or empty.");
            if (data == null) throw new InvalidDataException("data is null.");
            try
            {
                File.WriteAllText(filename, data);
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException || ex is ArgumentNullException || ex is PathTooLongException || ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException || ex is FileNotFoundException || ex is NotSupportedException || ex is System.Security.SecurityException)
                {
                    MessageBox.Show("An error occured while attempting to write to file " + filename + ".  The error message is: " + ex.Message);
                    noErrors = false;
                }
                else throw;
            }
            return noErrors;
        }

        /// <summary>
        /// Tries the seed path first, then appends 1, 2 and so on before the extension until the
        /// path does not exist. With report.csv and report1.csv present, the seed report.csv gives
        /// report2.csv.
        /// </summary>
        public static string GetUniqueFileName(string seedFilePath)
        {
            string dir = Path.GetDirectoryName(seedFilePath);
            string seedFileName = Path.GetFileNameWithoutExtension(seedFilePath);
            string ext = Path.GetExtension(seedFilePath);
            string nextFilePath = seedFilePath;
            int i = 0;
            while (true)
            {
                if (!File.Exists(nextFilePath)) break;
                i++;
                // A bare file name has an empty directory and stays in the current folder.
                nextFilePath = (String.IsNullOrEmpty(dir) ? "" : dir + "\\") + seedFileName + i.ToString() + ext;
            }
            return nextFilePath;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file, and the using block closes the stream even
        /// if serialization throws.
        /// </summary>
        public static void Serialize<T>(T data, string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, data);
            }
        }

        /// <summary>
        /// Deep-copies by writing the object to memory with DataContractSerializer and reading it
        /// back. T must report IsSerializable, and this is checked before the null test, so even a
        /// null source of a non-serializable type throws. With preserveObjectReferences set to
        /// true, shared references and cycles in the graph come back as shared references and
        /// cycles in the copy; the item limit is int.MaxValue.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }
            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            DataContractSerializer serializer = new DataContractSerializer(typeof(T), null, int.MaxValue, false, true, null);
            Stream stream = new MemoryStream();
            using (stream)
            {
                serializer.WriteObject(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Counts Monday-to-Friday days from start to end inclusive, ignoring times of day. It
        /// credits five weekdays per seven elapsed days, uses the weekday difference to correct the
        /// remainder, then takes one off for a Saturday end or a Sunday start. Monday to that
        /// week's Friday is 4 days: 1 + (20 + 8) / 7 = 5. Monday to Saturday gives 1 + (25 + 10) /
        /// 7 = 6, less one for the Saturday, so 5.
        /// </summary>
        public static int GetBusinessDays(DateTime start, DateTime end)
        {
            start = start.Date;
            end = end.Date;
            if (start > end) throw new Exception("Start date cannot be greater than end date.");
            var twd = 1 + Convert.ToInt32((end - start).TotalDays * 5 - (start.DayOfWeek - end.DayOfWeek) * 2) / 7;
            if (end.DayOfWeek == DayOfWeek.Saturday) twd--;
            if (start.DayOfWeek == DayOfWeek.Sunday) twd--;
            // return total workdays
            return twd;
        }

        /// <summary>
        /// Returns n! as a double, which holds values past the range of long. Both 0 and 1 give 1,
        /// and 5 gives 5 * 4 * 3 * 2 = 120.
        /// </summary>
        public static double Factorial(int n)
        {
            if (n == 0) return 1.0D;
            double val = n;
            for (int i = n - 1; i > 1; i--) val *= i;
            return val;
        }

        /// <summary>
        /// Calls successTest on each r-element combination of list items, in lexicographic order of
        /// their indices, and stops early when the test returns true. The same sublist instance is
        /// refilled for every call, so a caller that keeps a combination must copy it. An r of 0
        /// tests the empty list once.
        /// </summary>
        public static void EvaluateCollections<T>(int r, List<T> list, Func<List<T>, bool> successTest)
        {
            if (r < 0) throw new Exception("r must be greater than or equal to zero.");
            if (list == null) throw new Exception("list cannot be null.");
            if (r > list.Count) throw new Exception("r cannot be greater than list count.");
            int n = list.Count;
            int[] idxVector = new int[r];
            List<T> sublist = new List<T>();
            int lastIdx = r - 1;
            for (int i = 0; i < r; i++)
            {
                idxVector[i] = i;
                sublist.Add(list[i]);
            }

            while (true)
            {
                for (int i = 0; i < r; i++) sublist[i] = list[idxVector[i]];
                if (successTest(sublist)) return; //if test returns true, assume we don't need to keep going
                int idx = -1;
                // Scans from the rightmost index for one that can still grow; position p may reach
                // at most n - r + p. For n = 4 and r = 2 the order is [0,1], [0,2], [0,3], [1,2],
                // [1,3], [2,3]. After [0,3] the last index is at its limit, so index 0 moves to 1
                // and the index after it resets to 2.
                for (int i = 0; i <= lastIdx; i++)
                {
                    if (idxVector[lastIdx - i] < n - i - 1)
                    {
                        idx = lastIdx - i;
                        idxVector[lastIdx - i]++;
                        break;
                    }
                }
                // No index can grow, so every combination has been tested.
                if (idx == -1) return;
                else if (idx < lastIdx)
                {
                    for (int i = idx + 1; i <= lastIdx; i++) idxVector[i] = idxVector[i - 1] + 1;
                }
            }
        }

        /// <summary>
        /// Same enumeration as the list overload, but it passes the index array itself. The caller
        /// gets that same array on every call and must not change it, because the next combination
        /// is built from its contents.
        /// </summary>
        public static void EvaluateCollections(int r, int n, Func<int[], bool> successTest)
        {
            if (r < 0) throw new Exception("r must be greater than or equal to zero.");
            if (r > n) throw new Exception("r cannot be greater than n.");
            int[] idxVector = new int[r];
            int lastIdx = r - 1;
            for (int i = 0; i < r; i++) idxVector[i] = i;

            while (true)
            {
                if (successTest(idxVector)) return; //if test returns true, assume we don't need to keep going
                int idx = -1;
                for (int i = 0; i <= lastIdx; i++)
                {
                    if (idxVector[lastIdx - i] < n - i - 1)
                    {
                        idx = lastIdx - i;
                        idxVector[lastIdx - i]++;
                        break;
                    }
                }
                if (idx == -1) return;
                else if (idx < lastIdx)
                {
                    for (int i = idx + 1; i <= lastIdx; i++) idxVector[i] = idxVector[i - 1] + 1;
                }
            }
        }

        /// <summary>
        /// Reads a public instance property by name. An unknown name makes GetProperty return null,
        /// and the call then throws NullReferenceException.
        /// </summary>
        public static object GetPropertyValue(string name, object obj)
        {
            return obj.GetType().GetProperty(name).GetValue(obj, null);
        }

        /// <summary>
        /// Treats these as keys that type text: letters, digits on the main row and the keypad, the
        /// listed OEM punctuation keys, the keypad operators and a processed dead key.
        /// </summary>
        public static bool IsTextKey(Key key)
        {
            return (key >= Key.D0 && key <= Key.Z) || (key >= Key.D0 && key <= Key.D9) || (key >= Key.NumPad0 && key <= Key.NumPad9)
                || key == Key.Oem7 || key == Key.Oem1 || key == Key.Add || key == Key.Oem6 || key == Key.OemMinus
                || key == Key.Divide || key == Key.Oem4 || key == Key.OemPlus || key == Key.Multiply || key == Key.Oem7 || key == Key.OemPeriod
                || key == Key.Oem2 || key == Key.OemComma || key == Key.OemMinus || key == Key.Add || key == Key.Divide
                || key == Key.Multiply || key == Key.Subtract || key == Key.Oem102 || key == Key.Decimal || key == Key.DeadCharProcessed;
        }
    }
}
