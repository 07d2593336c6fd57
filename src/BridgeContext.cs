#region Using declarations
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// One request/response pair as the bridge's Handle sees it, whichever server accepted it: HttpListener
    /// (<see cref="FromListener"/>) or the add-on's own <see cref="RawHttpServer"/>.
    internal sealed class BridgeContext
    {
        public readonly BridgeRequest Request;
        public readonly BridgeResponse Response;
        private readonly Func<Task<WebSocket>> acceptWebSocket;

        internal BridgeContext(BridgeRequest request, BridgeResponse response, Func<Task<WebSocket>> acceptWebSocket)
        {
            Request = request;
            Response = response;
            this.acceptWebSocket = acceptWebSocket;
        }

        /// Answers the upgrade and returns the socket; only for a request whose IsWebSocketRequest is true.
        internal Task<WebSocket> AcceptWebSocketAsync()
        {
            return acceptWebSocket();
        }

        internal static BridgeContext FromListener(HttpListenerContext ctx)
        {
            var r = ctx.Request;
            var request = new BridgeRequest
            {
                Url = r.Url,
                HttpMethod = r.HttpMethod,
                Headers = r.Headers,
                QueryString = r.QueryString,
                InputStream = r.InputStream,
                IsWebSocketRequest = r.IsWebSocketRequest,
            };
            // The buffered answer is copied to the HttpListenerResponse in one go when the handler ends it.
            var response = new BridgeResponse((res, body) =>
            {
                var lr = ctx.Response;
                lr.StatusCode = res.StatusCode;
                foreach (string name in res.Headers)
                    lr.Headers[name] = res.Headers[name];
                if (res.ContentType != null)
                    lr.ContentType = res.ContentType;
                // No body (the 204 preflight) leaves Content-Length unset, as a bare Close() did.
                if (body.Length > 0)
                {
                    lr.ContentLength64 = body.Length;
                    lr.OutputStream.Write(body, 0, body.Length);
                }
                lr.Close();
            }, () => ctx.Response.Abort());
            return new BridgeContext(request, response, async () => (await ctx.AcceptWebSocketAsync(null)).WebSocket);
        }
    }

    /// The request side, filled by the server that accepted it.
    internal sealed class BridgeRequest
    {
        public Uri Url;
        public string HttpMethod;
        public NameValueCollection Headers = new NameValueCollection();       // case-insensitive names
        public NameValueCollection QueryString = new NameValueCollection();   // url-decoded
        public Stream InputStream = Stream.Null;
        public bool IsWebSocketRequest;
    }

    /// The response side. The body is buffered; closing OutputStream, or Close(), ends the response and hands status,
    /// headers and body once to the server that accepted the request.
    internal sealed class BridgeResponse
    {
        public int StatusCode = 200;
        public readonly NameValueCollection Headers = new NameValueCollection();
        public string ContentType;
        public long ContentLength64;     // informational: the buffered body's real length is what goes out
        public readonly Stream OutputStream;

        private readonly Action<BridgeResponse, byte[]> commit;
        private readonly Action abort;
        private int done;                 // 1 once committed or aborted: the response ends only once

        internal BridgeResponse(Action<BridgeResponse, byte[]> commit, Action abort)
        {
            this.commit = commit;
            this.abort = abort;
            OutputStream = new BodyStream(this);
        }

        /// Ends the response (with whatever body was written, none for the 204 preflight).
        public void Close()
        {
            OutputStream.Close();
        }

        /// Drops the connection without a proper answer.
        public void Abort()
        {
            if (Interlocked.Exchange(ref done, 1) == 0)
                abort();
        }

        private void Commit(byte[] body)
        {
            if (Interlocked.Exchange(ref done, 1) == 0)
                commit(this, body);
        }

        private sealed class BodyStream : MemoryStream
        {
            private readonly BridgeResponse owner;

            public BodyStream(BridgeResponse owner) { this.owner = owner; }

            protected override void Dispose(bool disposing)
            {
                // The bytes are taken before the stream is closed; a second Close does nothing.
                byte[] body = disposing && CanRead ? ToArray() : null;
                base.Dispose(disposing);
                if (body != null)
                    owner.Commit(body);
            }
        }
    }
}
