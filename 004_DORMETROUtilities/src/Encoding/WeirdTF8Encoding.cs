using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using System.Reflection;

namespace DORMETRO.Utilities.Encoding
{
    using Encoding = System.Text.Encoding;

    /// <summary>
    /// Functionality to treat the database content as UTF8-containing Windows' code page 1252.
    /// This is what our applications did before SQL Server 2019 but is now incorrect. This class
    /// facilitates the transition from non-UTF8 to UTF8 across all our databases.
    /// </summary>
    public class WeirdTF8Encoding : IEncoding
    {
        /// <summary>
        /// Encode and Decode must use the same code page, or Decode will not reverse Encode.
        /// </summary>
        private const int CodePage = 1252; // add the following in .NET Core: CodePagesEncodingProvider.Instance

        /// <summary>
        /// The UTF-8 bytes of the string are read back one byte per character, so each non-ASCII
        /// character becomes two or more characters. For example, "é" (bytes C3 A9) becomes "Ã©".
        /// ASCII text is unchanged, non-strings are returned as they are, and DBNull becomes null.
        /// </summary>
        public object Encode(object obj)
        {
            // Treat DBNull the same as null
            if (obj == null || obj == DBNull.Value) return null;

            // Check if string
            if (!(obj is string)) return obj;

            // Convert to byte array using Unicode (Default .NET string encoding is UTF-16LE)
            var utf16 = Encoding.Unicode.GetBytes(obj.ToString());

            // Convert UTF-16 representation to UTF-8
            var utf8 = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, utf16);

            // Get CodePage encoding else register it and get it
            Encoding cp;
            // On .NET Core, GetEncoding(1252) throws until the code pages provider is registered.
            // Any failure here registers the provider and retries once. A second failure
            // propagates.
            try
            {
                cp = Encoding.GetEncoding(CodePage);
            }
            catch  // .NET Framework does not have this as a default encoder (It does with .NET Core)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                cp = Encoding.GetEncoding(CodePage);
            }
            
            // Convert to string using the given code page (this results in windows-1252-encoded UTF-8)
            return cp.GetString(utf8);
        }

        /// <summary>
        /// Reverses Encode: the characters are turned back into 1252 bytes and those bytes are read
        /// as UTF-8. For example, "Ã©" becomes "é". Bytes that are not valid UTF-8 come out as
        /// U+FFFD.
        /// </summary>
        public object Decode(object obj)
        {
            // Treat DBNull the same as null
            if (obj == null || obj == DBNull.Value) return null;

            // Check if string
            if (!(obj is string)) return obj;

            // Convert to byte array using Unicode (Default .NET string encoding is UTF-16LE)
            var utf16 = Encoding.Unicode.GetBytes(obj.ToString());

            // Get CodePage encoding else register it and get it
            Encoding cp;
            try
            {
                cp = Encoding.GetEncoding(CodePage);
            }
            catch
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                cp = Encoding.GetEncoding(CodePage);
            }

            // Convert the obscure UTF-16 representation of UTF-8 to actual UTF-8
            var utf8 = Encoding.Convert(Encoding.Unicode, cp, utf16); // Pretend it's UTF-16

            // Convert bytes back to normal string
            return Encoding.UTF8.GetString(utf8);
        }

        /// <summary>
        /// Replaces each element in place. Non-string elements keep their value, and a null array
        /// throws.
        /// </summary>
        public void DecodeObjects(object[] collection)
        {
            for (var i = 0; i < collection.Length; i++) collection[i] = Decode(collection[i]);
        }

        public void EncodeProperties(object obj)
        {
            // Only public, writable, instance properties of exact type string are changed. A null
            // value stays null.
            foreach(var prop in GetStringProperties(obj))
            {
                var encoded = Encode(prop.GetValue(obj, null));
                prop.SetValue(obj, encoded, null);
            }
        }

        public void DecodeProperties(object obj)
        {
            foreach (var prop in GetStringProperties(obj))
            {
                var decoded = Decode(prop.GetValue(obj, null));
                prop.SetValue(obj, decoded, null);
            }
        }

        /// <summary>
        /// Nested objects and collections are not walked, only the top-level string properties.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetStringProperties(object obj)
        {
            return from p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                   where p.CanWrite && p.PropertyType == typeof(string)
                   select p;
        }
    }
}
