namespace MeldeZo.Protocol;

// Frame codes and labels are part of the wire protocol.
public enum LinkFrame : byte
{
    /// <summary>
    /// Explicit values with none at zero, so a default byte is no frame.
    /// </summary>
    Hello = 1, Reply = 2, Data = 3, Ack = 4, Resume = 5, ResumeReply = 6, UnknownSession = 7,
}

public static class Labels
{
    /// <summary>
    /// Exact strings: editing any character, including the version suffix, changes the label.
    /// </summary>
    public const string RelayAuth = "MeldeZo relay auth v1";
    public const string Handshake = "MeldeZo handshake v1";
    public const string ConsoleReply = "MeldeZo console reply v1";
    public const string SessionKeys = "MeldeZo session keys v1";
}
