using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaHost;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MT5TVNinja.Tests
{
    /// The platform and the bridge as NinjaHost starts them, shared by every test (the server is static
    /// and its port fixed), stopped after them.
    public sealed class BridgeFixture : IDisposable
    {
        private readonly TradovateApi api;

        public BridgeFixture()
        {
            Bridge.LogFrom = Bridge.Log().Length;
            Platform.Create();
            api = TradovateApi.Start(Platform.Tradovate);
            CopyTrading.Install();
            MT5TVBridgeServer.Start();
        }

        public void Dispose()
        {
            MT5TVBridgeServer.Stop();
            api.Stop();
        }
    }

    [CollectionDefinition("bridge")]
    public sealed class BridgeCollection : ICollectionFixture<BridgeFixture> { }

    /// What the tests call the bridge and the platform with.
    internal static class Bridge
    {
        internal const string Origin = "http://127.0.0.1:12345";
        private static readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + MT5TVBridgeServer.Port) };

        internal static HttpResponseMessage Send(HttpMethod method, string path, string body = null, string origin = Origin)
        {
            var request = new HttpRequestMessage(method, path);
            if (origin != null) request.Headers.Add("Origin", origin);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return client.SendAsync(request).Result;
        }

        internal static JObject Json(HttpResponseMessage response) { return JObject.Parse(response.Content.ReadAsStringAsync().Result); }

        internal static JObject Get(string path) { return Json(Send(HttpMethod.Get, "/api/v1/" + path)); }

        /// A trading POST; `fields` is the body without its braces, the account first.
        internal static JObject Post(string route, string account, string fields = "")
        {
            return Json(Send(HttpMethod.Post, "/api/v1/trading/" + route, "{\"accountId\":\"" + account + "\"" + (fields == "" ? "" : "," + fields) + "}"));
        }

        internal static bool Wait(Func<bool> condition, int ms = 5000)
        {
            for (var until = DateTime.Now.AddMilliseconds(ms); DateTime.Now < until; Thread.Sleep(20))
                if (condition()) return true;
            return condition();
        }

        /// Epoch milliseconds of a wall-clock time, the way the market-data routes count.
        internal static long WallMs(DateTime t) { return (long)(DateTime.SpecifyKind(t, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        /// A dated contract `quarters` after the front one, so that each test keeps its own prices and ticks.
        internal static Instrument Contract(string root, int quarters)
        {
            DateTime front = MT5TVBridgeServer.ResolveInstrument(root).Expiry;
            return Instrument.GetInstrument(root + " " + front.AddMonths(3 * quarters).ToString("MM-yy", CultureInfo.InvariantCulture), true);
        }

        internal static void Trade(Instrument i, double price, long volume = 1) { TickStore.Trade(i, price, price - i.MasterInstrument.TickSize, price + i.MasterInstrument.TickSize, volume); }

        internal static Connection ConnectionNamed(string name) { lock (Connection.Connections) return Connection.Connections.First(c => c.Options.Name == name); }

        /// A simulated account of the test's own: 50,000 and a 0.50 commission a contract.
        internal static Account NewAccount(string name) { return new Account(name, ConnectionNamed("Simulated Data Feed"), 50000, new Commission(0.50)); }

        /// Where this run's part of the log file starts.
        internal static int LogFrom;

        /// What the bridge logged during this run.
        internal static string Log()
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MT5TV_Ninja", "ninja-bridge.log");
            if (!System.IO.File.Exists(path)) return "";
            // Shared for writing, so that the bridge's own appends never fail while a test reads.
            using (var reader = new System.IO.StreamReader(new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                return reader.ReadToEnd().Substring(LogFrom);
        }
    }

    /// A WebSocket client of the bridge, with the origin of the browser client.
    internal sealed class WsClient : IDisposable
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();

        /// The id the bridge's welcome gave this client.
        internal readonly string Id;

        internal WsClient()
        {
            ws.Options.SetRequestHeader("Origin", Bridge.Origin);
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + MT5TVBridgeServer.Port + "/"), CancellationToken.None).Wait();
            Id = (string)Next("welcome")["clientId"];
        }

        internal void Send(string json) { ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }

        private Task<string> pending;

        /// The next message, or null when none comes within `ms`.
        internal JObject Receive(int ms = 3000)
        {
            pending = pending ?? ReceiveText();
            if (!pending.Wait(ms)) return null;
            string text = pending.Result;
            pending = null;
            return JObject.Parse(text);
        }

        /// The next message of the type, skipping others.
        internal JObject Next(string type, int ms = 3000)
        {
            for (JObject m; (m = Receive(ms)) != null;)
                if ((string)m["type"] == type) return m;
            return null;
        }

        private async Task<string> ReceiveText()
        {
            var buffer = new byte[65536];
            var sb = new StringBuilder();
            WebSocketReceiveResult r;
            do { r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); sb.Append(Encoding.UTF8.GetString(buffer, 0, r.Count)); }
            while (!r.EndOfMessage);
            return sb.ToString();
        }

        /// Subscribes and trades on the contract until its first window arrives (the feed skips what
        /// comes before its request has answered); returns that window.
        internal JObject SubscribeLive(Instrument contract, double price)
        {
            Send("{\"type\":\"subscribe\",\"symbol\":\"" + contract.FullName + "\"}");
            for (int i = 0; i < 50; i++)
            {
                Bridge.Trade(contract, price);
                JObject m = Next("tick", 200);
                if (m != null) return m;
            }
            return null;
        }

        public void Dispose() { ws.Dispose(); }
    }
}
