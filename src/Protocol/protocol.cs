/*
 * Carries an end-to-end sealed session over WebSocket frames. FrameSocket moves whole binary
 * messages and sends them through a bounded queue that one background pump drains. The helper's
 * Hello carries a fresh P-256 key. The console answers with its own fresh key and an ECDSA
 * signature over a transcript hash, and both sides feed the ECDH secret and that hash through HMAC
 * and HKDF expand to get two directional keys and a six-digit comparison code. SecureLink then
 * encrypts, authenticates, numbers, acknowledges and retransmits messages with those keys.
 * RelayFrame, JsonMap and Bytes supply the envelope, JSON and byte helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MeldeZo.Protocol
{
    /// <summary>
    /// Callers only enqueue and release a semaphore permit, and the single pump sends frames in
    /// enqueue order, so no caller waits on the socket itself. Receives run directly on the
    /// caller's task. A failure on either path ends in Abort, after which TrySend returns false.
    /// </summary>
    public sealed class FrameSocket : IDisposable
    {
        /// <summary>
        /// Bounds both how long SendAsync waits for headroom and how long the pump waits on any one
        /// frame.
        /// </summary>
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

        private readonly WebSocket _socket;
        private readonly ConcurrentQueue<byte[]> _queue = new ConcurrentQueue<byte[]>();
        private readonly SemaphoreSlim _ready = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly long _maxQueuedBytes;
        /// <summary>
        /// Counts bytes enqueued but not yet fully sent: TrySend adds to it and the pump subtracts
        /// after each send completes.
        /// </summary>
        private long _queuedBytes;
        /// <summary>
        /// Zero while open and 1 once Abort has run; it is only ever set through
        /// Interlocked.Exchange.
        /// </summary>
        private int _closed;

        public FrameSocket(WebSocket socket, long maxQueuedBytes)
        {
            _socket = socket;
            _maxQueuedBytes = maxQueuedBytes;
            // The pump runs until _stop is cancelled or a send throws.
            Task.Run(PumpAsync);
        }

        private bool Closed => Volatile.Read(ref _closed) != 0;

        public bool TrySend(byte[] frame)
        {
            if (Closed) return false;
            // A peer that lets the queue grow past its limit is dropped.
            if (Interlocked.Read(ref _queuedBytes) > _maxQueuedBytes) { Abort(); return false; }
            // The limit is checked before this frame is counted, so one frame may take the total
            // past it. For example, with a limit of 1000 and 900 queued, a 500-byte frame is
            // accepted (total 1400), and the next call aborts.
            Interlocked.Add(ref _queuedBytes, frame.Length);
            _queue.Enqueue(frame);
            // One permit per enqueued frame keeps the pump's wait count in step with the queue
            // length.
            _ready.Release();
            return true;
        }

        /// <summary>Sends a non-discardable control frame, pausing until the queue has headroom.</summary>
        public async Task<bool> SendAsync(byte[] frame)
        {
            // Bounded: a peer that stops reading must not make this call wait forever.
            DateTime deadline = DateTime.UtcNow + SendTimeout;
            // Polls every 10 ms until at most half the limit is queued, so the TrySend below
            // cannot trip the over-limit abort. If the socket closes meanwhile, the loop ends and
            // TrySend returns false.
            while (!Closed && Interlocked.Read(ref _queuedBytes) > _maxQueuedBytes / 2)
            {
                if (DateTime.UtcNow > deadline) { Abort(); return false; }
                await Task.Delay(10).ConfigureAwait(false);
            }
            return TrySend(frame);
        }

        /// <summary>Receives one complete binary message, closing oversized traffic.</summary>
        public async Task<byte[]> ReceiveAsync(Func<int> maxLength, TimeSpan idleTimeout)
        {
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                {
                    // Linking to _stop lets Abort cancel a pending receive as well as the idle
                    // timer.
                    timeout.CancelAfter(idleTimeout);
                    var buffer = new byte[16 * 1024];
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).ConfigureAwait(false);
                            // The check counts the bytes gathered so far plus this fragment. For
                            // example, with a limit of 16384 and 10000 bytes buffered, a 7000-byte
                            // fragment aborts.
                            if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > maxLength())
                            {
                                Abort();
                                return null;
                            }
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        return message.ToArray();
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException ||
                                       ex is IOException || ex is InvalidOperationException)
            {
                Abort();
                return null;
            }
        }

        /// <summary>
        /// Waits up to flushTime for the pump to finish sending what is queued, then sends a close
        /// frame. Whether or not that succeeds, the socket is always aborted at the end.
        /// </summary>
        public async Task CloseAsync(TimeSpan flushTime)
        {
            DateTime deadline = DateTime.UtcNow + flushTime;
            while (!Closed && Interlocked.Read(ref _queuedBytes) > 0 && DateTime.UtcNow < deadline)
                await Task.Delay(10).ConfigureAwait(false);

            // Give the courtesy close its own small bounded window, so a dawdling peer cannot stall teardown.
            if (!Closed)
            {
                try
                {
                    using (var courtesy = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    {
                        // CloseOutputAsync sends this side's close frame without waiting for the
                        // peer's reply.
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", courtesy.Token).ConfigureAwait(false);
                        // A close the remote half ignores still gets through once the socket is torn down below.
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }
                catch (Exception) { }
            }
            Abort();
        }

        public void Abort()
        {
            // Only the first caller gets past the exchange, so repeated or concurrent calls are
            // harmless.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            // A blocking close can sit on the socket's close handshake for seconds; tear down off the calling thread.
            Task.Run(() => {
                // Cancelling _stop ends the pump's wait and any receive or send linked to it.
                try { _stop.Cancel(); } catch (Exception) { }
                try { _socket.Abort(); } catch (Exception) { }
            });
        }

        /// <summary>
        /// Waits for a permit, dequeues one frame and sends it as a single binary message. Any
        /// exception, including the cancellation raised by Abort, ends the loop with Abort. That
        /// second Abort does nothing once _closed is set.
        /// </summary>
        private async Task PumpAsync()
        {
            try
            {
                while (true)
                {
                    await _ready.WaitAsync(_stop.Token).ConfigureAwait(false);
                    // A permit with no frame behind it is skipped.
                    if (!_queue.TryDequeue(out byte[] frame)) continue;
                    // Each frame arms its own deadline, so one peer that stops reading cannot stall the pump forever.
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                    {
                        timeout.CancelAfter(SendTimeout);
                        await _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary,
                            true, timeout.Token).ConfigureAwait(false);
                        // Subtracting only after the send completes keeps the bytes on the wire
                        // counted, which is what CloseAsync waits to reach zero.
                        Interlocked.Add(ref _queuedBytes, -frame.Length);
                    }
                }
            }
            catch (Exception) { Abort(); }
        }

        /// <summary>
        /// Disposing does not flush; queued frames are dropped.
        /// </summary>
        public void Dispose() { Abort(); }
    }

    /// <summary>P-256 helpers.</summary>
    public static class Keys
    {
        public const int PublicLength = 64;     // x || y
        public const int SignatureLength = 64;  // r || s, raw form

        /// <summary>
        /// Gives 64 bytes: X then Y, each 32 bytes on P-256.
        /// </summary>
        public static byte[] Export(ECParameters p) => Bytes.Concat(p.Q.X, p.Q.Y);

        public static ECParameters Import(byte[] raw)
        {
            if (raw.Length != PublicLength) throw new CryptographicException("Bad public key length.");
            return new ECParameters {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Bytes.Slice(raw, 0, 32), Y = Bytes.Slice(raw, 32, 32) }
            };
        }

        /// <summary>
        /// Fills the buffer from the cryptographic random generator.
        /// </summary>
        public static byte[] Random(int count)
        {
            byte[] b = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>Bytes for signing, labelled so a handshake signature can never be replayed as a content signature.</summary>
        public static byte[] Labelled(string label, byte[] data) => Bytes.Concat(Encoding.ASCII.GetBytes(label), new byte[] { 0 }, data);

        /// <summary>
        /// Expects the signature in the 64-byte r||s form, which is what ECDsa.SignData gives by
        /// default. A key that is not 64 bytes throws from Import before any check runs.
        /// </summary>
        public static bool Verify(byte[] publicKey, string label, byte[] data, byte[] signature)
        {
            using (var ecdsa = ECDsa.Create(Import(publicKey)))
                return ecdsa.VerifyData(Labelled(label, data), signature, HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Returns 64 bytes for P-256, matching the SignatureLength that Complete checks in the
        /// reply.
        /// </summary>
        public static byte[] Sign(ECDsa key, string label, byte[] data)
            => key.SignData(Labelled(label, data), HashAlgorithmName.SHA256);
    }

    /// <summary>Session secrets derived from the two handshake messages.</summary>
    public sealed class SessionSecrets
    {
        public byte[] HelperToConsole { get; private set; } = Array.Empty<byte>();
        public byte[] ConsoleToHelper { get; private set; } = Array.Empty<byte>();
        public string Code { get; private set; } = "";

        /// <summary>
        /// Hashes the session id and both public keys, always in helper-then-console order, so both
        /// sides get the same 32 bytes and the keys are tied to this session.
        /// </summary>
        internal static byte[] Transcript(Guid session, byte[] helperKey, byte[] consoleKey)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Keys.Labelled(Labels.Handshake, Bytes.Concat(session.ToByteArray(), helperKey, consoleKey)));
        }

        /// <summary>
        /// The transcript serves as the HMAC key over the ECDH shared secret, giving a 32-byte
        /// master. Expand stretches it to 136 bytes: helper-to-console key, console-to-helper key,
        /// then 8 bytes for the code.
        /// </summary>
        internal static SessionSecrets Derive(ECDiffieHellman own, byte[] peerKey, byte[] transcript)
        {
            using (var peer = ECDiffieHellman.Create(Keys.Import(peerKey)))
            {
                byte[] master = own.DeriveKeyFromHmac(peer.PublicKey, HashAlgorithmName.SHA256, transcript);
                // 64+64 (directional keys) + 8 bytes for the short comparison code - no separate pass needed.
                byte[] expanded = Expand(master, Encoding.ASCII.GetBytes(Labels.SessionKeys), 2 * SecureLink.KeyLength + 8);
                // Reads bytes 128 to 135 big-endian. For example, 12,345,678,901 modulo 1,000,000
                // is 678,901, giving "678901", and 42 gives "000042".
                ulong codeValue = Bytes.ToUInt64(expanded, 2 * SecureLink.KeyLength);
                return new SessionSecrets {
                    HelperToConsole = Bytes.Slice(expanded, 0, SecureLink.KeyLength),
                    ConsoleToHelper = Bytes.Slice(expanded, SecureLink.KeyLength, SecureLink.KeyLength),
                    Code = (codeValue % 1000000UL).ToString("D6")
                };
            }
        }

        /// <summary>HKDF-SHA256 expand (RFC 5869).</summary>
        public static byte[] Expand(byte[] prk, byte[] info, int length)
        {
            // Each block is HMAC(prk, previous block || info || counter), and the blocks are
            // joined and cut to length. For 136 bytes the loop runs five times, taking 32, 32, 32,
            // 32 and then 8 bytes.
            using (var hmac = new HMACSHA256(prk))
            {
                var output = new byte[length];
                byte[] block = Array.Empty<byte>();
                int produced = 0;
                byte counter = 1;
                while (produced < length)
                {
                    block = hmac.ComputeHash(Bytes.Concat(block, info, new[] { counter }));
                    int take = Math.Min(block.Length, length - produced);
                    Buffer.BlockCopy(block, 0, output, produced, take);
                    produced += take;
                    counter++;
                }
                return output;
            }
        }
    }

    public sealed class HelperHandshake : IDisposable
    {
        /// <summary>
        /// Each handshake instance uses a fresh key pair that lives only as long as the instance.
        /// </summary>
        private readonly ECDiffieHellman _own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        private readonly byte[] _ownPublic;
        private readonly Guid _session;

        public HelperHandshake(Guid session) { _session = session; _ownPublic = Keys.Export(_own.ExportParameters(false)); }

        /// <summary>Message one: 0x01 || public key.</summary>
        public byte[] Hello() => Bytes.Concat(new[] { (byte)LinkFrame.Hello }, _ownPublic);

        /// <summary>Checks the console's signed reply against the pinned key and returns the secrets.</summary>
        public SessionSecrets Complete(byte[] reply, byte[] consoleIdentity)
        {
            // A valid reply is exactly 129 bytes: type byte, 64-byte console key, 64-byte
            // signature.
            if (reply.Length != 1 + Keys.PublicLength + Keys.SignatureLength || reply[0] != (byte)LinkFrame.Reply)
                throw new CryptographicException("Malformed handshake reply.");
            var consoleKey = Bytes.Slice(reply, 1, Keys.PublicLength);
            var signature = Bytes.Slice(reply, 1 + Keys.PublicLength, Keys.SignatureLength);
            var transcript = SessionSecrets.Transcript(_session, _ownPublic, consoleKey);

            // The signature must come from the pinned identity key passed in. Secrets are derived
            // only after it passes.
            if (!Keys.Verify(consoleIdentity, Labels.ConsoleReply, transcript, signature))
                throw new CryptographicException("The reply was not signed by the expected Console.");

            return SessionSecrets.Derive(_own, consoleKey, transcript);
        }

        public void Dispose() => _own.Dispose();
    }

    public static class ConsoleHandshake
    {
        /// <summary>Builds the console's view from the helper's hello, and its signed reply.</summary>
        public static (byte[] Reply, SessionSecrets Secrets) Respond(Guid session, byte[] hello, ECDsa identity)
        {
            // A valid hello is exactly 65 bytes: type byte and the helper's 64-byte key.
            if (hello.Length != 1 + Keys.PublicLength || hello[0] != (byte)LinkFrame.Hello) throw new CryptographicException("Malformed handshake hello.");
            var helperKey = Bytes.Slice(hello, 1, Keys.PublicLength);

            // The console's key pair is used for this one derivation and disposed with the using
            // block.
            using (var own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                byte[] ownPublic = Keys.Export(own.ExportParameters(false));
                byte[] transcript = SessionSecrets.Transcript(session, helperKey, ownPublic);
                SessionSecrets secrets = SessionSecrets.Derive(own, helperKey, transcript);
                byte[] signature = Keys.Sign(identity, Labels.ConsoleReply, transcript);
                return (Bytes.Concat(new[] { (byte)LinkFrame.Reply }, ownPublic, signature), secrets);
            }
        }
    }

    /// <summary>A JSON object with typed accessors.</summary>
    public sealed class JsonMap : Dictionary<string, object>
    {
        /// <summary>
        /// Returns null when the key is absent or its value is null. Other values are formatted
        /// with the invariant culture.
        /// </summary>
        public string Text(string key) => TryGetValue(key, out object v) && v != null ? System.Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        public string Required(string key) => Text(key) is string s && s.Length > 0 ? s : throw new ArgumentException("Missing value: " + key);
        /// <summary>
        /// Falls back only when the key is absent or null. A value that cannot be converted throws.
        /// </summary>
        public long Number(string key, long fallback) => TryGetValue(key, out object v) && v != null ? System.Convert.ToInt64(v, CultureInfo.InvariantCulture) : fallback;
        /// <summary>
        /// True only for a stored boolean true; a missing key or any other type gives false.
        /// </summary>
        public bool Flag(string key) => TryGetValue(key, out object v) && v is bool b && b;
        /// <summary>
        /// A missing key or a value of the wrong type gives a fresh empty map that is not stored,
        /// so writes to it are lost.
        /// </summary>
        public JsonMap Map(string key) => TryGetValue(key, out object v) && v is JsonMap m ? m : new JsonMap();
        public List<object> Items(string key) => TryGetValue(key, out object v) && v is List<object> l ? l : new List<object>();

        /// <summary>
        /// Raises the serializer's length cap to 8 Mi characters.
        /// </summary>
        private static JavaScriptSerializer Serializer() => new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 8 };
        public byte[] ToBytes() => Encoding.UTF8.GetBytes(Serializer().Serialize(this));
        /// <summary>
        /// The text is decoded as UTF-8, and anything other than a top-level object throws
        /// FormatException.
        /// </summary>
        public static JsonMap Parse(byte[] data) => Convert(Serializer().DeserializeObject(Encoding.UTF8.GetString(data))) as JsonMap
            ?? throw new FormatException("Expected a JSON object.");

        /// <summary>Turns the serializer's Dictionary/object[] into the JsonMap/List model.</summary>
        private static object Convert(object v)
        {
            switch (v)
            {
                // Nested objects and arrays are converted recursively, so the typed accessors work
                // at every depth.
                case Dictionary<string, object> d: { var m = new JsonMap(); foreach (var kv in d) m[kv.Key] = Convert(kv.Value); return m; }
                case object[] a: { var l = new List<object>(); foreach (object x in a) l.Add(Convert(x)); return l; }
                default: return v;
            }
        }
    }

    /// <summary>The sealed link: numbered, acknowledged and resumable. Data carries a per-direction sequence number;
    /// Ack names the high-water mark; a Resume names what the sender has received and the reply says what the other
    /// side has received, so the two sides retransmit exactly what is still unacknowledged.</summary>
    public sealed class SecureLink
    {
        /// <summary>
        /// Each directional key holds a 32-byte AES key followed by a 32-byte HMAC key.
        /// </summary>
        public const int KeyLength = 64;

        private const int HeaderLength = 9;   // type byte + 8-byte big-endian sequence
        private const int TagLength = 32;
        private const int IvLength = 16;
        private const long MaxUnackedBytes = 64 * 1024 * 1024;

        private readonly byte[] _sendEnc, _sendMac, _recvEnc, _recvMac;
        /// <summary>
        /// Sealed frames in sequence order, kept until the peer acknowledges them, so a resume can
        /// resend them unchanged.
        /// </summary>
        private readonly Queue<KeyValuePair<ulong, byte[]>> _unacked = new Queue<KeyValuePair<ulong, byte[]>>();
        private readonly Action<byte[]> _transmit;
        private readonly Action<byte[]> _deliver;
        private readonly object _gate = new object();
        private long _unackedBytes;
        /// <summary>
        /// Both start at zero, so the first sequence sent is 1. _lastReceived is the highest number
        /// delivered in order.
        /// </summary>
        private ulong _lastSent, _lastReceived;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first gap always sends a Resume.
        /// </summary>
        private DateTime _lastGapResume;
        private bool _up = true;

        public SecureLink(byte[] sendKey, byte[] receiveKey, Action<byte[]> transmit, Action<byte[]> deliver)
        {
            _sendEnc = Bytes.Slice(sendKey, 0, KeyLength / 2);
            _sendMac = Bytes.Slice(sendKey, KeyLength / 2, KeyLength / 2);
            _recvEnc = Bytes.Slice(receiveKey, 0, KeyLength / 2);
            _recvMac = Bytes.Slice(receiveKey, KeyLength / 2, KeyLength / 2);
            _transmit = transmit;
            _deliver = deliver;
        }

        /// <summary>Queues a message. While the link is down it is simply held for the resume, which retransmits it.</summary>
        public void Send(byte[] message)
        {
            lock (_gate)
            {
                // Checked before the new frame is counted, so the total can pass the limit by one
                // frame.
                if (_unackedBytes > MaxUnackedBytes) throw new InvalidOperationException("Too much unsent data.");
                ulong seq = ++_lastSent;
                // Numbering, sealing, queuing and transmitting all happen under the lock, so the
                // wire order matches the sequence order.
                byte[] frame = Seal(seq, message);
                _unacked.Enqueue(new KeyValuePair<ulong, byte[]>(seq, frame));
                _unackedBytes += frame.Length;
                if (_up) _transmit(frame);
            }
        }

        /// <summary>
        /// Only stops live transmission; Send keeps numbering and queuing frames.
        /// </summary>
        public void Suspend() { lock (_gate) { _up = false; } }

        /// <summary>Opens a fresh resume attempt.</summary>
        public void BeginResume()
        {
            // Tells the peer how much has been received in order. The peer answers with a
            // ResumeReply and its own retransmits. This side goes back up only when that reply
            // reaches Retransmit.
            lock (_gate) _transmit(Counter(LinkFrame.Resume, _lastReceived));
        }

        /// <summary>Processes one frame read from the wire.</summary>
        public void Handle(byte[] frame)
        {
            // For Data frames the number is the sequence. For Ack, Resume and ResumeReply it is
            // the highest number the sender has received.
            if (frame.Length < HeaderLength) throw new CryptographicException("Short frame.");
            var type = (LinkFrame)frame[0];
            ulong number = Bytes.ToUInt64(frame, 1);
            switch (type)
            {
                case LinkFrame.Data:
                {
                    // Authentication and decryption run before any state changes, so a frame with
                    // a bad tag throws and leaves the counters untouched.
                    byte[] message = Open(frame);
                    lock (_gate)
                    {
                        // For example, with _lastReceived at 5, frame 8 is dropped and Resume(5)
                        // is sent, after which the peer resends from 6.
                        if (number > _lastReceived + 1)
                        {
                            // A gap: ask the peer to resend, at most once a second.
                            if (DateTime.UtcNow - _lastGapResume >= TimeSpan.FromSeconds(1))
                            {
                                _lastGapResume = DateTime.UtcNow;
                                _transmit(Counter(LinkFrame.Resume, _lastReceived));
                            }
                            break;
                        }
                        // With _lastReceived at 5, frame 6 moves it to 6, is acknowledged and is
                        // delivered. Frame 4 only triggers another Ack(5).
                        bool fresh = number == _lastReceived + 1;  // a retransmit duplicate is acknowledged but not redelivered
                        if (fresh) _lastReceived = number;
                        _transmit(Counter(LinkFrame.Ack, _lastReceived));
                        if (!fresh) break;
                    }
                    // Delivery runs after the lock is released, so handing a message on does not
                    // hold up Send or other frame handling.
                    _deliver(message);
                    break;
                }
                case LinkFrame.Ack:
                    lock (_gate) Trim(number);
                    break;
                case LinkFrame.Resume:
                    lock (_gate)
                    {
                        // The reply reports what this side has received, then this side resends
                        // everything the peer is missing.
                        _transmit(Counter(LinkFrame.ResumeReply, _lastReceived));
                        Retransmit(number);
                    }
                    break;
                case LinkFrame.ResumeReply:
                    lock (_gate) Retransmit(number);
                    break;
            }
        }

        /// <summary>
        /// Drops what the peer already has, marks the link up again, and resends every remaining
        /// frame in order.
        /// </summary>
        private void Retransmit(ulong peerHas)
        {
            Trim(peerHas);
            _up = true;
            foreach (var f in _unacked) _transmit(f.Value);
        }

        private void Trim(ulong upTo)
        {
            // For example, with _lastSent at 10, an Ack(12) trims nothing.
            if (upTo > _lastSent) return;  // refuse to trim past anything actually sent
            while (_unacked.Count > 0 && _unacked.Peek().Key <= upTo) _unackedBytes -= _unacked.Dequeue().Value.Length;
        }

        /// <summary>
        /// Nine bytes: the type, then the value as a big-endian number.
        /// </summary>
        private static byte[] Counter(LinkFrame type, ulong value) => Bytes.Concat(new[] { (byte)type }, Bytes.FromUInt64(value));

        // Encrypt-then-MAC; the header rides in the MAC, and the sequence in the header.
        private byte[] Seal(ulong seq, byte[] message)
        {
            // Each frame gets a fresh random IV.
            using (var aes = NewAes(_sendEnc, Keys.Random(IvLength)))
            using (var enc = aes.CreateEncryptor())
            {
                // Layout is type, sequence, IV and ciphertext, then a 32-byte tag over all of
                // those. For example, a 20-byte message pads to 32 bytes of ciphertext, giving
                // 9+16+32+32 = 89 bytes.
                byte[] body = Bytes.Concat(Counter(LinkFrame.Data, seq), aes.IV, enc.TransformFinalBlock(message, 0, message.Length));
                using (var hmac = new HMACSHA256(_sendMac)) return Bytes.Concat(body, hmac.ComputeHash(body));
            }
        }

        private byte[] Open(byte[] frame)
        {
            int bodyLength = frame.Length - TagLength;
            // The smallest valid body is 41 bytes: header, IV and one padded block.
            if (bodyLength < HeaderLength + IvLength + 16) throw new CryptographicException("Short frame.");
            using (var hmac = new HMACSHA256(_recvMac))
            {
                // The tag is compared in constant time before any decryption, so tampered or
                // wrongly keyed frames never reach the cipher.
                if (!Bytes.FixedTimeEquals(hmac.ComputeHash(frame, 0, bodyLength), Bytes.Slice(frame, bodyLength, TagLength)))
                    throw new CryptographicException("Message failed authentication.");
                using (var aes = NewAes(_recvEnc, Bytes.Slice(frame, HeaderLength, IvLength)))
                using (var dec = aes.CreateDecryptor()) { int skip = HeaderLength + IvLength; return dec.TransformFinalBlock(frame, skip, bodyLength - skip); }
            }
        }

        /// <summary>
        /// The caller disposes the returned instance. The 32-byte keys make this AES-256.
        /// </summary>
        private static Aes NewAes(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }
    }

    /// <summary>Shared framing limits.</summary>
    public static class Limits
    {
        public const int MaxFrame = 1 << 20;
        public const int MaxUnapprovedFrame = 16 * 1024;
        public const int MaxUnapprovedTotal = 128 * 1024;
        public static readonly TimeSpan ResumeWindow = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan ApprovalWindow = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45);
    }

    /// <summary>The byte-level envelope between the relay and each endpoint.</summary>
    public static class RelayFrame
    {
        public const int IdLength = 16;

        public static byte[] Make(RelayKind kind, byte[] payload = null) => Bytes.Concat(new[] { (byte)kind }, payload ?? Array.Empty<byte>());
        public static byte[] MakeFor(RelayKind kind, Guid session, byte[] payload = null) => Bytes.Concat(new[] { (byte)kind }, session.ToByteArray(), payload ?? Array.Empty<byte>());
        /// <summary>
        /// An empty frame reads as the enum's default value, 0.
        /// </summary>
        public static RelayKind KindOf(byte[] frame) => frame.Length == 0 ? default(RelayKind) : (RelayKind)frame[0];
        public static byte[] Payload(byte[] frame) => Bytes.Slice(frame, 1, frame.Length - 1);

        public static bool TrySession(byte[] frame, out Guid session, out byte[] payload)
        {
            session = Guid.Empty;
            payload = Array.Empty<byte>();
            // A frame needs at least 17 bytes: the kind byte and the 16-byte session id. The
            // payload may be empty.
            if (frame.Length < 1 + IdLength) return false;
            session = new Guid(Bytes.Slice(frame, 1, IdLength));
            payload = Bytes.Slice(frame, 1 + IdLength, frame.Length - 1 - IdLength);
            return true;
        }
    }

    public static class Bytes
    {
        /// <summary>
        /// Copies count bytes starting at offset into a new array.
        /// </summary>
        public static byte[] Slice(byte[] source, int offset, int count) { byte[] b = new byte[count]; Buffer.BlockCopy(source, offset, b, 0, count); return b; }
        public static byte[] Concat(params byte[][] parts)
        {
            int total = 0; foreach (byte[] p in parts) total += p.Length;
            byte[] b = new byte[total]; int at = 0;
            foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, b, at, p.Length); at += p.Length; }
            return b;
        }

        public static byte[] FromUInt64(ulong value)
        {
            byte[] b = new byte[8];
            // Big-endian: for example, 258 becomes 00 00 00 00 00 00 01 02.
            for (int i = 7; i >= 0; i--) { b[i] = (byte)value; value >>= 8; }
            return b;
        }

        public static ulong ToUInt64(byte[] source, int offset)
        {
            ulong value = 0;
            // Reverses FromUInt64, reading eight bytes starting at offset.
            for (int i = 0; i < 8; i++) value = (value << 8) | source[offset + i];
            return value;
        }

        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            // For equal lengths, every byte is always compared, so the time taken does not show
            // where the first difference lies.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
