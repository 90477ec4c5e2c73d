using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MeldeZo.Helper;
using MeldeZo.Protocol;
using Xunit;

namespace MeldeZo.Tests;

// The session against a relay played by the test, up to the code and through a reconnect; the
// sealed messages after that are JSON, which does not load on .NET 10.
public class SessionTests
{
    private static async Task<byte[]> Next(FrameSocket relay) =>
        await relay.ReceiveAsync(() => Limits.MaxFrame, TimeSpan.FromSeconds(10)) ?? throw new InvalidOperationException("Closed.");

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
    }

    private static async Task<(SupportSession, Task, FrameSocket, List<ClientState>, Guid, HttpListener)> Start(ECDsa pinned)
    {
        var (listener, url) = Loopback.Listen();
        var session = new SupportSession(new HelperOptions { RelayUrl = url, ConsolePublicKey = Keys.Export(pinned.ExportParameters(false)) });
        var states = new List<ClientState>();
        session.Changed += () => { lock (states) states.Add(session.State); };
        var run = session.RunAsync();
        var relay = await Loopback.AcceptAsync(listener);
        var attach = await Next(relay);
        Assert.Equal(RelayKind.Attach, RelayFrame.KindOf(attach));
        Assert.True(RelayFrame.TrySession(attach, out var id, out _));
        return (session, run, relay, states, id, listener);
    }

    [Fact]
    public async Task AttachesAndShowsTheCodeOfThePinnedConsole()
    {
        using var console = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (session, run, relay, states, id, listener) = await Start(console);
        relay.TrySend(RelayFrame.Make(RelayKind.Ping));
        Assert.Equal(RelayKind.Pong, RelayFrame.KindOf(await Next(relay)));
        relay.TrySend(RelayFrame.Make(RelayKind.ConsoleOffline));
        relay.TrySend(RelayFrame.Make(RelayKind.ConsoleOnline));
        var hello = await Next(relay);
        Assert.Equal(RelayKind.Data, RelayFrame.KindOf(hello));
        var (reply, secrets) = ConsoleHandshake.Respond(id, RelayFrame.Payload(hello), console);
        relay.TrySend(RelayFrame.Make(RelayKind.Data, reply));
        await Until(() => session.State == ClientState.ShowingCode);
        Assert.Equal(secrets.Code, session.Code);
        // A lost connection: the session attaches again under the same id and resumes the link.
        await relay.CloseAsync(TimeSpan.Zero);
        var again = await Loopback.AcceptAsync(listener);
        Assert.True(RelayFrame.TrySession(await Next(again), out var sameId, out _));
        Assert.Equal(id, sameId);
        Assert.Equal((byte)LinkFrame.Resume, RelayFrame.Payload(await Next(again))[0]);
        again.TrySend(RelayFrame.Make(RelayKind.Close));
        await run;
        Assert.Equal(new[] { ClientState.Connecting, ClientState.WaitingForOwner, ClientState.WaitingForOwner, ClientState.ShowingCode,
            ClientState.Reconnecting, ClientState.ShowingCode, ClientState.Ended }, states);
    }

    [Fact]
    public async Task AReplyNotFromThePinnedConsoleEndsTheSession()
    {
        using var pinned = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (session, run, relay, _, id, _) = await Start(pinned);
        relay.TrySend(RelayFrame.Make(RelayKind.ConsoleOnline));
        var (reply, _) = ConsoleHandshake.Respond(id, RelayFrame.Payload(await Next(relay)), other);
        relay.TrySend(RelayFrame.Make(RelayKind.Data, reply));
        await run;
        Assert.Equal((ClientState.Ended, ""), (session.State, session.Code));
    }
}
