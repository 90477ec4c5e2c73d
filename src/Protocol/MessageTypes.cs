/*
 * String constants naming the protocol's message types, from request to bye.
 */
namespace MeldeZo.Protocol;

public static class MessageTypes
{
    public const string Request = "request";
    public const string Response = "response";
    public const string Info = "info";
    public const string Approved = "approved";
    public const string Bye = "bye";
}
