// Stand-in for the Tradovate API: the one call the add-on makes, answered on a loopback port
// from the broker's side of the NinjaTrader stand-in. Start points the adapter's API hosts at it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NinjaTrader.Cbi;

namespace NinjaHost
{
    internal sealed class TradovateApi
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TradovateAdapter adapter;

        private TradovateApi(TradovateAdapter adapter) { this.adapter = adapter; }

        internal static TradovateApi Start(TradovateAdapter adapter)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var api = new TradovateApi(adapter);
            string address = "http://127.0.0.1:" + port + "/";
            api.listener.Prefixes.Add(address);
            api.listener.Start();
            adapter.AuthenticatedUser.ApiHosts.Live = adapter.AuthenticatedUser.ApiHosts.Demo = address;
            new Thread(api.Serve) { IsBackground = true, Name = "Tradovate API stand-in" }.Start();
            return api;
        }

        internal void Stop() { listener.Close(); }

        /// GET /v1/accountRiskStatus/item?id=N with the session's bearer token: {"id":N,"maxNetLiq":…}
        /// with the highest net liquidation the account reached; 401 for another token, 404 otherwise.
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string json = "{}";
                ctx.Response.StatusCode = 404;
                Account account = null;
                if (ctx.Request.Headers["Authorization"] != "Bearer " + adapter.AuthenticatedUser.AccessToken) ctx.Response.StatusCode = 401;
                else if (ctx.Request.Url.AbsolutePath == "/v1/accountRiskStatus/item" && long.TryParse(ctx.Request.QueryString["id"], out long id)
                    && adapter.idAccountMap.TryGetValue(id, out account))
                {
                    ctx.Response.StatusCode = 200;
                    json = "{\"id\":" + id + ",\"maxNetLiq\":" + account.MaxNetLiquidation.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
                }
                byte[] body = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }
    }
}
