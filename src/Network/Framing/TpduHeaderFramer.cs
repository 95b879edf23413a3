using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeVik.Network.Framing
{
    public static class StreamHelper
    {
        public static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            int offset = 0;

            while (offset < buffer.Length)
            {
                int bytesRead = await stream.ReadAsync(buffer, offset, buffer.Length - offset, ct);

                if (bytesRead == 0)
                    throw new IOException("Connection closed while reading stream");

                offset += bytesRead;
            }
        }

        public static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken ct)
        {
            var buffer = new byte[length];
            await ReadExactAsync(stream, buffer, ct);
            return buffer;
        }
    }


    /// <summary>
    /// Framer that prepends a 5-byte TPDU header and a 2-byte big-endian length for ISO 8583 messages.
    /// </summary>
    public class TpduHeaderFramer : IMessageFramer
    {
        private readonly byte[] _tpduHeader;

        /// <summary>
        /// Initializes a new instance with a custom TPDU header (5 bytes).
        /// </summary>
        public TpduHeaderFramer(byte[] tpduHeader)
        {
            if (tpduHeader.Length != 5)
                throw new ArgumentException("TPDU header must be exactly 5 bytes.");
            _tpduHeader = tpduHeader;
        }

        /// <summary>
        /// Initializes a new instance with default TPDU values:
        /// Format: 0x60, DestNII = 0x0001 (1), SourceNII = 0x0001 (1)
        /// </summary>
        public TpduHeaderFramer(ushort destNii = 1, ushort srcNii = 1)
        {
            _tpduHeader = new byte[]
            {
            0x60,
            (byte)((destNii >> 8) & 0xFF),
            (byte)(destNii & 0xFF),
            (byte)((srcNii >> 8) & 0xFF),
            (byte)(srcNii & 0xFF)
            };
        }

        public byte[] Frame(byte[] payload)
        {
            int payloadLength = payload.Length;
            var framed = new byte[5 + 2 + payload.Length];

            // Copy TPDU header (5 bytes)
            Buffer.BlockCopy(_tpduHeader, 0, framed, 0, 5);

            // Length (2 bytes, big-endian)
            framed[5] = (byte)(payloadLength >> 8);
            framed[6] = (byte)(payloadLength & 0xFF);

            // Payload
            Buffer.BlockCopy(payload, 0, framed, 7, payload.Length);

            return framed;
        }

        public async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct = default)
        {
            // Read TPDU (5 bytes)
            var tpdu = new byte[5];
            await StreamHelper.ReadExactAsync(stream, tpdu, ct);

            // Read Length (2 bytes)
            var lenBytes = new byte[2];
            await StreamHelper.ReadExactAsync(stream, lenBytes, ct);

            int length = (lenBytes[0] << 8) | lenBytes[1];

            if (length <= 0)
                throw new Exception("Invalid payload length");

            // Read Payload
            var payload = new byte[length];
            await StreamHelper.ReadExactAsync(stream, payload, ct);

            return payload;
        }
    }
}
