namespace GalmeVik.Network.Client;

/// <summary>
/// Represents the current state of a TCP connection.
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Not connected to any server.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Attempting to establish connection to server.
    /// </summary>
    Connecting,

    /// <summary>
    /// Successfully connected to server.
    /// </summary>
    Connected,

    /// <summary>
    /// Reconnection in progress after connection loss.
    /// </summary>
    Reconnecting,

    /// <summary>
    /// Connection has failed and cannot be established or maintained.
    /// </summary>
    Error
}
