namespace MeldeZo.Protocol;

// Fixed codes, deliberately independent of declaration order: reordering or
// inserting a member must never change what an already-deployed build reads off
// the wire.
public enum RelayKind : byte
{
    /// <summary>
    /// No member is zero, so a default byte is no valid kind.
    /// </summary>
    Attach = 1, Data = 2, Detach = 3, Close = 4, Approve = 5,
    ConsoleOnline = 6, ConsoleOffline = 7,
    AuthChallenge = 8, AuthResponse = 9, AuthOk = 10,
    Ping = 11, Pong = 12,
}
