using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MeldeZo.Protocol;
using Xunit;

namespace MeldeZo.Tests;

public class HandshakeTests
{
    private static readonly Guid Session = Guid.NewGuid();

    [Fact]
    public void BothSidesDeriveTheSameCodeAndKeys()
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var helper = new HelperHandshake(Session);
        var (reply, console) = ConsoleHandshake.Respond(Session, helper.Hello(), identity);
        var secrets = helper.Complete(reply, Keys.Export(identity.ExportParameters(false)));
        Assert.Matches("^[0-9]{6}$", secrets.Code);
        Assert.Equal(console.Code, secrets.Code);
        Assert.Equal(console.HelperToConsole, secrets.HelperToConsole);
        Assert.Equal(console.ConsoleToHelper, secrets.ConsoleToHelper);
        Assert.NotEqual(secrets.HelperToConsole, secrets.ConsoleToHelper);
    }

    [Fact]
    public void AReplyFromAnotherKeyOrMalformedIsRefused()
    {
        using var pinned = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var helper = new HelperHandshake(Session);
        var (reply, _) = ConsoleHandshake.Respond(Session, helper.Hello(), other);
        var pin = Keys.Export(pinned.ExportParameters(false));
        Assert.Throws<CryptographicException>(() => helper.Complete(reply, pin));
        // The same reply for another session id fails too.
        var (otherSession, _) = ConsoleHandshake.Respond(Guid.NewGuid(), helper.Hello(), pinned);
        Assert.Throws<CryptographicException>(() => helper.Complete(otherSession, pin));
        Assert.Throws<CryptographicException>(() => helper.Complete(reply[..^1], pin));
        Assert.Throws<CryptographicException>(() => ConsoleHandshake.Respond(Session, helper.Hello()[1..], pinned));
    }
}

public class SecureLinkTests
{
    // Two links back to back; frames wait in a queue so that a link is never re-entered while it transmits.
    private sealed class Pair
    {
        public readonly Queue<(SecureLink To, byte[] Frame)> Wire = new();
        public readonly List<string> AtB = new();
        public readonly SecureLink A, B;

        public Pair()
        {
            byte[] ab = Keys.Random(64), ba = Keys.Random(64);
            A = new SecureLink(ab, ba, f => Wire.Enqueue((B!, f)), _ => { });
            B = new SecureLink(ba, ab, f => Wire.Enqueue((A, f)), m => AtB.Add(Encoding.UTF8.GetString(m)));
        }

        public void Flush() { while (Wire.Count > 0) { var (to, frame) = Wire.Dequeue(); to.Handle(frame); } }
    }

    [Fact]
    public void DeliversInOrder()
    {
        var pair = new Pair();
        foreach (var m in new[] { "1", "2", "3" }) pair.A.Send(Encoding.UTF8.GetBytes(m));
        pair.Flush();
        Assert.Equal(new[] { "1", "2", "3" }, pair.AtB);
    }

    [Fact]
    public void ARepeatIsAcknowledgedButNotRedelivered()
    {
        var pair = new Pair();
        pair.A.Send(Encoding.UTF8.GetBytes("once"));
        var (_, frame) = pair.Wire.Dequeue();
        pair.B.Handle(frame);
        pair.B.Handle(frame);
        Assert.Equal(new[] { "once" }, pair.AtB);
        Assert.Equal(2, pair.Wire.Count);
        Assert.All(pair.Wire, w => Assert.Equal((byte)LinkFrame.Ack, w.Frame[0]));
    }

    [Fact]
    public void ResumeResendsWhatIsUnacknowledged()
    {
        var pair = new Pair();
        pair.A.Send(Encoding.UTF8.GetBytes("before"));
        pair.Wire.Clear();   // lost with the connection
        pair.A.Suspend();
        pair.A.Send(Encoding.UTF8.GetBytes("while down"));
        Assert.Empty(pair.Wire);
        pair.A.BeginResume();
        pair.Flush();
        Assert.Equal(new[] { "before", "while down" }, pair.AtB);
        pair.A.Send(Encoding.UTF8.GetBytes("after"));
        pair.Flush();
        Assert.Equal("after", pair.AtB[2]);
    }

    [Fact]
    public void ATamperedFrameIsRefused()
    {
        var pair = new Pair();
        pair.A.Send(Encoding.UTF8.GetBytes("hello"));
        var (_, frame) = pair.Wire.Dequeue();
        frame[30] ^= 1;
        Assert.Throws<CryptographicException>(() => pair.B.Handle(frame));
        Assert.Throws<CryptographicException>(() => pair.B.Handle(frame[..8]));
        Assert.Empty(pair.AtB);
        Assert.Empty(pair.Wire);
    }
}

public class RelayFrameTests
{
    [Fact]
    public void SessionEnvelopeRoundTrips()
    {
        var id = Guid.NewGuid();
        var frame = RelayFrame.MakeFor(RelayKind.Data, id, new byte[] { 9, 8 });
        Assert.Equal(RelayKind.Data, RelayFrame.KindOf(frame));
        Assert.True(RelayFrame.TrySession(frame, out var session, out var payload));
        Assert.Equal(id, session);
        Assert.Equal(new byte[] { 9, 8 }, payload);
        Assert.False(RelayFrame.TrySession(frame[..16], out _, out _));
        Assert.Equal(default, RelayFrame.KindOf(Array.Empty<byte>()));
    }
}

public class FrameSocketTests
{
    [Fact]
    public async Task CarriesAFrameWholeAndClosesOnOneTooLarge()
    {
        var (server, client) = await Loopback.ConnectAsync();
        var big = Keys.Random(100_000);
        Assert.True(client.TrySend(big));
        Assert.Equal(big, await server.ReceiveAsync(() => Limits.MaxFrame, Limits.IdleTimeout));
        Assert.True(await client.SendAsync(big));
        Assert.Null(await server.ReceiveAsync(() => 50_000, Limits.IdleTimeout));
        Assert.False(server.TrySend(new byte[1]));
    }
}

public static class Loopback
{
    public static (HttpListener Listener, string Url) Listen()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return (listener, $"ws://127.0.0.1:{port}/");
    }

    public static async Task<FrameSocket> AcceptAsync(HttpListener listener) =>
        new FrameSocket((await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket, Limits.MaxFrame * 4L);

    public static async Task<(FrameSocket Server, FrameSocket Client)> ConnectAsync()
    {
        var (listener, url) = Listen();
        var accepted = AcceptAsync(listener);
        var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri(url), default);
        return (await accepted, new FrameSocket(client, Limits.MaxFrame * 4L));
    }
}
