/*
 * Parses and matches IP networks written as an address with a prefix length, or as a bare address.
 * TryParse stores the address bytes, with IPv4-mapped IPv6 collapsed to 4 bytes, and checks the
 * prefix length against the address width. Contains normalises the candidate the same way,
 * compares the whole prefix bytes, then compares the leading bits of the next byte.
 */
using System;
using System.Net;

namespace Titanium.Web.Proxy.Abstractions.Network
{
    /// <summary>
    /// One IP network (an IPv4 or IPv6 address plus a prefix length) for the <c>enable_http2</c> opt-in
    /// list. IPv4-mapped IPv6 addresses are compared as IPv4.
    /// </summary>
    public sealed class CidrPrefix
    {
        private readonly byte[] _network;
        private readonly int _prefixBits;

        private CidrPrefix(byte[] network, int prefixBits)
        {
            _network = network;
            _prefixBits = prefixBits;
        }

        /// <summary>
        /// Parses <c>10.0.0.0/8</c> or a bare <c>10.0.0.5</c> (host route, /32). An IPv4-mapped IPv6
        /// address is stored as IPv4.
        /// </summary>
        public static bool TryParse(string text, out CidrPrefix prefix)
        {
            prefix = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // The last slash splits the address from the prefix length; IPv6 text has colons but
            // no slash.
            int slash = text.LastIndexOf('/');
            string addressText;
            int prefixBits;
            if (slash < 0)
            {
                addressText = text.Trim();
                // -1 marks a bare address; it becomes a full-width host route once the family, and
                // so the byte count, is known.
                prefixBits = -1;
            }
            else
            {
                addressText = text.Substring(0, slash).Trim();
                if (!int.TryParse(text.Substring(slash + 1).Trim(), out prefixBits) || prefixBits < 0)
                    return false;
            }

            if (!IPAddress.TryParse(addressText, out IPAddress address))
                return false;

            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

            byte[] network = address.GetAddressBytes();
            if (prefixBits < 0) prefixBits = network.Length * 8;
            if (prefixBits > network.Length * 8) return false;

            prefix = new CidrPrefix(network, prefixBits);
            return true;
        }

        public bool Contains(IPAddress address)
        {
            ArgumentNullException.ThrowIfNull(address);
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

            byte[] bytes = address.GetAddressBytes();
            // An IPv4 address never matches an IPv6 network, and an IPv6 address never matches an
            // IPv4 network.
            if (bytes.Length != _network.Length) return false;

            int wholeBytes = _prefixBits / 8;
            int remainderBits = _prefixBits % 8;
            for (int index = 0; index < wholeBytes; index++)
            {
                if (bytes[index] != _network[index]) return false;
            }

            if (remainderBits == 0) return true;

            // Example: /20 gives wholeBytes 2 and remainderBits 4, so mask 0xF0 compares only the
            // top four bits of the third byte.
            byte mask = (byte) (0xFF << (8 - remainderBits));
            return (bytes[wholeBytes] & mask) == (_network[wholeBytes] & mask);
        }
    }
}
