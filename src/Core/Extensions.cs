/*
 * Small extension methods for dictionaries, path strings and URIs; they share no state and can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace VRC.PackageManagement.Core
{
    public static class Extensions
    {
        /// <summary>
        /// Scans entries in enumeration order, so with duplicate values the first key met wins;
        /// with no match it returns default(K), which for an int key is 0 and can't be told apart
        /// from a real key 0.
        /// </summary>
        public static K FindFirstKeyByValue<K, V>(this Dictionary<K, V> dict, V value)
        {
            foreach (var item in dict)
            {
                if (EqualityComparer<V>.Default.Equals(item.Value, value))
                {
                    return item.Key;
                }
            }

            return default;
        }
        
        public static bool IsLocalPath(this string path)
        {
            // Only the exact prefix "http:" plus one backslash is caught here; any other string
            // goes to the Uri constructor, which throws on relative or malformed input.
            if (path.StartsWith("http:\\")) return false;
            

            return new Uri(path).IsFile;
        }

        /// <summary>
        /// Replaces backslashes with the platform's directory separator.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string FixFolderSlashes(this string value) => value.Replace('\\', Path.DirectorySeparatorChar);

        public static Uri AddQuery(this Uri uri, string name, string value)
        {
            var httpValueCollection = HttpUtility.ParseQueryString(uri.Query);

            // NameValueCollection.Add appends to an existing key, so removing first leaves the
            // name with just the new value.
            httpValueCollection.Remove(name);
            httpValueCollection.Add(name, value);

            var ub = new UriBuilder(uri);
            ub.Query = httpValueCollection.ToString();

            return ub.Uri;
        }
    }
}
