using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace GalmeVik.Network.Framing;

/// <summary>
/// Defines framing behavior for message transmission.
/// </summary>
public interface IMessageFramer
{
    /// <summary>
    /// Frames a message payload for transmission.
    /// </summary>
    /// <param name="payload">Raw message bytes.</param>
    /// <returns>Framed message bytes including length header/footer.</returns>
    byte[] Frame(byte[] payload);

    /// <summary>
    /// Reads one complete framed message from the network stream.
    /// </summary>
    /// <param name="stream">Network stream to read from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Raw message bytes (frame header/footer removed) or null on EOF.</returns>
    Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken = default);
}
