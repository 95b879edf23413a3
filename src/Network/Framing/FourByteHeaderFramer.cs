using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeVik.Network.Framing
{
    public class FourByteHeaderFramer : IMessageFramer
    {
        private const int InitialBufferSize = 4096;
        /// <summary>
        /// Frames the payload by prepending a 4-byte big-endian length header.
        /// Total framed length = 4 + payload.Length
        /// </summary>
        public byte[] Frame(byte[] payload)
        {
            // Example: a 300-byte payload gives 304 bytes with header 00 00 01 2C. A null payload
            // throws at payload.Length.
            var framed = new byte[4 + payload.Length];
            int length = payload.Length;

            // 4-byte big-endian header
            framed[0] = (byte)(length >> 24);
            framed[1] = (byte)(length >> 16);
            framed[2] = (byte)(length >> 8);
            framed[3] = (byte)(length & 0xFF);

            Buffer.BlockCopy(payload, 0, framed, 4, payload.Length);
            return framed;
        }

        public async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct)
        {
            // Read 4-byte length prefix
            var lengthBytes = await ReadExactAsync(stream, 4, ct);

            // Big-endian decode mirroring Frame. A header with the top bit set decodes as negative
            // and is rejected below, along with zero.
            int len = (lengthBytes[0] << 24) | (lengthBytes[1] << 16) | (lengthBytes[2] << 8) | lengthBytes[3];

            if (len <= 0)
                throw new Exception("Invalid length");

            // Read payload
            return await ReadExactAsync(stream, len, ct);
        }

        /// <summary>
        /// A length of zero returns an empty array without reading from the stream.
        /// </summary>
        public async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken ct)
        {
            // The buffer grows as bytes actually arrive instead of being sized
            // up front from the declared length.
            var buffer = new byte[Math.Min(length, InitialBufferSize)];
            int offset = 0;

            while (offset < length)
            {
                // Doubles when full, capped at length: 10000 bytes grows 4096, 8192, 10000, so a
                // large declared length costs memory only as data arrives.
                if (offset == buffer.Length)
                    Array.Resize(ref buffer, (int)Math.Min(length, (long)buffer.Length * 2));

                int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, ct);

                // Zero means the peer closed mid-frame; a partial frame is never returned.
                if (read == 0)
                    throw new IOException("Connection closed");

                offset += read;
            }

            return buffer;
        }
    }
}
