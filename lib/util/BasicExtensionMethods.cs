using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace com.sap.nw.nwbc.util
{
    public static class BasicExtensionMethods
    {
        public static bool IsSet(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsAny<T>(this IEnumerable<T> items)
        {
            return items != null && items.Any();
        }

        /// <summary>
        /// An unset value matches anything; a set one only the same text.
        /// </summary>
        public static bool IsEqualOnlyIfSet(this string value, string other)
        {
            return !value.IsSet() || value == other;
        }

        /// <summary>
        /// The SHA-512 hash of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string Sha512(this string value)
        {
            using (var sha = SHA512.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The absolute URI of the text, or null when it is none.
        /// </summary>
        public static Uri CreateUriAndDotEscape(this string url)
        {
            Uri uri;
            return url.IsSet() && Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri : null;
        }

        /// <summary>
        /// The attribute's value, or null when the node has no such attribute.
        /// </summary>
        public static string GetAttribute(this XmlNode node, string name)
        {
            return node?.Attributes?[name]?.Value;
        }
    }
}
