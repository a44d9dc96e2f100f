/*
 * Keeps headers as a list in insertion order, which Request.HeaderText writes back as is.
 * Duplicates are allowed, and every lookup matches names ordinally, ignoring case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.Http
{
    /// <summary>
    /// Request headers in the order they were added; names are compared case-insensitively.
    /// </summary>
    public class HeaderCollection : IEnumerable<HttpHeader>
    {
        private readonly List<HttpHeader> headers = new List<HttpHeader>();

        public bool HeaderExists(string name)
        {
            return headers.Any(header => IsNamed(header, name));
        }

        public List<HttpHeader> GetHeaders(string name)
        {
            // Returns a new list, so changing it leaves the collection as it is.
            return headers.Where(header => IsNamed(header, name)).ToList();
        }

        public bool RemoveHeader(string name)
        {
            // Removes every header with the name and returns true if at least one was removed.
            return headers.RemoveAll(header => IsNamed(header, name)) > 0;
        }

        public void AddHeader(string name, string value)
        {
            // Appends even when the name already exists, so replacing a header means calling
            // RemoveHeader first.
            headers.Add(new HttpHeader(name, value));
        }

        public void AddHeaders(IEnumerable<HttpHeader> newHeaders)
        {
            headers.AddRange(newHeaders);
        }

        private static bool IsNamed(HttpHeader header, string name)
        {
            return string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        public IEnumerator<HttpHeader> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
