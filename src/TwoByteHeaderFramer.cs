/*
 * Frames messages with a two-byte big-endian length prefix and reads such frames back from a
 * stream, rejecting declared lengths of zero or above 8192 bytes.
 */
using System.Buffers.Binary;
using System.IO;
using GalmeVik.Network.Framing;

public class TwoByteHeaderFramer : IMessageFramer
{
    public byte[] Frame(byte[] payload)
    {
        var length = (ushort)payload.Length;

        // The high byte goes first, so a 300-byte payload gets header bytes 0x01 0x2C.
        var buffer = new byte[2 + payload.Length];
        buffer[0] = (byte)(length >> 8);
        buffer[1] = (byte)(length & 0xFF);

        Buffer.BlockCopy(payload, 0, buffer, 2, payload.Length);

        return buffer;
    }

    public async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = await ReadExactAsync(stream, 2, ct);

        var length = (header[0] << 8) | header[1];

        if (length <= 0 || length > 8192)
            throw new Exception($"Invalid frame length: {length}");

        return await ReadExactAsync(stream, length, ct);
    }

    private async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken ct)
    {
        var buffer = new byte[length];
        int offset = 0;

        while (offset < length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop continues until the
            // exact count is filled. A return of 0 means the stream ended mid-frame.
            var read = await stream.ReadAsync(buffer, offset, length - offset, ct);

            if (read == 0)
                throw new IOException("Connection closed");

            offset += read;
        }

        return buffer;
    }
}
