/*
 * Names a compression codec that wraps a sink stream to compress or a source stream to decompress.
 */
using System.IO.Compression;

namespace Titanium.Web.Proxy.Abstractions.Compression;

public interface IContentCodec
{
    string Name { get; }
    Stream CreateCompressor(Stream sink, CompressionLevel level, bool leaveOpen = true);
    Stream CreateDecompressor(Stream source, bool leaveOpen = true);
}
