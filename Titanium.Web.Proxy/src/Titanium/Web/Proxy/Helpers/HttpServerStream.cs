/*
 * Wraps a connection stream with one pooled read buffer, so the proxy can parse HTTP heads and
 * then relay raw bytes. ReadLineAsync refills the buffer only when it is drained and consumes
 * bytes up to each LF. Read and ReadAsync hand out any bytes still buffered before touching the
 * inner stream, so data that arrived with a head is not lost. Writes and flushes go straight to
 * the inner stream, and Dispose gives the buffer back to the pool.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.Http;

namespace Titanium.Web.Proxy.Helpers
{
    /// <summary>
    /// HTTP view of a connection: writes request heads and reads response heads line by line. Bytes
    /// read past a head stay buffered and come out of the next reads.
    /// </summary>
    public class HttpServerStream : Stream
    {
        private readonly Stream stream;
        private readonly ArrayPool<byte> bufferPool;
        private readonly bool disposeStream;
        /// <summary>
        /// Bytes from bufferPos up to bufferLength are read but not yet consumed. The two are equal
        /// when nothing is buffered, and buffer is null after Dispose.
        /// </summary>
        private byte[] buffer;
        private int bufferPos;
        private int bufferLength;

        /// <param name="disposeStream">Whether disposing this stream disposes the inner stream.</param>
        public HttpServerStream(Stream stream, ArrayPool<byte> bufferPool, CancellationToken cancellationToken, bool disposeStream)
        {
            this.stream = stream;
            this.bufferPool = bufferPool;
            this.disposeStream = disposeStream;
            buffer = bufferPool.Rent(8192);
        }

        /// <summary>
        /// Returns the next line without its CR/LF, or null at the end of the stream.
        /// </summary>
        public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (bufferPos == bufferLength)
                {
                    bufferPos = 0;
                    bufferLength = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (bufferLength == 0)
                    {
                        // At end of stream, a last line without LF is still returned; the result
                        // is null only when no byte of a new line was read.
                        return line.Length == 0 ? null : line.ToString();
                    }
                }

                // One char per byte, so bytes above 127 become U+0080 to U+00FF rather than
                // decoded UTF-8.
                char c = (char)buffer[bufferPos++];
                if (c == '\n')
                {
                    // Only LF ends a line, and trailing CRs are cut, so a line ending in CR LF
                    // loses both.
                    return line.ToString().TrimEnd('\r');
                }

                line.Append(c);
            }
        }

        public async Task WriteRequestAsync(Request request, CancellationToken cancellationToken)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request.HeaderText), cancellationToken);
            // Flushing sends the head out before the caller starts relaying or reading.
            await stream.FlushAsync(cancellationToken);
        }

        public async Task<ResponseStatus> ReadResponseStatus(CancellationToken cancellationToken)
        {
            string line = await ReadLineAsync(cancellationToken);
            // At most three parts, so the reason phrase keeps its spaces: "HTTP/1.1 200 Connection
            // established" gives "HTTP/1.1", "200" and "Connection established".
            string[] parts = line?.Split(' ', 3);
            // End of stream (a null line), a missing or non-numeric status code, or a first token
            // without the HTTP/ prefix each end in IOException.
            if (parts == null || parts.Length < 2 || !parts[0].StartsWith("HTTP/") || !int.TryParse(parts[1], out int statusCode))
            {
                throw new IOException("Invalid HTTP status line: " + line);
            }

            // The text after "HTTP/" must parse as a Version, such as "1.1"; a missing reason
            // phrase becomes an empty description.
            return new ResponseStatus(Version.Parse(parts[0].Substring(5)), statusCode, parts.Length > 2 ? parts[2] : "");
        }

        public async Task ReadAndIgnoreAllLinesAsync(CancellationToken cancellationToken)
        {
            // Consumes lines up to and including the blank line that ends a head, or until end of
            // stream.
            while (!string.IsNullOrEmpty(await ReadLineAsync(cancellationToken)))
            {
            }
        }

        public override int Read(byte[] array, int offset, int count)
        {
            // Buffered bytes are served alone, even when fewer than requested, and the inner
            // stream is not read in the same call; callers must loop as with any Stream.
            if (bufferPos < bufferLength)
            {
                return ReadBuffered(array.AsSpan(offset, count));
            }

            return stream.Read(array, offset, count);
        }

        public override Task<int> ReadAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            return ReadAsync(array.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
        {
            if (bufferPos < bufferLength)
            {
                return new ValueTask<int>(ReadBuffered(destination.Span));
            }

            return stream.ReadAsync(destination, cancellationToken);
        }

        private int ReadBuffered(Span<byte> destination)
        {
            // For example, with 10 bytes buffered and a 4-byte destination, 4 are copied and 6 are
            // left for the next read.
            int count = Math.Min(destination.Length, bufferLength - bufferPos);
            buffer.AsSpan(bufferPos, count).CopyTo(destination);
            bufferPos += count;
            return count;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            stream.Write(array, offset, count);
        }

        public override Task WriteAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
        {
            return stream.WriteAsync(array, offset, count, cancellationToken);
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
        {
            return stream.WriteAsync(source, cancellationToken);
        }

        public override void Flush()
        {
            stream.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return stream.FlushAsync(cancellationToken);
        }

        public override bool CanRead => stream.CanRead;

        public override bool CanWrite => stream.CanWrite;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // Clearing buffer makes a second Dispose a no-op, so the array goes back to the pool
            // once and the inner stream is disposed at most once.
            if (disposing && buffer != null)
            {
                bufferPool.Return(buffer);
                buffer = null;
                if (disposeStream)
                {
                    stream.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A response status line.
    /// </summary>
    public class ResponseStatus
    {
        public ResponseStatus(Version version, int statusCode, string description)
        {
            Version = version;
            StatusCode = statusCode;
            Description = description;
        }

        public Version Version { get; }

        public int StatusCode { get; }

        public string Description { get; }

        public override string ToString()
        {
            // With an empty description the result ends in a space, as in "HTTP/1.1 200 ".
            return String.Format("HTTP/{0}.{1} {2} {3}", Version.Major, Version.Minor, StatusCode, Description);
        }
    }
}
