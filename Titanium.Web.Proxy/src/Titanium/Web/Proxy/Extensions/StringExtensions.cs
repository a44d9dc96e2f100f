/*
 * Helpers for request-line text: ASCII bytes, where Encoding.ASCII turns each non-ASCII character
 * into '?', and ordinal case-insensitive equality.
 */
using System;
using System.Text;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.Extensions
{
    internal static class StringExtensions
    {
        internal static ByteString GetByteString(this string str)
        {
            return new ByteString(Encoding.ASCII.GetBytes(str));
        }

        internal static bool EqualsIgnoreCase(this string str, string value)
        {
            return string.Equals(str, value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
