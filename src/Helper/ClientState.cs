/*
 * Names the phases of a client connection, from connecting to ended.
 */
namespace MeldeZo.Helper;

public enum ClientState { Connecting, WaitingForOwner, ShowingCode, Connected, Reconnecting, Ended }
