// Replacement for the utility library's general helpers (settings readers, extensions, error
// status), written from what Program.cs calls; the library itself is not to be had here.
namespace BaseLib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using BaseLib.IO.VFS;

    /// <summary>
    /// Severity of a logged message.
    /// </summary>
    public enum ErrorStatus
    {
        None,
        Warning,
        Error
    }

    /// <summary>
    /// String and settings utilities.
    /// </summary>
    public static class su
    {
        /// <summary>
        /// Combines the parts into one path.
        /// </summary>
        public static string Combine(string[] a_parts)
        {
            return Path.Combine(a_parts);
        }

        /// <summary>
        /// Readers of setting values that fall back to a default for a missing or unreadable value.
        /// </summary>
        public static class read
        {
            /// <summary>
            /// true/false in any case, or 1/0; anything else gives <paramref name="a_default"/>.
            /// </summary>
            public static bool ReadBool(string a_value, bool a_default)
            {
                switch (a_value?.Trim().ToLowerInvariant())
                {
                    case "true":
                    case "1":
                        return true;
                    case "false":
                    case "0":
                        return false;
                    default:
                        return a_default;
                }
            }

            /// <summary>
            /// An invariant-culture integer, or <paramref name="a_default"/>.
            /// </summary>
            public static int ReadInt(string a_value, int a_default)
            {
                return int.TryParse(a_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : a_default;
            }

            /// <summary>
            /// An invariant-culture decimal, or <paramref name="a_default"/>.
            /// </summary>
            public static decimal ReadDecimal(string a_value, decimal a_default)
            {
                return decimal.TryParse(a_value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : a_default;
            }
        }
    }

    /// <summary>
    /// Extension methods used across the host.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The object as <typeparamref name="T"/>, or null when it is null or of another type.
        /// </summary>
        public static T GetService<T>(object a_object) where T : class
        {
            return a_object as T;
        }

        /// <summary>
        /// Drops null, empty and whitespace-only strings.
        /// </summary>
        public static IEnumerable<string> NonDefaultOrWs(this IEnumerable<string> a_items)
        {
            return a_items.Where(a => !string.IsNullOrWhiteSpace(a));
        }

        /// <summary>
        /// Drops nulls and default values.
        /// </summary>
        public static IEnumerable<T> NonDefault<T>(this IEnumerable<T> a_items)
        {
            return a_items.Where(a => !EqualityComparer<T>.Default.Equals(a, default(T)));
        }

        /// <summary>
        /// A list holding only the item.
        /// </summary>
        public static List<T> ToOneElementList<T>(this T a_item)
        {
            return new List<T> { a_item };
        }

        /// <summary>
        /// The strings joined with the separator.
        /// </summary>
        public static string Join(this IEnumerable<string> a_items, string a_separator)
        {
            return string.Join(a_separator, a_items);
        }

        /// <summary>
        /// Calls the action for each item.
        /// </summary>
        public static void Run<T>(this IEnumerable<T> a_items, Action<T> a_action)
        {
            foreach (var item in a_items)
                a_action(item);
        }

        /// <summary>
        /// true for null or for a collection with no items.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> a_items)
        {
            return a_items == null || !a_items.Any();
        }

        /// <summary>
        /// The string as a relative or absolute Uri; null for null.
        /// </summary>
        public static Uri ToUri(this string a_value)
        {
            return a_value == null ? null : new Uri(a_value, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// The local path of a file Uri.
        /// </summary>
        public static string Local(this Uri a_uri)
        {
            return a_uri.LocalPath;
        }

        /// <summary>
        /// The local path for a file Uri, else the Uri's text; a folder and the files in it come out
        /// in the same form.
        /// </summary>
        public static string String(this Uri a_uri)
        {
            return a_uri.IsAbsoluteUri && a_uri.IsFile ? a_uri.LocalPath : a_uri.OriginalString;
        }

        /// <summary>
        /// Keeps the exception's current stack trace when it is thrown again; returns the same
        /// exception.
        /// </summary>
        public static Exception PreserveStackTrace(this Exception a_exception)
        {
            typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(a_exception, null);
            return a_exception;
        }
    }

    /// <summary>
    /// The library's application services.
    /// </summary>
    public class App
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static App I { get; } = new App();

        /// <summary>
        /// Resolves files by Uri scheme.
        /// </summary>
        public CompositeFileResolver CompositeFileResolver { get; } = new CompositeFileResolver();
    }
}
