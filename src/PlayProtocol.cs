namespace Fenvator.Shared.Protocol;

/// <summary>
/// What the launcher's game relay and the account service's play socket agree on. The account
/// service builds this same file.
/// </summary>
internal static class PlayProtocol
{
    /// <summary>The WebSocket subprotocol that both sides name in the handshake.</summary>
    internal const string SubProtocol = "fenvator.play.v1";

    /// <summary>
    /// The join ticket travels in this handshake header. A missing, unknown, expired or used ticket
    /// is refused with 401 before the upgrade.
    /// </summary>
    internal const string TicketHeader = "X-Fenvator-Join-Ticket";

    /// <summary>
    /// Each binary message carries exactly one UDP datagram of 1 to this many bytes; a larger
    /// message ends the connection with MessageTooBig.
    /// </summary>
    internal const int MaximumDatagram = 4096;
}
