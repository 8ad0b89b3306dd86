/*
 * Small helpers: rounding a decimal to whole millions, Min, Max and dictionary lookups that fall
 * back to the type's default, inclusive range checks, null-tolerant string conversion, and moving
 * focus or text selection onto the element's dispatcher queue. The methods share no state and do
 * not call each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace TelveLio.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Math.Round uses midpoint-to-even rounding by default, so 2,500,000 becomes 2,000,000
        /// while 3,500,000 becomes 4,000,000.
        /// </summary>
        public static decimal RoundMillions(this decimal d)
        {
            return Math.Round(d / 1000000) * 1000000;
        }

        public static T MinOrDefault<T>(this IEnumerable<T> sequence)
        {
            // Any guards the empty case, where Min throws for value types; the sequence is
            // enumerated twice, so a lazy query runs twice.
            return sequence.Any() ? sequence.Min() : default(T);
        }

        public static T MaxOrDefault<T>(this IEnumerable<T> sequence)
        {
            return sequence.Any() ? sequence.Max() : default(T);
        }

        public static V GetValueOrDefault<K, V>(this Dictionary<K, V> dic, K key)
        {
            V retval;
            // TryGetValue leaves retval at default(V) when the key is absent; a null key still
            // throws.
            dic.TryGetValue(key, out retval);
            return retval;
        }

        /// <summary>
        /// Check if a nullable value is between a lower and upper bound
        /// </summary>
        public static bool Between<T>(this Nullable<T> source, T low, T high)
            where T : struct, IComparable
        {
            // A null source counts as in range, and both bounds are inclusive.
            return source.HasValue ? source.Value.CompareTo(low) >= 0 && source.Value.CompareTo(high) <= 0
                : true;
        }

        /// <summary>
        /// Check if a value is between a lower and upper bound
        /// </summary>
        public static bool Between<T>(this T source, T low, T high)
            where T : struct, IComparable
        {
            return source.CompareTo(low) >= 0 && source.CompareTo(high) <= 0;
        }

        public static void DelayedFocus(this UIElement uiElement)
        {
            // BeginInvoke returns at once, so focus is set only after the current handler
            // finishes; Focusable is forced true because Focus does nothing on a non-focusable
            // element.
            uiElement.Dispatcher.BeginInvoke(
                new Action(
                    delegate()
                    {
                        uiElement.Focusable = true;
                        uiElement.Focus();
                        Keyboard.Focus(uiElement);
                    }), DispatcherPriority.Render);
        }

        public static void SelectAllText(this TextBox tb)
        {
            // Deferred the same way, so the selection is made after the current event handling
            // completes.
            tb.Dispatcher.BeginInvoke(
                new Action(
                    delegate()
                    {
                        tb.SelectAll();
                    }), DispatcherPriority.Normal);
        }

        public static string TrimNull(this string s)
        {
            return s == null ? "" : s.Trim();
        }

        public static string NullToString(this object o)
        {
            return o == null ? "" : o.ToString();
        }
    }
}
