using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeVik.Network.Framing;

/// <summary>
/// "Raw (No Header)": the payload goes on the wire as it is, and each read from the stream is
/// taken as one message, since nothing on the wire says where a message ends.
/// </summary>
public class RawFramer : IMessageFramer
{
    private const int BufferSize = 8192;

    public byte[] Frame(byte[] payload) => payload;

    public async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[BufferSize];
        int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

        if (read == 0)
            throw new IOException("Connection closed");

        return buffer[..read];
    }
}
