using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MeldeZo.Helper.Engine;
using MeldeZo.Protocol;

namespace MeldeZo.Helper;

// One run of the helper: the relay connection, the handshake with the pinned
// console, and the sealed link that carries the console's requests.
public sealed class SupportSession
{
    private const long MaxQueuedBytes = 64 * 1024 * 1024;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private readonly HelperOptions _options;
    private readonly Guid _id = Guid.NewGuid();
    private readonly HelperHandshake _handshake;
    private FrameSocket? _socket;
    private SecureLink? _link;
    private bool _approved;
    private volatile bool _ending;

    public SupportSession(HelperOptions options)
    {
        _options = options;
        _handshake = new HelperHandshake(_id);
        Requests = new RequestHandler(new BackupStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeZo", "Backups")));
    }

    public RequestHandler Requests { get; }
    public ClientState State { get; private set; }
    public string Code { get; private set; } = "";

    /// <summary>
    /// Raised on the session's own threads whenever State or Code changes.
    /// </summary>
    public event Action? Changed;

    private ClientState Settled => _link == null ? ClientState.WaitingForOwner : _approved ? ClientState.Connected : ClientState.ShowingCode;

    public async Task RunAsync()
    {
        try
        {
            SetState(ClientState.Connecting);
            await ConnectAsync().ConfigureAwait(false);
            _ = PingAsync();
            while (!_ending)
            {
                var frame = await _socket!.ReceiveAsync(() => Limits.MaxFrame, Limits.IdleTimeout).ConfigureAwait(false);
                if (_ending || !(frame == null ? await ReconnectAsync().ConfigureAwait(false) : Handle(frame))) return;
            }
        }
        // A reply not signed by the pinned console, or a frame that fails authentication.
        catch (CryptographicException) { }
        finally
        {
            _socket?.Abort();
            _handshake.Dispose();
            SetState(ClientState.Ended);
        }
    }

    /// <summary>Says bye over the link and closes the connection.</summary>
    public async Task EndAsync()
    {
        if (_ending) return;
        _ending = true;
        try { _link?.Send(new JsonMap { ["type"] = MessageTypes.Bye }.ToBytes()); }
        catch (InvalidOperationException) { }
        if (_socket != null) await _socket.CloseAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
    }

    private async Task ConnectAsync()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(_options.RelayUrl), default).ConfigureAwait(false);
        _socket = new FrameSocket(socket, MaxQueuedBytes);
        await _socket.SendAsync(RelayFrame.MakeFor(RelayKind.Attach, _id)).ConfigureAwait(false);
    }

    private async Task<bool> ReconnectAsync()
    {
        _link?.Suspend();
        SetState(ClientState.Reconnecting);
        var deadline = DateTime.UtcNow + _options.ResumeWindow;
        while (!_ending && DateTime.UtcNow < deadline)
        {
            try
            {
                await ConnectAsync().ConfigureAwait(false);
                _link?.BeginResume();
                SetState(Settled);
                return true;
            }
            catch (WebSocketException) { }
            await Task.Delay(RetryDelay).ConfigureAwait(false);
        }
        return false;
    }

    private async Task PingAsync()
    {
        while (!_ending)
        {
            await Task.Delay(Limits.PingInterval).ConfigureAwait(false);
            _socket?.TrySend(RelayFrame.Make(RelayKind.Ping));
        }
    }

    /// <summary>Handles one relay frame; false ends the session.</summary>
    private bool Handle(byte[] frame)
    {
        switch (RelayFrame.KindOf(frame))
        {
            case RelayKind.ConsoleOffline:
                _link?.Suspend();
                SetState(ClientState.WaitingForOwner);
                break;
            case RelayKind.ConsoleOnline:
                if (_link == null) _ = _socket!.SendAsync(RelayFrame.Make(RelayKind.Data, _handshake.Hello()));
                else _link.BeginResume();
                SetState(Settled);
                break;
            case RelayKind.Ping:
                _ = _socket!.SendAsync(RelayFrame.Make(RelayKind.Pong));
                break;
            case RelayKind.Close:
                return false;
            case RelayKind.Data:
                var payload = RelayFrame.Payload(frame);
                switch ((LinkFrame)payload.FirstOrDefault())
                {
                    case LinkFrame.Reply when _link == null:
                        var secrets = _handshake.Complete(payload, _options.ConsolePublicKey);
                        _link = new SecureLink(secrets.HelperToConsole, secrets.ConsoleToHelper,
                            sealedFrame => _socket?.TrySend(RelayFrame.Make(RelayKind.Data, sealedFrame)), Deliver);
                        Code = secrets.Code;
                        SetState(ClientState.ShowingCode);
                        break;
                    case LinkFrame.Data or LinkFrame.Ack or LinkFrame.Resume or LinkFrame.ResumeReply:
                        _link?.Handle(payload);
                        break;
                    case LinkFrame.UnknownSession:
                        return false;
                }
                break;
        }
        return true;
    }

    private void Deliver(byte[] message)
    {
        var map = JsonMap.Parse(message);
        switch (map.Text("type"))
        {
            case MessageTypes.Approved:
                _approved = true;
                SetState(ClientState.Connected);
                var info = SystemInfo.Collect();
                info["type"] = MessageTypes.Info;
                _link!.Send(info.ToBytes());
                break;
            case MessageTypes.Bye:
                _ending = true;
                break;
            case MessageTypes.Request when _approved:
                _ = AnswerAsync(map);
                break;
        }
    }

    private async Task AnswerAsync(JsonMap request) =>
        _link!.Send((await Requests.HandleAsync(request).ConfigureAwait(false)).ToBytes());

    private void SetState(ClientState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
