/*
 * Serves HTTP/1.1 and WebSocket on the loopback address for the bridge. A background accept thread
 * takes each TCP connection, records it in a shared lock-guarded set and hands it to ServeAsync on
 * the thread pool. ServeAsync parses the head and a Content-Length body into a BridgeRequest,
 * pairs it with a BridgeResponse and calls the handler. Committing that response writes the answer
 * and drops the connection. For an upgrade request, the handler can instead call
 * AcceptWebSocketAsync, which writes 101 and wraps the same stream in RawWebSocket. Stop clears
 * running before stopping the listener, then closes every connection still in the set.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// The add-on's own HTTP/1.1 + WebSocket server on 127.0.0.1, for where HttpListener can't serve WebSockets
    /// (Wine, Mono). One request per connection (Connection: close); a WebSocket upgrade keeps its connection.
    internal sealed class RawHttpServer
    {
        /// <summary>
        /// A head that fills all 65536 bytes without a blank line gets 400.
        /// </summary>
        private const int MaxHead = 64 * 1024;   // request line + headers
        /// <summary>
        /// The fixed key suffix RFC 6455 appends to Sec-WebSocket-Key before hashing it for
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly int port;
        private readonly Action<BridgeContext> handler;
        /// <summary>
        /// Shared by the accept thread, every serving task and Stop, so every touch is under lock
        /// on the set itself; Drop removes entries as connections end.
        /// </summary>
        private readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();   // open ones, dropped by Stop
        private TcpListener listener;
        private Thread acceptThread;
        /// <summary>
        /// Written by Stop on one thread and read by the accept loop on another, hence volatile.
        /// </summary>
        private volatile bool running;

        internal RawHttpServer(int port, Action<BridgeContext> handler)
        {
            this.port = port;
            this.handler = handler;
        }

        internal void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MT5TV-RawHttp" };
            acceptThread.Start();
        }

        internal void Stop()
        {
            // Cleared first, so the accept loop treats the exception from listener.Stop as shutdown.
            running = false;
            try { listener?.Stop(); } catch { }
            TcpClient[] open;
            lock (connections) { open = new TcpClient[connections.Count]; connections.CopyTo(open); connections.Clear(); }
            foreach (var c in open) { try { c.Close(); } catch { } }
        }

        /// <summary>
        /// Runs on the background thread started by Start until running is cleared.
        /// </summary>
        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                // An accept error while still running is skipped and the loop waits for the next
                // client.
                try { client = listener.AcceptTcpClient(); }
                catch { if (!running) break; continue; }
                lock (connections)
                {
                    // A connection accepted while Stop runs is closed here, not left open.
                    if (!running) { try { client.Close(); } catch { } break; }
                    connections.Add(client);
                }
                // Not awaited, so a slow client never holds up accepting; ServeAsync catches its
                // own exceptions and drops the connection.
                Task.Run(() => ServeAsync(client));
            }
        }

        /// <summary>
        /// May run more than once for one client, e.g. from WriteResponse's finally and from an
        /// abort; a later call finds nothing to remove.
        /// </summary>
        private void Drop(TcpClient client)
        {
            lock (connections) connections.Remove(client);
            try { client.Close(); } catch { }
        }

        // ----------------------------------------------------------------- one request

        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();

                // The head runs up to the first blank line; what was read past it is the start of the body.
                var buf = new byte[MaxHead];
                int len = 0, headEnd = -1;
                // Scans for CRLFCRLF after each read until the head is complete.
                while (headEnd < 0)
                {
                    if (len == buf.Length) { await SendErrorAsync(client, stream, 400); return; }
                    int n = await stream.ReadAsync(buf, len, buf.Length - len);
                    // The peer closed before finishing the head, so there is no one to answer.
                    if (n == 0) { Drop(client); return; }
                    // Rescans the last 3 old bytes so a terminator split across reads is found: a
                    // read ending "\r\n\r" at len 100 and a next one starting "\n" gives from 97,
                    // headEnd 97.
                    int from = Math.Max(0, len - 3);
                    len += n;
                    for (int i = from; i + 3 < len; i++)
                        if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n') { headEnd = i; break; }
                }

                // headEnd stops before the blank line, so lines[0] is the request line and every
                // later line is a non-empty header line.
                string[] lines = Encoding.UTF8.GetString(buf, 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Split on single spaces, so a request line with doubled spaces has more than
                // three parts and gets 400.
                string[] first = lines[0].Split(' ');
                Uri url = null;
                // Origin-form targets only ("/path?query"); the Url carries the address we listen on.
                if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal) || !first[1].StartsWith("/", StringComparison.Ordinal)
                    || !Uri.TryCreate("http://127.0.0.1:" + port + first[1], UriKind.Absolute, out url))
                { await SendErrorAsync(client, stream, 400); return; }
                // The Url uses the listening address and port, not the Host header; QueryString
                // comes from the escaped query of that Url.
                var request = new BridgeRequest { Url = url, HttpMethod = first[0], QueryString = ParseQuery(url.Query) };
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    // A line with no colon, or one starting with a colon, rejects the whole
                    // request.
                    if (colon <= 0) { await SendErrorAsync(client, stream, 400); return; }
                    // Add keeps repeated names, and the indexer then returns them comma-joined, so
                    // two Content-Length: 5 lines read as "5,5" and fail the parse below.
                    request.Headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
                }

                // Content-Length bodies only; a chunked upload gets 411 Length Required.
                if (request.Headers["Transfer-Encoding"] != null) { await SendErrorAsync(client, stream, 411); return; }
                long bodyLength = 0;
                string cl = request.Headers["Content-Length"];
                // NumberStyles.None refuses signs and spaces, so "-1" or " 5" gets 400; lengths
                // over int.MaxValue are refused because the body is one array with int offsets.
                if (cl != null && (!long.TryParse(cl, NumberStyles.None, CultureInfo.InvariantCulture, out bodyLength) || bodyLength > int.MaxValue))
                { await SendErrorAsync(client, stream, 400); return; }
                // curl holds back a large body until it sees 100 Continue (or a second has passed).
                if (bodyLength > 0 && string.Equals(request.Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
                    await WriteAsciiAsync(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[bodyLength];
                // Body bytes already read with the head: len 300 and headEnd 200 leave 96;
                // Content-Length 50 takes 50 and ignores the rest, while 500 takes 96 and reads
                // 404 more.
                int have = (int)Math.Min(len - (headEnd + 4), bodyLength);
                Buffer.BlockCopy(buf, headEnd + 4, body, 0, have);
                // A client that hangs up mid-body raises EndOfStreamException, an IOException, so
                // the catch below drops it without a log line.
                await ReadExactAsync(stream, body, have, body.Length - have, CancellationToken.None);
                request.InputStream = new MemoryStream(body, false);

                // Needs Upgrade: websocket, a non-empty key and version exactly "13"; anything
                // else is treated as an ordinary request.
                request.IsWebSocketRequest = string.Equals(request.Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(request.Headers["Sec-WebSocket-Key"])
                    && request.Headers["Sec-WebSocket-Version"] == "13";

                bool headRequest = request.HttpMethod == "HEAD";
                // For HEAD the body is withheld, but its length still goes into Content-Length,
                // matching what GET would send. The commit closure runs at most once per response,
                // and the abort closure drops the connection without an answer.
                var response = new BridgeResponse((res, b) => WriteResponse(client, stream, res, headRequest ? null : b, b.Length), () => Drop(client));
                // A WebSocket request's connection stays open for AcceptWebSocketAsync, which the handler starts
                // without waiting for it.
                handler(new BridgeContext(request, response, () => AcceptWebSocketAsync(client, stream, request)));
            }
            catch (Exception ex)
            {
                // A client that went away (or Stop) isn't worth a log line.
                if (!(ex is IOException || ex is ObjectDisposedException || ex is SocketException))
                    MT5TVLog.Write("raw http FAIL: " + ex.Message);
                Drop(client);
            }
        }

        /// <summary>
        /// "?a=1&amp;flag&amp;b=x+y%21" gives a=1, flag under a null name, and b="x y!"; empty
        /// parts from "&amp;&amp;" or a trailing "&amp;" are skipped.
        /// </summary>
        private static NameValueCollection ParseQuery(string query)
        {
            var qs = new NameValueCollection();
            foreach (string part in query.TrimStart('?').Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                // A bare "flag" is a value with no name, as HttpListener has it.
                string name = eq < 0 ? null : Decode(part.Substring(0, eq));
                qs.Add(name, Decode(eq < 0 ? part : part.Substring(eq + 1)));
            }
            return qs;
        }

        /// <summary>
        /// Plus becomes a space before unescaping, so an encoded plus survives: "a+b%2Bc" gives "a
        /// b+c".
        /// </summary>
        private static string Decode(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        /// Writes the whole response (body null for HEAD) and closes the connection.
        private void WriteResponse(TcpClient client, NetworkStream stream, BridgeResponse res, byte[] body, int length)
        {
            // Runs synchronously on whichever thread closed the BridgeResponse; a write error
            // propagates to that caller after the finally drops the connection.
            try
            {
                var sb = new StringBuilder();
                // The status line's reason text comes from Reason, e.g. 403 gives "Forbidden".
                sb.Append("HTTP/1.1 ").Append(res.StatusCode).Append(' ').Append(Reason(res.StatusCode)).Append("\r\n");
                foreach (string name in res.Headers)
                    sb.Append(name).Append(": ").Append(res.Headers[name]).Append("\r\n");
                if (res.ContentType != null)
                    sb.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
                // 204 and 304 carry neither Content-Length nor a body, even when one was buffered.
                if (res.StatusCode != 204 && res.StatusCode != 304)
                    sb.Append("Content-Length: ").Append(length).Append("\r\n");
                // Every non-upgrade answer ends its connection, so no keep-alive handling is
                // needed.
                sb.Append("Connection: close\r\n\r\n");
                var headBytes = Encoding.UTF8.GetBytes(sb.ToString());
                stream.Write(headBytes, 0, headBytes.Length);
                if (body != null && body.Length > 0 && res.StatusCode != 204 && res.StatusCode != 304)
                    stream.Write(body, 0, body.Length);
            }
            finally { Drop(client); }
        }

        /// <summary>
        /// Used for malformed requests before the handler runs: an empty body, then the connection
        /// is dropped.
        /// </summary>
        private async Task SendErrorAsync(TcpClient client, NetworkStream stream, int status)
        {
            try { await WriteAsciiAsync(stream, "HTTP/1.1 " + status + " " + Reason(status) + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); }
            finally { Drop(client); }
        }

        /// "NotFound" → "Not Found"; a code HttpStatusCode doesn't name gets "Unknown".
        private static string Reason(int status)
        {
            // The lookbehind and lookahead insert a space at each lowercase-to-uppercase boundary:
            // 411 LengthRequired gives "Length Required"; a code with two enum names gets one of
            // them.
            return Enum.IsDefined(typeof(HttpStatusCode), status)
                ? Regex.Replace(((HttpStatusCode)status).ToString(), "(?<=[a-z])(?=[A-Z])", " ")
                : "Unknown";
        }

        private static Task WriteAsciiAsync(Stream stream, string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Keeps reading until count bytes have arrived; count 0 returns at once, and a closed
        /// connection throws EndOfStreamException.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            while (count > 0)
            {
                int n = await stream.ReadAsync(buffer, offset, count, ct);
                if (n == 0) throw new EndOfStreamException("connection closed");
                offset += n;
                count -= n;
            }
        }

        // ----------------------------------------------------------------- WebSocket

        private async Task<WebSocket> AcceptWebSocketAsync(TcpClient client, NetworkStream stream, BridgeRequest request)
        {
            // Guards against upgrading a request that lacks the checked WebSocket headers.
            if (!request.IsWebSocketRequest)
                throw new InvalidOperationException("not a WebSocket request");
            try
            {
                string accept;
                // Sec-WebSocket-Accept is base64 of the SHA-1 of the client key joined with
                // WsGuid, as RFC 6455 requires.
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(request.Headers["Sec-WebSocket-Key"] + WsGuid)));
                await WriteAsciiAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                // The connection stays in the server's set; the socket's drop removes and closes
                // it, and Stop closes it too.
                return new RawWebSocket(stream, () => Drop(client));
            }
            catch { Drop(client); throw; }
        }

        /// Server side of RFC 6455 over the connection's stream: masked frames in, unmasked frames out. One ReceiveAsync and
        /// one SendAsync may run at once; pongs and Close replies sent from ReceiveAsync share the send lock.
        private sealed class RawWebSocket : WebSocket
        {
            /// <summary>
            /// The connection's stream, used by receives, by sends and by replies sent from within
            /// a receive.
            /// </summary>
            private readonly Stream stream;
            private readonly Action drop;          // closes the TCP connection and forgets it in the server
            private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Reused for the 2-byte frame head, the 2-byte length and the 8-byte length, so only
            /// one ReceiveAsync may run at a time.
            /// </summary>
            private readonly byte[] head = new byte[8];
            /// <summary>
            /// Kept across receives because one masked frame may be delivered over several calls.
            /// </summary>
            private readonly byte[] mask = new byte[4];
            // State is derived from these, see State.
            private volatile bool closeSent, closeReceived, aborted, disposed;
            private WebSocketCloseStatus? closeStatus;
            private string closeDescription;
            // Receive side: the data frame being delivered, possibly over several receives.
            private bool inFrame, frameFin, frameMasked;
            /// <summary>
            /// frameLeft counts payload bytes not yet delivered; maskPos is the offset within the
            /// frame, so the mask index stays right across partial reads.
            /// </summary>
            private long frameLeft, maskPos;
            private WebSocketMessageType messageType;
            // Send side: the last send had endOfMessage false, so the next frame is a continuation.
            private bool sendContinues;

            internal RawWebSocket(Stream stream, Action drop)
            {
                this.stream = stream;
                this.drop = drop;
            }

            public override WebSocketCloseStatus? CloseStatus => closeStatus;
            public override string CloseStatusDescription => closeDescription;
            public override string SubProtocol => null;

            /// <summary>
            /// Checked in this order, so a finished close handshake reads Closed even after an
            /// abort, and an abort wins over Dispose.
            /// </summary>
            public override WebSocketState State =>
                closeSent && closeReceived ? WebSocketState.Closed
                : aborted ? WebSocketState.Aborted
                : disposed ? WebSocketState.Closed
                : closeReceived ? WebSocketState.CloseReceived
                : closeSent ? WebSocketState.CloseSent
                : WebSocketState.Open;

            public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            {
                var state = State;
                // CloseSent is allowed so that CloseAsync can keep reading until the peer's Close
                // arrives.
                if (state != WebSocketState.Open && state != WebSocketState.CloseSent)
                    throw new WebSocketException(WebSocketError.InvalidState, "ReceiveAsync in state " + state);
                try
                {
                    while (!inFrame)
                    {
                        await ReadExactAsync(stream, head, 0, 2, cancellationToken);
                        // Byte 0 holds FIN (0x80) and the opcode; byte 1 holds the mask bit and a
                        // 7-bit length, where 126 and 127 announce a 16-bit or 64-bit big-endian
                        // length.
                        int opcode = head[0] & 0x0F;
                        bool fin = (head[0] & 0x80) != 0, masked = (head[1] & 0x80) != 0;
                        long len = head[1] & 0x7F;
                        if (len == 126)
                        {
                            await ReadExactAsync(stream, head, 0, 2, cancellationToken);
                            len = (head[0] << 8) | head[1];
                        }
                        else if (len == 127)
                        {
                            await ReadExactAsync(stream, head, 0, 8, cancellationToken);
                            len = 0;
                            // A length with its top bit set comes out negative and is refused by
                            // the check below.
                            for (int i = 0; i < 8; i++) len = (len << 8) | head[i];
                        }
                        if (masked)
                            await ReadExactAsync(stream, mask, 0, 4, cancellationToken);
                        // Refuses control frames (8 to 10) over 125 bytes or without FIN, opcodes
                        // 3 to 7 and opcodes above 10.
                        if (len < 0 || (opcode >= 8 && (len > 125 || !fin)) || (opcode > 2 && opcode < 8) || opcode > 10)
                            throw new WebSocketException(WebSocketError.HeaderError, "bad frame (opcode " + opcode + ", length " + len + ")");

                        if (opcode >= 8)
                        {
                            // Control frames come whole, possibly between the frames of a message.
                            var payload = new byte[len];
                            await ReadExactAsync(stream, payload, 0, payload.Length, cancellationToken);
                            if (masked)
                                for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
                            // A Close ends this receive with a Close result from OnCloseAsync.
                            if (opcode == 8)
                                return await OnCloseAsync(payload, cancellationToken);
                            if (opcode == 9)
                                await SendFrameAsync(0xA, payload, 0, payload.Length, true, cancellationToken);   // ping → pong, same payload
                            continue;   // a pong needs nothing
                        }
                        // A continuation frame (opcode 0) keeps the type of the message it
                        // continues.
                        if (opcode != 0)
                            messageType = opcode == 1 ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
                        inFrame = true;
                        frameFin = fin;
                        frameMasked = masked;
                        frameLeft = len;
                        maskPos = 0;
                    }

                    // Delivers as much of the frame as the caller's buffer takes.
                    int n = 0;
                    // A 10-byte frame read into a 4-byte buffer comes out as 4, 4 and 2 bytes; an
                    // empty frame or an empty buffer returns a count of 0.
                    if (frameLeft > 0 && buffer.Count > 0)
                    {
                        n = await stream.ReadAsync(buffer.Array, buffer.Offset, (int)Math.Min(frameLeft, buffer.Count), cancellationToken);
                        if (n == 0) throw new EndOfStreamException("connection closed");
                        if (frameMasked)
                            for (int i = 0; i < n; i++) buffer.Array[buffer.Offset + i] ^= mask[(int)((maskPos + i) & 3)];
                        maskPos += n;
                        frameLeft -= n;
                    }
                    if (frameLeft == 0)
                        inFrame = false;
                    // EndOfMessage is true only when the whole frame has been delivered and it
                    // carried FIN.
                    return new WebSocketReceiveResult(n, messageType, !inFrame && frameFin);
                }
                catch (Exception ex)
                {
                    // Any read error or bad frame marks the socket aborted and drops the
                    // connection.
                    throw Fail(ex);
                }
            }

            private async Task<WebSocketReceiveResult> OnCloseAsync(byte[] payload, CancellationToken ct)
            {
                // The first two payload bytes are the big-endian status: 03 E8 gives 1000,
                // NormalClosure; an empty or one-byte payload gives Empty.
                closeStatus = payload.Length >= 2 ? (WebSocketCloseStatus)((payload[0] << 8) | payload[1]) : WebSocketCloseStatus.Empty;
                closeDescription = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : null;
                closeReceived = true;
                // Answers with the same status unless our Close already went out; then the handshake is done both ways.
                // A peer that hung up right after its Close can't take the answer: the Close is reported all the same.
                try { await SendFrameAsync(0x8, ClosePayload(closeStatus, closeDescription), 0, -1, true, ct); } catch { }
                // The TCP connection closes whether or not the reply went out.
                drop();
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, closeStatus, closeDescription);
            }

            public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            {
                var state = State;
                if (state != WebSocketState.Open && state != WebSocketState.CloseReceived)
                    throw new WebSocketException(WebSocketError.InvalidState, "SendAsync in state " + state);
                // After a send with endOfMessage false the frame is a continuation, and
                // messageType is ignored.
                int opcode = sendContinues ? 0 : messageType == WebSocketMessageType.Text ? 1 : 2;
                bool sent;
                try
                {
                    sent = await SendFrameAsync(opcode, buffer.Array, buffer.Offset, buffer.Count, endOfMessage, cancellationToken);
                }
                catch (Exception ex)
                {
                    throw Fail(ex);
                }
                // SendFrameAsync refused the frame because a Close already went out from another
                // call.
                if (!sent)
                    throw new WebSocketException(WebSocketError.InvalidState, "SendAsync after Close");
                // Updated only after a frame was written, so a failed send leaves the message
                // state unchanged.
                sendContinues = !endOfMessage;
            }

            public override async Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            {
                // Quietly does nothing once both Closes have been exchanged or the socket was
                // disposed.
                if (State == WebSocketState.Closed)
                    return;
                try
                {
                    // A second call after our Close went out sends nothing, because SendFrameAsync
                    // refuses it.
                    await SendFrameAsync(0x8, ClosePayload(closeStatus, statusDescription), 0, -1, true, cancellationToken);
                }
                catch (Exception ex)
                {
                    throw Fail(ex);
                }
                // With the peer's Close already in, the handshake is complete both ways, so the
                // connection can go.
                if (closeReceived)
                    drop();
            }

            public override async Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            {
                await CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
                // Waits for the peer's Close, dropping any data that still arrives before it.
                var scratch = new byte[4096];
                // Ends when OnCloseAsync records the peer's Close; a failed read throws out of the
                // loop instead.
                while (State == WebSocketState.CloseSent)
                    await ReceiveAsync(new ArraySegment<byte>(scratch), cancellationToken);
            }

            public override void Abort()
            {
                // A completed handshake keeps reporting Closed rather than Aborted.
                if (State != WebSocketState.Closed)
                    aborted = true;
                drop();
            }

            public override void Dispose()
            {
                // State then reads Closed unless the socket was aborted first.
                disposed = true;
                drop();
            }

            /// A failed read or write ends the connection; the caller sees a WebSocketException.
            private Exception Fail(Exception ex)
            {
                if (State != WebSocketState.Closed)
                    aborted = true;
                drop();
                // A WebSocketException passes through as is; any other error is wrapped as
                // ConnectionClosedPrematurely.
                return ex as WebSocketException ?? new WebSocketException(WebSocketError.ConnectionClosedPrematurely, ex);
            }

            private static byte[] ClosePayload(WebSocketCloseStatus? status, string description)
            {
                // 1005 (Empty) means "no status" and never goes on the wire.
                if (status == null || status == WebSocketCloseStatus.Empty)
                    return new byte[0];
                // Status 1000 with "bye" gives 03 E8 62 79 65: two big-endian status bytes, then
                // the UTF-8 text.
                var text = Encoding.UTF8.GetBytes(description ?? "");
                var payload = new byte[2 + text.Length];
                payload[0] = (byte)((int)status >> 8);
                payload[1] = (byte)status;
                Buffer.BlockCopy(text, 0, payload, 2, text.Length);
                return payload;
            }

            /// Writes one unmasked frame (count -1: the whole array). Returns false, sending nothing, once our Close
            /// has gone out: no frame may follow it.
            private async Task<bool> SendFrameAsync(int opcode, byte[] data, int offset, int count, bool fin, CancellationToken ct)
            {
                if (count < 0) count = data.Length - offset;
                // Holding the lock across building and writing the frame keeps pongs, Close
                // replies and SendAsync frames from interleaving on the wire.
                await sendLock.WaitAsync(ct);
                try
                {
                    if (closeSent)
                        return false;
                    // The length field is chosen by size: 100 bytes fit in the 2-byte head; 300
                    // bytes take 126 then 01 2C; more than 65535 take 127 and 8 bytes.
                    int headLen = count < 126 ? 2 : count <= 0xFFFF ? 4 : 10;
                    var frame = new byte[headLen + count];
                    frame[0] = (byte)((fin ? 0x80 : 0) | opcode);
                    if (headLen == 2)
                        frame[1] = (byte)count;
                    else if (headLen == 4)
                    {
                        frame[1] = 126;
                        frame[2] = (byte)(count >> 8);
                        frame[3] = (byte)count;
                    }
                    else
                    {
                        frame[1] = 127;
                        // The 64-bit length is written big-endian into bytes 2 to 9.
                        for (int i = 0; i < 8; i++) frame[9 - i] = (byte)((long)count >> (8 * i));
                    }
                    Buffer.BlockCopy(data, offset, frame, headLen, count);
                    await stream.WriteAsync(frame, 0, frame.Length, ct);
                    // Set inside the lock after the write, so every later frame sees closeSent and
                    // is refused.
                    if (opcode == 0x8)
                        closeSent = true;
                    return true;
                }
                finally
                {
                    sendLock.Release();
                }
            }
        }
    }
}
