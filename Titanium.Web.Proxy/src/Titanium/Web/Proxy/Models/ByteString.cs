using System.Text;

namespace Titanium.Web.Proxy.Models
{
    /// <summary>
    /// Bytes of a request line part, as they go on the wire.
    /// </summary>
    public struct ByteString
    {
        public ByteString(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public string GetString()
        {
            return Encoding.ASCII.GetString(Data);
        }
    }
}
