using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;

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

        public static bool IsAsciiLetter(this char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        public static bool IsAsciiDigit(this char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// The text with the characters XML reserves escaped; null gives "".
        /// </summary>
        public static string XmlEscape(this string value)
        {
            return SecurityElement.Escape(value ?? "");
        }

        /// <summary>
        /// The kind of application a node of this canvas type starts.
        /// </summary>
        public static AppType ToAppType(this CanvasAppType type)
        {
            if ((type & CanvasAppType.SAP_GUI) != 0) return AppType.APP_TYPE_SAP_GUI;
            if ((type & CanvasAppType.WDynBoth) != 0) return AppType.APP_TYPE_WEBDYNPRO;
            if ((type & (CanvasAppType.HTML | CanvasAppType.HTMLnWeb)) != 0) return AppType.APP_TYPE_BSPWD;
            if ((type & CanvasAppType.TRANSACTION) != 0) return AppType.APP_TYPE_ITS;
            if ((type & (CanvasAppType.BACKEND | CanvasAppType.BACKEND_WEBTABLE_ONLY)) != 0) return AppType.APP_TYPE_WEBUI;
            return AppType.APP_TYPE_UNKNOWN;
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
