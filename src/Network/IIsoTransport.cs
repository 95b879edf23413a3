using GalmeVik.Network.Client;

namespace GalmeVik.Network;

/// <summary>
/// Abstracts the underlying whole-message transport so the view models can drive
/// different transports without duplicating send/receive/trace logic.
/// Framing is intentionally NOT part of this contract.
/// </summary>
public interface IIsoTransport
{
    /// <summary>Fires with each complete, de-framed inbound message body.</summary>
    event Action<byte[]>? MessageReceived;

    /// <summary>Sends a single complete message body; frames/encodes as per transport.</summary>
    Task SendAsync(byte[] payload, CancellationToken ct = default);

    /// <summary>True when ready to send.</summary>
    bool IsReady { get; }

    /// <summary>Short one-line description, e.g. "127.0.0.1:54322".</summary>
    string Description { get; }
}
