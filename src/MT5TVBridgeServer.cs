#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// HTTP + WebSocket bridge for a browser charting client. Listens on 127.0.0.1:12544, away from the TradingView bridge
    /// ports (12345/12346), so the two never fight over a port. Serves version, symbols, history, delta, prints, volume at
    /// price, account + positions and the trading routes, and pushes live trade windows over a websocket. Routes with no
    /// equivalent here (depth/ladder, session profile) are not implemented.
    internal static class MT5TVBridgeServer
    {
        internal const int Port = 12544;

        private static HttpListener listener;
        private static RawHttpServer rawServer;       // own HTTP+WS server, used on Wine (IsWine → UseRawHttp)
        private static Thread acceptThread;
        private static volatile bool running;
        private static bool connectionHooked;
        private static readonly List<WsClient> clients = new List<WsClient>();
        private static readonly Dictionary<string, MdSub> mdSubs = new Dictionary<string, MdSub>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] AllowedOrigins = new[] { "http://127.0.0.1:12345", "http://localhost:12345" };
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Coalesces trading pushes: NT can burst several connection/order updates, and one refresh per burst is enough.
        private static int tradingNudgePending;
        private static readonly Timer tradingNudgeTimer = new Timer(_ =>
        {
            // Pending is cleared before the push, so a nudge that arrives during the push
            // schedules a new one instead of being lost.
            Interlocked.Exchange(ref tradingNudgePending, 0);
            PushToAll("{\"type\":\"trading\"}");
        }, null, Timeout.Infinite, Timeout.Infinite);

        private sealed class WsClient
        {
            public WebSocket Socket;
            public string Id;
            public volatile string Symbol;   // none until the client subscribes to one
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        /// One shared market-data feed per symbol: a BarsRequest with a 1-Tick series delivers every individual trade (not the
        /// aggregated bar), so the pushed window carries a real buy/sell split instead of plain volume.
        private sealed class MdSub
        {
            public Instrument Instrument;
            public BarsRequest Ticks;
            public EventHandler<BarsUpdateEventArgs> TickHandler;
            public EventHandler<MarketDataEventArgs> Handler;
            public int RefCount;
            public bool Ready;           // skip the ticks the initial request loads until it has completed
            public int LastPushMs;
            public int LastIndex = -1;
            public double WinOpen, WinHigh, WinLow;
            public double WinVolume, WinDelta, WinBuy, WinSell;
            public int WinTicks;
            public double LastPrice;
            public int LastSign;          // last non-zero trade direction, for quote-rule ticks without an ask/bid
            public double LastBid, LastAsk;
            public Timer FlushTimer;   // deferred flush so a throttled window still gets pushed
            // A trade's time is the local clock shifted by the measured gap between the provider's Last timestamps and this
            // machine's clock — handles a data provider in another timezone without needing to configure one.
            public DateTime LastTime;
            public long MdOffsetTicks;
            public bool HasMdOffset;
            public DateTime WinTime;
            public readonly StringBuilder WinPrints = new StringBuilder();  // every individual trade since the last flush
        }

        private sealed class DeltaRow
        {
            public long Time;
            public double Delta, DeltaHigh, DeltaLow;
            public double Buy, Sell, Volume;
            public int Ticks;
        }

        internal static void Start()
        {
            // A second Start while running does nothing. After a failed Start, running stays
            // false, so it can be retried.
            if (running)
                return;
            try
            {
                // On Wine, serve HTTP + WebSocket from our own raw listener instead of HttpListener.
                if (MT5TVWine.UseRawHttp)
                {
                    // The raw server calls the same Handle, so routing and auth are identical on
                    // both paths.
                    rawServer = new RawHttpServer(Port, ctx => Handle(ctx));
                    rawServer.Start();
                    running = true;
                    MT5TVLog.Write($"bridge server started on 127.0.0.1:{Port} (own HTTP/WebSocket server{(MT5TVWine.IsWine ? ", Wine" : "")})");
                    // Hook NT's connection state so market data is rebuilt whenever a connection comes (back) up.
                    HookConnectionStatus();
                    return;
                }
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Prefixes.Add($"http://localhost:{Port}/");
                listener.Start();
                running = true;
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MT5TV-Bridge" };
                acceptThread.Start();
                MT5TVLog.Write($"bridge server started on 127.0.0.1:{Port}");
                HookConnectionStatus();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write($"bridge Start FAIL (is port {Port} already taken by another bridge?): " + ex.Message);
            }
        }

        /// Hooks <see cref="Connection.ConnectionStatusUpdate"/> once — fires on every broker/data connection's
        /// transitions. The handler logs, rebuilds market data on a fresh connect and nudges the trading push.
        private static void HookConnectionStatus()
        {
            if (connectionHooked)
                return;
            try
            {
                Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;
                connectionHooked = true;
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("ConnectionStatusUpdate hook: " + ex.Message);
            }
        }

        private static void UnhookConnectionStatus()
        {
            if (!connectionHooked)
                return;
            try
            {
                Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
            }
            catch
            {
            }
            connectionHooked = false;
        }

        private static void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            try
            {
                string name = "";
                try { name = e.Connection != null && e.Connection.Options != null ? e.Connection.Options.Name : ""; } catch { }
                MT5TVLog.Write($"NinjaTrader connection \"{name}\": {e.PreviousStatus} -> {e.Status} (prices {e.PreviousPriceStatus} -> {e.PriceStatus})"
                    + (string.IsNullOrEmpty(e.NativeError) ? "" : " · " + e.NativeError));
                // Handles subscribed while a connection was down can keep serving frozen prices after it is back, so rebuild
                // every active symbol's subscription the moment a connection (re)establishes.
                if (e.Status == ConnectionStatus.Connected && e.PreviousStatus != ConnectionStatus.Connected)
                    RecreateAllMd($"connection \"{name}\" connected");
                NudgeTrading();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("OnConnectionStatusUpdate: " + ex.Message);
            }
        }

        internal static void Stop()
        {
            // Cleared first, so the accept loop treats the exception from listener.Stop as
            // shutdown and exits.
            running = false;
            UnhookConnectionStatus();
            MT5TVTrading.Unhook();
            try { listener?.Stop(); listener?.Close(); } catch { }
            listener = null;
            try { rawServer?.Stop(); } catch { }
            rawServer = null;
            lock (mdSubs)
            { foreach (var sub in mdSubs.Values) DisposeSub(sub); mdSubs.Clear(); }
            lock (clients)
            {
                foreach (var c in clients) { try { c.Socket?.Abort(); c.Socket?.Dispose(); } catch { } }
                clients.Clear();
            }
            MT5TVLog.Write("bridge server stopped");
        }

        // ----------------------------------------------------------------- accept loop

        private static void AcceptLoop()
        {
            while (running)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { if (!running) break; continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(BridgeContext.FromListener(ctx)));
            }
        }

        // ----------------------------------------------------------------- routing

        private static void Handle(BridgeContext ctx)
        {
            try
            {
                // The trailing slash is dropped, so "/api/v1/version/" also matches. A bare "/"
                // becomes "" and gets the 404.
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');

                // The auth check wraps the WebSocket upgrade too: that's where the push feed flows.
                if (!MT5TVPlatformAuth.Allow(ctx.Request, path, AllowedOrigins))
                {
                    // CORS headers go out before the rejection, so a browser page can read the
                    // rejection status instead of seeing an opaque failure.
                    ApplyCors(ctx);
                    MT5TVPlatformAuth.Reject(ctx);
                    return;
                }

                if (ctx.Request.IsWebSocketRequest)
                {
                    // Fire-and-forget: the socket lives on its own task while this pool thread
                    // returns.
                    _ = HandleWebSocket(ctx);
                    return;
                }
                ApplyCors(ctx);
                // Preflights get 204 with CORS headers and no body.
                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                if (path.StartsWith("/api/v1/trading/", StringComparison.Ordinal))
                {
                    var body = MT5TVTrading.Handle(ctx, path.Substring("/api/v1/trading/".Length), out int status);
                    ctx.Response.StatusCode = status;
                    WriteJson(ctx, body);
                    return;
                }

                string json;
                switch (path)
                {
                    case "/api/v1/version": json = BuildVersion(); break;
                    case "/api/v1/symbols": json = BuildSymbols(); break;
                    case "/api/v1/account": json = BuildAccount(); break;
                    case "/api/v1/positions": json = BuildPositions(); break;
                    case "/api/v1/history": json = BuildHistory(ctx); break;
                    case "/api/v1/delta": json = BuildDelta(ctx); break;
                    case "/api/v1/prints": json = BuildPrints(ctx); break;
                    case "/api/v1/vap": json = BuildVap(ctx); break;
                    case "/api/v1/ticks": json = BuildTicksEmpty(ctx); break;   // not implemented — answers with an empty tick set
                    case "/api/v1/sessions": json = "{\"s\":\"ok\",\"sessions\":[]}"; break;   // none of the session-profile variants is implemented
                    default: ctx.Response.StatusCode = 404; json = "{\"s\":\"error\",\"reason\":\"not-found\"}"; break;
                }
                WriteJson(ctx, json);
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("Handle FAIL: " + ex.Message);
                try { ctx.Response.Abort(); } catch { }
            }
        }

        /// Echoes back only the allowed origins and plain loopback; any other origin gets the first allowed origin instead.
        /// Always echoing a single origin (never a comma-separated list) is what lets a credentialed in-browser request through.
        private static void ApplyCors(BridgeContext ctx)
        {
            string origin = ctx.Request.Headers["Origin"];
            // The header always holds exactly one origin. An origin not on the list gets the first
            // allowed origin, which the browser then doesn't match.
            string allow = origin != null && (AllowedOrigins.Contains(origin) || IsLoopbackOrigin(origin)) ? origin : AllowedOrigins[0];
            var h = ctx.Response.Headers;
            h["Access-Control-Allow-Origin"] = allow;
            h["Vary"] = "Origin";
            h["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            h["Access-Control-Allow-Headers"] = "Content-Type, Authorization, X-TP-License";
            if (ctx.Request.Headers["Access-Control-Request-Private-Network"] == "true")
                h["Access-Control-Allow-Private-Network"] = "true";
        }

        internal static bool IsLoopbackOrigin(string origin)
        {
            try { var u = new Uri(origin); return (u.Scheme == "http" || u.Scheme == "https") && (u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host == "::1" || u.Host == "[::1]"); }
            catch { return false; }
        }

        internal static void WriteJson(BridgeContext ctx, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        // ----------------------------------------------------------------- REST builders

        private static string BuildVersion()
        {
            // The client gates its panels off `capabilities`.
            return "{" +
                "\"dll\":\"2.5.0.0\"," +
                "\"ea\":\"\"," +
                "\"protocol\":1," +
                "\"capabilities\":[\"version\",\"symbols\",\"history\",\"history-range\",\"account\",\"positions\",\"trading\",\"oco\",\"ws\",\"origin-allowlist\",\"private-network-access\",\"bar-open-time\",\"tick-volume\",\"delta\",\"prints\",\"vap\",\"bracket-ticks\",\"break-even\",\"platform-auth\",\"executions-history\",\"connections\"]," +
                "\"barTime\":\"open\"," +
                "\"eaReported\":false," +
                "\"eaProtocol\":0," +
                "\"eaCapabilities\":null," +
                "\"eaBuild\":\"\"," +
                "\"build\":\"NinjaBridge 2.13.14.0 (Wine: own HTTP server)\"," +
                "\"product\":\"ninjabridge\"," +
                "\"productVersion\":\"2.13.14.0\"," +
                "\"origins\":[]" +
                "}";
        }

        private static string BuildSymbols()
        {
            var sb = new StringBuilder("{\"s\":\"ok\",\"symbols\":[");

            // Curated: each carries a full-size price and the tick VALUE (tickSize × pointValue), so P&L, dollar risk and
            // position size are computed from the real money value of one tick.
            var curated = new List<(string Id, string Name, string Category, string Exchange, double Price, int Decimals, double Tick, double TickValue, int ContractSize)>
            {
                ("MNQ", "Micro E-mini Nasdaq-100", "indices", "CME", 21000, 2, 0.25, 0.5, 2),
                ("MES", "Micro E-mini S&P 500", "indices", "CME", 5600, 2, 0.25, 1.25, 5),
                ("M2K", "Micro E-mini Russell 2000", "indices", "CME", 2200, 2, 0.1, 0.5, 5),
                ("MYM", "Micro E-mini Dow", "indices", "CBOT", 40000, 0, 1.0, 0.5, 1),
                ("MGC", "Micro Gold", "commodity", "COMEX", 2400, 1, 0.1, 1, 10),
                ("MCL", "Micro Crude Oil", "commodity", "NYMEX", 75, 2, 0.01, 1, 100),
                ("NQ", "E-mini Nasdaq-100", "indices", "CME", 21000, 2, 0.25, 5, 20),
                ("ES", "E-mini S&P 500", "indices", "CME", 5600, 2, 0.25, 12.5, 50),
            };

            // Current contract ("MM-yy") per futures root, reported as `contract`.
            var contracts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Then every futures master instrument this NinjaTrader install has configured — names and exchanges only, no quotes.
            try
            {
                var emitted = new HashSet<string>(curated.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);

                // The first pass only records each root's current contract.
                foreach (MasterInstrument probe in MasterInstrument.All.ToArray())
                {
                    if (probe == null || probe.InstrumentType != InstrumentType.Future || string.IsNullOrWhiteSpace(probe.Name))
                        continue;
                    string name = probe.Name.Trim();
                    string full = FrontMonthName(name, probe);
                    // Futures are quoted under "ROOT MM-yy". A space-less value here carries no expiry to report.
                    if (full == null || !full.Contains(" "))
                        continue;
                    // Keeps the part after the first space. Example: "MNQ 09-25" gives "09-25".
                    contracts[name] = full.Substring(full.IndexOf(' ') + 1);
                }

                var generated = new List<(string Id, string Name, string Category, string Exchange, double Price, int Decimals, double Tick, double TickValue, int ContractSize)>();
                foreach (MasterInstrument m in MasterInstrument.All.ToArray())
                {
                    if (m == null || m.InstrumentType != InstrumentType.Future || string.IsNullOrWhiteSpace(m.Name))
                        continue;
                    string id = m.Name.Trim();
                    // Curated ids are already in `emitted`, so a database entry never duplicates a
                    // curated symbol.
                    if (id.Contains(" ") || !emitted.Add(id))
                        continue; // dated contract variants are not a symbol; the first entry of a duplicate wins
                    // An entry without a tick size or point value can't give a tick value, so it
                    // is left out.
                    if (m.TickSize <= 0 || m.PointValue <= 0)
                        continue;

                    // Description is the instrument's actual name; the first entry of Exchanges is the venue it is quoted on.
                    string exchange = m.Exchanges != null && m.Exchanges.Count > 0 ? m.Exchanges[0].ToString() : "";
                    string description = string.IsNullOrWhiteSpace(m.Description) ? id : m.Description.Trim();

                    // Tick value is tick size times point value. Example: 0.25 × 20 = 5. Contract
                    // size is the point value rounded, at least 1. Price is 0 because no quote is
                    // read here.
                    generated.Add((id, description, "futures", exchange, 0, DecimalsOf(m.TickSize), m.TickSize, m.TickSize * m.PointValue, (int)Math.Max(1, Math.Round(m.PointValue))));
                }

                // Stable order: the master instrument database may enumerate in a different order each run.
                curated.AddRange(generated.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("symbols: NinjaTrader instrument database unavailable: " + ex.Message);
            }

            for (int i = 0; i < curated.Count; i++)
            {
                var s = curated[i];
                if (i > 0) sb.Append(',');
                // Smallest price step from the decimals. Example: 2 decimals give 0.01.
                double point = Math.Pow(10, -s.Decimals);
                sb.Append("{")
                    .Append("\"id\":\"" + Esc(s.Id) + "\",\"name\":\"" + Esc(s.Id) + "\",\"description\":\"" + Esc(s.Name) + "\",")
                    .Append("\"category\":\"" + s.Category + "\",\"currency\":\"USD\",\"exchange\":\"" + Esc(s.Exchange) + "\",")
                    .Append($"\"price\":{Num(s.Price)},\"decimals\":{s.Decimals},\"lotSize\":1000,")
                    .Append("\"tickValueLoss\":" + Num(s.TickValue) + ",\"tickValueProfit\":" + Num(s.TickValue) + ",")
                    .Append($"\"tickSize\":{Num(s.Tick)},\"contractSize\":{s.ContractSize},")
                    .Append("\"volumeMin\":1,\"volumeMax\":1000,\"volumeStep\":1,")
                    .Append($"\"digits\":{s.Decimals},\"point\":{Num(point)},\"volatility\":0.01,\"trend\":0");
                if (contracts.TryGetValue(s.Id, out string expiry))
                    sb.Append(",\"contract\":\"" + Esc(expiry) + "\"");
                sb.Append("}");
            }

            sb.Append("]}");
            return sb.ToString();
        }

        private static string BuildAccount()
        {
            try
            {
                Account a = FirstAccount();
                if (a == null) return "{\"s\":\"ok\",\"balance\":0,\"equity\":0,\"margin\":0,\"freeMargin\":0,\"currency\":\"USD\",\"login\":\"\"}";
                // balance = cash value
                double cash = SafeGet(a, AccountItem.CashValue);
                // Equity is cash plus unrealized P&L. Each item reads as 0 if it can't be read.
                double equity = SafeGet(a, AccountItem.CashValue) + SafeGet(a, AccountItem.UnrealizedProfitLoss);
                double free = SafeGet(a, AccountItem.ExcessIntradayMargin);
                return "{\"s\":\"ok\",\"balance\":" + Num(cash) + ",\"equity\":" + Num(equity) +
                    ",\"margin\":0,\"freeMargin\":" + Num(free) + ",\"currency\":\"USD\",\"login\":\"" + Esc(a.Name) + "\"}";
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildAccount: " + ex.Message);
                return "{\"s\":\"ok\",\"balance\":0,\"equity\":0,\"margin\":0,\"freeMargin\":0,\"currency\":\"USD\",\"login\":\"\"}";
            }
        }

        private static string BuildPositions()
        {
            var sb = new StringBuilder("{\"s\":\"ok\",\"positions\":[");
            try
            {
                Account a = FirstAccount();
                if (a != null)
                {
                    Position[] poss;
                    // Positions are copied under their own lock, so enumeration doesn't run while
                    // NinjaTrader changes the list.
                    lock (a.Positions) { poss = a.Positions.ToArray(); }
                    bool first = true;
                    foreach (Position p in poss)
                    {
                        if (p.Quantity == 0) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        // Any position that is not Long is reported as SELL. Flat positions were
                        // already skipped above.
                        string type = p.MarketPosition == MarketPosition.Long ? "BUY" : "SELL";
                        sb.Append("{")
                            .Append("\"id\":\"" + Esc(p.Instrument.FullName) + "\",\"symbolId\":\"" + Esc(p.Instrument.MasterInstrument.Name) + "\",")
                            .Append($"\"type\":\"{type}\",\"qty\":{p.Quantity},\"entryPrice\":{Num(p.AveragePrice)},")
                            .Append("\"pnl\":" + Num(SafeUnrealized(p, a)))
                            .Append("}");
                    }
                }
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildPositions: " + ex.Message);
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string BuildHistory(BridgeContext ctx)
        {
            string sym = Query(ctx, "symbol") ?? "";
            string tf = Query(ctx, "tf") ?? "1";
            int bars = ParseInt(Query(ctx, "bars"), 500);
            // Bar count is clamped to 1..20000; zero, negative or unparsable values fall back to
            // 500.
            if (bars <= 0) bars = 500;
            if (bars > 20000) bars = 20000;

            // Disposed once the response is built, as the bars are read until then.
            BarsRequest request = null;
            try
            {
                Instrument instrument = ResolveInstrument(sym);
                if (instrument == null) return HistErr(sym, tf, "unknown-symbol");
                BarsPeriod bp = ParseBarsPeriod(tf);
                if (bp == null) return HistErr(sym, tf, "bad-timeframe");

                // Synchronous request, blocking only this handler thread (never the server's accept loop) — the client
                // needs the bars in the response itself.
                Bars b = null;
                string reqErr = null;
                using (var done = new ManualResetEventSlim(false))
                {
                    (request = new BarsRequest(instrument, bars) { BarsPeriod = bp }).Request((r, err, msg) =>
                    {
                        try { if (err == ErrorCode.NoError && r != null) b = r.Bars; else reqErr = msg; }
                        finally { done.Set(); }
                    });
                    // After 15 s the client gets "timeout". This only blocks the pool thread
                    // handling this request.
                    if (!done.Wait(15000)) return HistErr(sym, tf, "timeout");
                }
                // The provider's error message becomes the reason, or "no-data" if it gave none.
                if (b == null) return HistErr(sym, tf, reqErr ?? "no-data");

                var sb = new StringBuilder();
                sb.Append("{\"s\":\"ok\",\"symbol\":\"").Append(Esc(sym)).Append("\",\"tf\":\"").Append(Esc(tf)).Append("\",\"bars\":[");
                int count = b.Count;
                // GetTime() for minute/second-based bars is the bar's CLOSE time; the client wants the bar's OPEN time.
                // Subtract one bar-length for those; tick bars open at the previous tick's time, everything else stays as is.
                long barMs = bp.BarsPeriodType == BarsPeriodType.Minute ? bp.Value * 60000L
                           : bp.BarsPeriodType == BarsPeriodType.Second ? bp.Value * 1000L
                           : 0L;
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) sb.Append(',');
                    long open;
                    // A tick bar opens at the previous bar's close time. The first bar has no
                    // predecessor and uses its own time.
                    if (bp.BarsPeriodType == BarsPeriodType.Tick)     open = i > 0 ? ToEpochMsAsUtc(b.GetTime(i - 1)) : ToEpochMsAsUtc(b.GetTime(i));
                    else if (barMs > 0)                               open = ToEpochMsAsUtc(b.GetTime(i)) - barMs;
                    else                                              open = ToEpochMsAsUtc(b.GetTime(i));
                    sb.Append("{\"time\":" + open + ",\"open\":" + Num(b.GetOpen(i)) + ",\"high\":" + Num(b.GetHigh(i)) +
                        ",\"low\":" + Num(b.GetLow(i)) + ",\"close\":" + Num(b.GetClose(i)) + ",\"volume\":" + b.GetVolume(i) + "}");
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildHistory: " + ex.Message);
                return HistErr(sym, tf, "error");
            }
            finally { request?.Dispose(); }
        }

        /// A buy-vs-sell delta series for minute bars, one entry per requested bar — a bar with no trades is still emitted,
        /// with all-zero values, to keep the time axis aligned. Every tick in the range is classified, none are sampled.
        private static string BuildDelta(BridgeContext ctx)
        {
            string sym = Query(ctx, "symbol") ?? "";
            string tf = Query(ctx, "tf") ?? "5";
            int bars = ParseInt(Query(ctx, "bars"), 300);
            if (bars <= 0) bars = 300;
            // Request size is clamped to 1..3000 bars; a non-positive value falls back to 300.
            if (bars > 3000) bars = 3000;   // ticks-between-bars is the real cost driver, not bar count alone, but cap it anyway
            BarsRequest barsRequest = null, ticksRequest = null;
            try
            {
                Instrument instrument = ResolveInstrument(sym);
                if (instrument == null) return DeltaErr(sym, tf, "unknown-symbol");
                BarsPeriod barsPeriod = ParseBarsPeriod(tf);
                // Only minute bars are accepted here, because the bucketing below needs a fixed
                // bar length in minutes.
                if (barsPeriod == null || barsPeriod.BarsPeriodType != BarsPeriodType.Minute) return DeltaErr(sym, tf, "intraday-only");
                long barMs = barsPeriod.Value * 60000L;

                Bars b = RequestBarsSync(instrument, barsPeriod, bars, 15000, out barsRequest);
                if (b == null || b.Count == 0) return DeltaErr(sym, tf, "no-bars");

                // start the tick request at the oldest bar's OPEN
                DateTime tickFrom = b.GetTime(0).AddMinutes(-barsPeriod.Value);
                DateTime tickTo = DateTime.Now;
                Bars t = RequestTicksSync(instrument, tickFrom, tickTo, 60000, out ticksRequest);
                // A null tick set means the 60 s wait ran out, or the request failed, which
                // RequestTicksSync reports the same way.
                if (t == null) return DeltaErr(sym, tf, "timeout");

                int nBars = b.Count;
                var rows = new DeltaRow[nBars];
                // Reported time is the open: close minus one bar length.
                for (int i = 0; i < nBars; i++) rows[i] = new DeltaRow { Time = ToEpochMsAsUtc(b.GetTime(i)) - barMs };

                // quote rule off the tick's own ask/bid, falling back to the up/down-tick rule when the data has neither
                int bi = 0;
                double prevPrice = 0;
                int prevSign = 0;
                int tn = t.Count;
                for (int ti = 0; ti < tn; ti++)
                {
                    DateTime tt = t.GetTime(ti);
                    while (bi < nBars - 1 && tt > b.GetTime(bi)) bi++;  // a tick stamped exactly at a bar's close belongs to that bar
                    // Ticks after the last bar's close are not counted. This matters because the
                    // tick request runs to now, past the last completed bar.
                    if (tt > b.GetTime(bi)) break;

                    double px = t.GetClose(ti);
                    double vol = t.GetVolume(ti);
                    double ask = t.GetAsk(ti);
                    double bid = t.GetBid(ti);

                    int sign;
                    if (ask > 0 && px >= ask) sign = 1;
                    else if (bid > 0 && px <= bid) sign = -1;
                    else sign = px > prevPrice ? 1 : (px < prevPrice ? -1 : prevSign);
                    prevPrice = px;
                    prevSign = sign;
                    if (tt <= tickFrom) continue;   // stamped on the oldest bar's open: it closed the bar before

                    DeltaRow row = rows[bi];
                    // A sign of 0 (no earlier price or quote) is counted as sell volume, but adds
                    // nothing to Delta.
                    if (sign > 0) row.Buy += vol; else row.Sell += vol;
                    row.Volume += vol;
                    row.Ticks++;
                    row.Delta += sign * vol;
                    // DeltaHigh and DeltaLow start at 0, so they always include zero. They track
                    // the running delta within the bar, not just its final value.
                    if (row.Delta > row.DeltaHigh) row.DeltaHigh = row.Delta;
                    if (row.Delta < row.DeltaLow) row.DeltaLow = row.Delta;
                }

                var sb = new StringBuilder();
                sb.Append("{\"s\":\"ok\",\"symbol\":\"").Append(Esc(sym)).Append("\",\"tf\":\"").Append(Esc(tf)).Append("\",\"ticksTotal\":").Append(tn).Append(",\"bars\":[");
                for (int i = 0; i < nBars; i++)
                {
                    var row = rows[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"time\":" + row.Time + ",\"delta\":" + Num(row.Delta) + ",\"deltaHigh\":" + Num(row.DeltaHigh) + ",\"deltaLow\":" + Num(row.DeltaLow) +
                        ",\"buyVolume\":" + Num(row.Buy) + ",\"sellVolume\":" + Num(row.Sell) + ",\"volume\":" + Num(row.Volume) + ",\"ticks\":" + row.Ticks + "}");
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildDelta: " + ex.Message);
                return DeltaErr(sym, tf, "error");
            }
            finally { barsRequest?.Dispose(); ticksRequest?.Dispose(); }
        }

        /// One trade as [time, price, size, sign, bid, ask]; trades without size are skipped.
        private static void AppendPrint(StringBuilder sb, DateTime time, double px, double size, int sign, double bid, double ask)
        {
            if (size <= 0) return;
            if (sb.Length > 0) sb.Append(',');
            sb.Append('[').Append(ToEpochMsAsUtc(time)).Append(',').Append(Num(px)).Append(',').Append(Num(size)).Append(',')
                .Append(sign).Append(',').Append(Num(bid)).Append(',').Append(Num(ask)).Append(']');
        }

        /// Individual trades between `from` and `to` (epoch ms, window at most 6h, default the last hour), each classified
        /// buy/sell with the same quote rule as BuildDelta.
        private static string BuildPrints(BridgeContext ctx)
        {
            string sym = Query(ctx, "symbol") ?? "";
            long realNow = ToEpochMsAsUtc(DateTime.Now);
            long to = ParseLong(Query(ctx, "to"), realNow);
            long from = ParseLong(Query(ctx, "from"), to - 3600000);
            // `to` may be at most one minute past now, so a client clock running ahead still gets
            // the latest trades.
            if (to > realNow + 60000) to = realNow + 60000;
            // An empty or inverted range becomes the hour before `to`.
            if (from >= to) from = to - 3600000;
            // Range is capped at 6 h by moving `from` forward.
            if (to - from > 6 * 60 * 60 * 1000L) from = to - 6 * 60 * 60 * 1000L;

            BarsRequest request = null;
            try
            {
                Instrument instrument = ResolveInstrument(sym);
                if (instrument == null) return "{\"s\":\"error\",\"error\":\"unknown symbol\",\"prints\":[]}";
                // Epoch ms are turned back into an unspecified-kind DateTime. ToEpochMsAsUtc reads
                // times as UTC without conversion, so both directions use the same wall-clock
                // numbers.
                DateTime ft = new DateTime(1970, 1, 1).AddMilliseconds(from);
                DateTime tt = new DateTime(1970, 1, 1).AddMilliseconds(to);
                Bars tr = RequestTicksSync(instrument, ft, tt, 60000, out request);
                if (tr == null) return "{\"s\":\"error\",\"error\":\"tick request timed out\",\"prints\":[]}";
                var sb = new StringBuilder(tr.Count * 32 + 64);
                sb.Append("{\"s\":\"ok\",\"symbol\":\"").Append(Esc(sym)).Append("\",\"prints\":[");
                var body = new StringBuilder(tr.Count * 30);
                double prevP = 0; int prevS = 0;
                for (int i = 0; i < tr.Count; i++)
                {
                    DateTime time = tr.GetTime(i);
                    double px = tr.GetClose(i);
                    double vol = tr.GetVolume(i);
                    double ask = tr.GetAsk(i);
                    double bid = tr.GetBid(i);
                    int sign;
                    if (ask > 0 && px >= ask) sign = 1;
                    else if (bid > 0 && px <= bid) sign = -1;
                    else sign = px > prevP ? 1 : (px < prevP ? -1 : prevS);
                    prevP = px; prevS = sign;
                    long tMs = ToEpochMsAsUtc(time);
                    // The tick request may return ticks outside the range, so the range is applied
                    // again, inclusive at both ends. Ticks outside it still fed the tick rule
                    // above.
                    if (tMs >= from && tMs <= to) AppendPrint(body, time, px, vol, sign, bid, ask);
                }
                sb.Append(body).Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildPrints: " + ex.Message);
                return "{\"s\":\"error\",\"error\":\"error fetching trades\",\"prints\":[]}";
            }
            finally { request?.Dispose(); }
        }

        /// Volume at price: ticks bucketed by time (`step` ms, default 5 minutes, at least 1 minute) and by tick-rounded price,
        /// each level carrying [price, sell volume, buy volume, sell count, buy count] via the same quote rule as BuildDelta.
        /// The range is capped at 26h.
        private static string BuildVap(BridgeContext ctx)
        {
            string sym = Query(ctx, "symbol") ?? "";
            long realNow = ToEpochMsAsUtc(DateTime.Now);
            long to = ParseLong(Query(ctx, "to"), realNow);
            long from = ParseLong(Query(ctx, "from"), to - 3600000);
            // Bucket step is at least 60,000 ms (1 minute) and defaults to 5 minutes.
            long step = Math.Max(60000, ParseLong(Query(ctx, "step"), 300000));
            if (to > realNow + 60000) to = realNow + 60000;
            if (from >= to) from = to - 3600000;
            // Range is capped at 26 h by moving `from` forward, keeping `to`.
            if (to - from > 26 * 60 * 60 * 1000L) from = to - 26 * 60 * 60 * 1000L;
            BarsRequest request = null;
            try
            {
                Instrument instrument = ResolveInstrument(sym);
                if (instrument == null) return "{\"s\":\"error\",\"error\":\"unknown symbol\",\"buckets\":[]}";
                DateTime ft = new DateTime(1970, 1, 1).AddMilliseconds(from);
                DateTime tt = new DateTime(1970, 1, 1).AddMilliseconds(to);
                Bars tr = RequestTicksSync(instrument, ft, tt, 120000, out request);
                if (tr == null) return "{\"s\":\"error\",\"error\":\"tick request timed out\",\"buckets\":[]}";
                var buckets = new SortedDictionary<long, SortedDictionary<double, double[]>>();
                double prevP = 0; int prevS = 0;
                for (int i = 0; i < tr.Count; i++)
                {
                    double px = tr.GetClose(i);
                    double vol = tr.GetVolume(i);
                    double ask = tr.GetAsk(i);
                    double bid = tr.GetBid(i);
                    int sign;
                    if (ask > 0 && px >= ask) sign = 1;
                    else if (bid > 0 && px <= bid) sign = -1;
                    else sign = px > prevP ? 1 : (px < prevP ? -1 : prevS);
                    prevP = px; prevS = sign;
                    long tMs = ToEpochMsAsUtc(tr.GetTime(i));
                    // The range is half-open here ([from, to)), while prints use a closed range.
                    // Zero-volume ticks are skipped but still advance the tick-rule state above.
                    if (tMs < from || tMs >= to || vol <= 0) continue;
                    // Floors the time to the start of its bucket. Example: 1,000,123,456 ms with a
                    // 300,000 ms step gives 999,900,000.
                    long bucket = tMs / step * step;
                    if (!buckets.TryGetValue(bucket, out var levels)) levels = new SortedDictionary<double, double[]>();
                    // Prices are rounded to the instrument's tick, so small float differences in
                    // the same price share one level.
                    double levelPx = instrument.MasterInstrument.RoundToTickSize(px);
                    if (!levels.TryGetValue(levelPx, out var level)) level = new double[4];
                    // The level array is laid out as [sell volume, buy volume, sell count, buy
                    // count]. A sign of 0 lands on the sell side.
                    if (sign > 0) { level[1] += vol; level[3]++; } else { level[0] += vol; level[2]++; }
                    levels[levelPx] = level;
                    buckets[bucket] = levels;
                }
                var sb = new StringBuilder(64 + buckets.Count * 256);
                sb.Append("{\"s\":\"ok\",\"symbol\":\"").Append(Esc(sym)).Append("\",\"step\":").Append(step).Append(",\"from\":").Append(from).Append(",\"to\":").Append(to).Append(",\"buckets\":[");
                bool first = true;
                foreach (var row in buckets)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"t\":").Append(row.Key).Append(",\"l\":[");
                    bool firstLevel = true;
                    foreach (var kv in row.Value)
                    {
                        if (!firstLevel) sb.Append(',');
                        firstLevel = false;
                        sb.Append('[').Append(Num(kv.Key)).Append(',').Append(Num(kv.Value[0])).Append(',').Append(Num(kv.Value[1])).Append(',').Append(Num(kv.Value[2])).Append(',').Append(Num(kv.Value[3])).Append(']');
                    }
                    sb.Append("]}");
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("BuildVap: " + ex.Message);
                return "{\"s\":\"error\",\"error\":\"error fetching volume at price\",\"buckets\":[]}";
            }
            finally { request?.Dispose(); }
        }

        private static long ParseLong(string value, long fallback)
        {
            return long.TryParse(value, out long v) ? v : fallback;
        }

        private static string DeltaErr(string sym, string tf, string reason)
        {
            return "{\"s\":\"ok\",\"symbol\":\"" + Esc(sym) + "\",\"tf\":\"" + Esc(tf) + "\",\"bars\":[],\"reason\":\"" + Esc(reason) + "\"}";
        }

        // The caller disposes the request once it has read the bars.
        private static Bars RequestBarsSync(Instrument instrument, BarsPeriod bp, int barsBack, int timeoutMs, out BarsRequest request)
        {
            Bars result = null;
            using (var done = new ManualResetEventSlim(false))
            {
                (request = new BarsRequest(instrument, barsBack) { BarsPeriod = bp }).Request((r, err, msg) =>
                {
                    try { if (err == ErrorCode.NoError && r != null) result = r.Bars; else MT5TVLog.Write("RequestBarsSync: " + msg); }
                    finally { done.Set(); }
                });
                if (!done.Wait(timeoutMs)) return null;
            }
            return result;
        }

        private static Bars RequestTicksSync(Instrument instrument, DateTime from, DateTime to, int timeoutMs, out BarsRequest request)
        {
            Bars result = null;
            using (var done = new ManualResetEventSlim(false))
            {
                (request = new BarsRequest(instrument, from, to) { BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = 1 } }).Request((r, err, msg) =>
                {
                    try { if (err == ErrorCode.NoError && r != null) result = r.Bars; else MT5TVLog.Write("RequestTicksSync: " + msg); }
                    finally { done.Set(); }
                });
                if (!done.Wait(timeoutMs)) return null;
            }
            return result;
        }

        private static string HistErr(string sym, string tf, string reason)
        {
            return "{\"s\":\"ok\",\"symbol\":\"" + Esc(sym) + "\",\"tf\":\"" + Esc(tf) + "\",\"bars\":[],\"reason\":\"" + Esc(reason) + "\"}";
        }

        internal static Instrument ResolveInstrument(string sym)
        {
            try
            {
                sym = (sym ?? "").Trim();
                if (sym.Length == 0) return null;

                // Caller already named a concrete contract (has a space) — pass it straight through.
                if (sym.Contains(" "))
                    return Instrument.GetInstrument(sym, true);

                // First looks the symbol up without creating it, then allows creation.
                var master = Instrument.GetInstrument(sym, false) ?? Instrument.GetInstrument(sym, true);
                MasterInstrument m = master?.MasterInstrument;
                if (m != null && m.InstrumentType == InstrumentType.Future)
                {
                    string name = FrontMonthName(sym, m);
                    if (name != null)
                    {
                        // If no concrete contract is found, the master is used instead of null.
                        Instrument concrete = Instrument.GetInstrument(name, true);
                        MT5TVLog.Write("ResolveInstrument " + sym + " -> " + name + (concrete != null ? "" : " (instrument not found in NT)"));
                        return concrete ?? master;
                    }
                    MT5TVLog.Write("ResolveInstrument " + sym + ": could not determine the current contract; using the master instrument");
                }

                // forex/equities/indices/etc
                return master;
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("ResolveInstrument " + sym + ": " + ex.Message);
                return null;
            }
        }

        /// The dated contract currently subscribed for a futures root, or null when none of the live subscriptions is one.
        internal static Instrument ActiveContract(string root)
        {
            if (string.IsNullOrEmpty(root)) return null;
            lock (mdSubs)
            {
                foreach (var kv in mdSubs)
                {
                    Instrument inst = kv.Value.Instrument;
                    // A year after 2000 marks a dated contract. A master instrument's expiry is
                    // unset.
                    if (inst != null && inst.Expiry.Year > 2000 && string.Equals(inst.MasterInstrument.Name, root, StringComparison.OrdinalIgnoreCase))
                        return inst;
                }
            }
            return null;
        }

        /// Front-month contract name ("ROOT MM-yy") for a futures master: the contract month of the latest rollover that has
        /// already taken effect, falling back to the master's next expiry. Null when neither is available.
        private static string FrontMonthName(string root, MasterInstrument master)
        {
            DateTime today = DateTime.Now.Date;

            // The rollover table first, GetNextExpiry only as a fallback.
            try
            {
                RolloverCollection table = master.RolloverCollection;
                if (table != null)
                {
                    bool found = false;
                    DateTime bestDate = DateTime.MinValue, bestContract = DateTime.MinValue;
                    foreach (Rollover r in table)
                        if (r.Date <= today && (!found || r.Date > bestDate)) { found = true; bestDate = r.Date; bestContract = r.ContractMonth; }
                    if (found)
                        return root + " " + bestContract.ToString("MM-yy", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) { MT5TVLog.Write("RolloverCollection " + root + ": " + ex.Message); }

            try
            {
                DateTime next = master.GetNextExpiry(today);
                if (next > DateTime.MinValue)
                    return root + " " + next.ToString("MM-yy", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { MT5TVLog.Write("GetNextExpiry " + root + ": " + ex.Message); }
            return null;
        }

        /// "D"/"W"/"M" (optionally prefixed with 1) for daily/weekly/monthly, "nT" ticks, "nS" seconds, a plain number minutes.
        private static BarsPeriod ParseBarsPeriod(string tf)
        {
            tf = (tf ?? "").Trim();
            if (tf == "1D" || tf == "D") return new BarsPeriod { BarsPeriodType = BarsPeriodType.Day, Value = 1 };
            if (tf == "1W" || tf == "W") return new BarsPeriod { BarsPeriodType = BarsPeriodType.Week, Value = 1 };
            if (tf == "1M" || tf == "M") return new BarsPeriod { BarsPeriodType = BarsPeriodType.Month, Value = 1 };
            if (tf.EndsWith("T"))
            {
                string count = tf.Substring(0, tf.Length - 1);
                if (count.Length == 0) count = "1";
                if (int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ticks) && ticks > 0)
                    return new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = ticks };
            }
            if (tf.EndsWith("S"))
            {
                string count = tf.Substring(0, tf.Length - 1);
                if (count.Length == 0) count = "1";
                if (int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) && seconds > 0)
                    return new BarsPeriod { BarsPeriodType = BarsPeriodType.Second, Value = seconds };
            }
            if (int.TryParse(tf, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) && minutes > 0)
                return new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = minutes };
            return null;
        }

        private static long ToEpochMsAsUtc(DateTime dt)
        {
            // The wall-clock value is read as if it were UTC, with no time-zone conversion.
            // Example: 09:30 local becomes the epoch ms of 09:30 UTC. Every time this server sends
            // or receives goes through this same mapping.
            return (long)(DateTime.SpecifyKind(dt, DateTimeKind.Utc) - Epoch).TotalMilliseconds;
        }

        private static int ParseInt(string s, int def)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        }

        // ----------------------------------------------------------------- WebSocket: push live trade windows

        private static async Task HandleWebSocket(BridgeContext ctx)
        {
            WsClient client = null;
            try
            {
                WebSocket ws = await ctx.AcceptWebSocketAsync();
                // No market data subscription until this client actually picks a symbol.
                client = new WsClient { Socket = ws, Id = Guid.NewGuid().ToString("N").Substring(0, 8) };
                lock (clients) { clients.Add(client); }
                await WsSendSafe(client, "{\"type\":\"welcome\",\"clientId\":\"" + client.Id + "\"}");
                MT5TVLog.Write("ws client connected: " + client.Id);

                // Messages longer than 16 KB arrive over several receives and are joined until
                // EndOfMessage.
                var buf = new byte[1024 * 16];
                var sb = new StringBuilder();
                bool closed = false;
                // The loop also ends when the server stops, so Stop's Abort gets every client out
                // of its receive.
                while (client.Socket.State == WebSocketState.Open && running)
                {
                    sb.Clear();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        if (r.MessageType == WebSocketMessageType.Close) { closed = true; break; }
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    }
                    while (!r.EndOfMessage);
                    if (closed) break;
                    HandleWsMessage(client, sb.ToString());
                }
            }
            catch (Exception ex) { MT5TVLog.Write("ws FAIL: " + ex.Message); }
            if (client != null)
            {
                lock (clients) { clients.Remove(client); }
                // On disconnect, for any reason, the client's feed reference is given up.
                ReleaseMd(client.Symbol);
                client.Symbol = null;
                try { client.Socket?.Dispose(); } catch { }
                MT5TVLog.Write("ws client disconnected: " + client.Id);
            }
        }

        private static void HandleWsMessage(WsClient client, string json)
        {
            string type = JsonStr(json, "type");
            if (type == "subscribe")
            {
                string sym = JsonStr(json, "symbol");
                if (string.IsNullOrEmpty(sym)) return;
                string prev = client.Symbol;
                // Re-subscribing to the current symbol (any case) is ignored. Otherwise the count
                // would go up twice for one client.
                if (string.Equals(prev, sym, StringComparison.OrdinalIgnoreCase)) return;
                // The old symbol is released before the new one is acquired, so switching never
                // holds two feeds for one client.
                if (prev != null) ReleaseMd(prev);
                client.Symbol = sym;
                AcquireMd(sym);
                MT5TVLog.Write("ws " + client.Id + " subscribe " + sym);
            }
            else if (type == "unsubscribe")
            {
                if (client.Symbol != null) { ReleaseMd(client.Symbol); client.Symbol = null; }
            }
        }

        /// Shared per symbol and reference-counted: one 1-Tick BarsRequest for the trades themselves plus one MarketData
        /// subscription used only to measure the provider's clock offset. The registry is guarded by the mdSubs lock; each
        /// entry's window is guarded by the entry's own lock.
        private static void AcquireMd(string symbol)
        {
            lock (mdSubs)
            {
                // An existing feed is shared: only the reference count goes up.
                if (mdSubs.TryGetValue(symbol, out var sub)) { sub.RefCount++; return; }
                // Expensive (NT subscription + tick BarsRequest) but still inside the one global lock, so two subscribes
                // can't race each other.
                var created = CreateSub(symbol);
                // A symbol that can't be resolved gets no entry. A later ReleaseMd for it then
                // finds nothing and returns.
                if (created == null) return;
                mdSubs[symbol] = created;
            }
        }

        /// Disposes and recreates every active symbol's subscription, keeping each one's reference count, so a reconnected
        /// connection feeds fresh handles. A symbol whose subscription can't be recreated is dropped.
        internal static void RecreateAllMd(string why)
        {
            lock (mdSubs)
            {
                var symbols = mdSubs.Keys.ToList();
                foreach (var s in symbols)
                {
                    // Each old subscription is disposed before its replacement is created, so both
                    // never deliver ticks for the same symbol at once.
                    var old = mdSubs[s];
                    DisposeSub(old);
                    mdSubs.Remove(s);
                    var created = CreateSub(s);
                    // The new entry inherits the old count, so clients already subscribed release
                    // it correctly later.
                    if (created != null) { created.RefCount = old.RefCount; mdSubs[s] = created; }
                }
                if (symbols.Count > 0) MT5TVLog.Write("MarketData rebuilt for " + symbols.Count + " symbol(s): " + why);
            }
        }

        /// Caller holds mdSubs lock
        private static MdSub CreateSub(string symbol)
        {
            var instrument = ResolveInstrument(symbol);
            if (instrument == null) { MT5TVLog.Write("AcquireMd: unresolved symbol " + symbol); return null; }
            var sub = new MdSub { Instrument = instrument, RefCount = 1 };
            // One-shot deferred flush, armed by AddTrade when a push is throttled, so the held window still goes out.
            sub.FlushTimer = new Timer(_ => FlushWindow(symbol, sub), null, Timeout.Infinite, Timeout.Infinite);
            // The 1-Tick series delivers the trades; the MarketData handler only keeps the provider clock offset current.
            sub.Ticks = new BarsRequest(instrument, 1) { BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Tick, Value = 1 } };
            // The handler captures this entry, so ticks from a disposed entry only touch that
            // entry, not its replacement.
            sub.TickHandler = (_, e) => OnTickBars(symbol, sub, e);
            sub.Ticks.Update += sub.TickHandler;
            sub.Handler = (_, e) => OnMarketData(symbol, sub, e);
            try { instrument.MarketData.Update += sub.Handler; }
            catch (Exception ex) { sub.Handler = null; MT5TVLog.Write("MarketData time " + symbol + ": " + ex.Message); }
            sub.Ticks.Request((r, err, msg) =>
            {
                try
                {
                    if (err == ErrorCode.NoError && r != null && r.Bars != null)
                    {
                        // Max with the current LastIndex is taken because live updates may already
                        // have advanced it before this callback runs. Moving it backwards would
                        // push those ticks twice.
                        sub.LastIndex = Math.Max(sub.LastIndex, r.Bars.Count - 1);
                    }
                    else
                        MT5TVLog.Write("tick stream " + symbol + ": " + msg);
                }
                finally { sub.Ready = true; } // set regardless of outcome, so live ticks are never held back
            });
            MT5TVLog.Write("MarketData subscribed (tick series): " + symbol + " -> " + instrument.FullName);
            return sub;
        }

        private static void ReleaseMd(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return;
            lock (mdSubs)
            {
                if (!mdSubs.TryGetValue(symbol, out var sub)) return;
                sub.RefCount--;
                // The feed is torn down only when the last subscriber releases it.
                if (sub.RefCount > 0) return;
                DisposeSub(sub);
                mdSubs.Remove(symbol);
                MT5TVLog.Write("MarketData unsubscribed: " + symbol);
            }
        }

        private static void DisposeSub(MdSub sub)
        {
            // Each unhook is tried on its own, so one failure doesn't leave the tick series or the
            // timer alive.
            try { if (sub.Handler != null) sub.Instrument.MarketData.Update -= sub.Handler; } catch { }
            try { if (sub.Ticks != null) { sub.Ticks.Update -= sub.TickHandler; sub.Ticks.Dispose(); } } catch { }
            try { sub.FlushTimer?.Dispose(); } catch { }
        }

        private static void OnTickBars(string symbol, MdSub sub, BarsUpdateEventArgs e)
        {
            try
            {
                var series = e.BarsSeries;
                if (series == null) return;
                // Until the initial request completes, ticks are history loaded by that request,
                // not live trades. Only the index is advanced, so they are never pushed.
                if (!sub.Ready) { sub.LastIndex = Math.Max(sub.LastIndex, e.MaxIndex); return; }
                // Starts after the last index already handled, so an update event that repeats
                // earlier indexes doesn't add those trades twice.
                for (int i = Math.Max(sub.LastIndex + 1, e.MinIndex); i <= e.MaxIndex && i < series.Count; i++)
                    AddTrade(symbol, sub, series.GetClose(i), series.GetVolume(i), series.GetBid(i), series.GetAsk(i), series.GetTime(i));
                if (e.MaxIndex > sub.LastIndex) sub.LastIndex = e.MaxIndex;
            }
            catch (Exception ex) { MT5TVLog.Write("OnTickBars: " + ex.Message); }
        }

        /// <summary>
        /// Whole seconds since DateTime.MinValue, used only to compare two times for the same
        /// second.
        /// </summary>
        private static long SecondOf(DateTime t) { return t.Ticks / TimeSpan.TicksPerSecond; }

        /// Provider-clock estimate of "now": the local clock shifted by the offset measured in OnMarketData, or the plain
        /// local clock until one has been measured.
        private static DateTime TradeTime(MdSub sub)
        {
            // Until a Last event has measured the offset, trade times fall back to the local
            // clock.
            if (!sub.HasMdOffset) return DateTime.Now;
            return DateTime.Now.AddTicks(sub.MdOffsetTicks);
        }

        /// Adds one trade to the symbol's open window, pushing the window when its second ends and otherwise at most about
        /// every 40ms.
        private static void AddTrade(string symbol, MdSub sub, double px, double size, double bid, double ask, DateTime time)
        {
            // Non-positive prices are not trades and never open or change a window.
            if (px <= 0) return;
            // A negative size is taken as 0, so it can't reduce the window's volume. AppendPrint
            // then leaves such a trade out of the print list.
            if (size < 0) size = 0;
            string pushed = null;
            lock (sub)   // serializes against FlushWindow and OnMarketData on other threads
            {
                int sign;
                // Quote rule: at or above the ask is a buy, at or below the bid is a sell. Between
                // the quotes, or with no quotes at all, the tick rule against the previous price
                // applies. An unchanged price repeats the previous sign, which starts at 0.
                if (ask > 0 && px >= ask) sign = 1;
                else if (bid > 0 && px <= bid) sign = -1;
                else sign = px > sub.LastPrice ? 1 : (px < sub.LastPrice ? -1 : sub.LastSign);
                DateTime tradeTime = TradeTime(sub);
                // Finalize and clear the whole window if a new second has begun since the window opened, so a finished
                // second is never pushed together with the next one's trades.
                if (sub.WinTicks > 0 && SecondOf(tradeTime) != SecondOf(sub.WinTime)) { pushed = WindowJson(symbol, sub); ResetWindow(sub); }

                sub.LastPrice = px;
                sub.LastSign = sign;
                sub.LastTime = tradeTime;
                sub.LastBid = bid;
                sub.LastAsk = ask;
                // The first trade of a window sets open, high and low, and stamps the window's
                // second.
                if (sub.WinTicks == 0) { sub.WinOpen = px; sub.WinHigh = px; sub.WinLow = px; sub.WinTime = tradeTime; }
                else { if (px > sub.WinHigh) sub.WinHigh = px; if (px < sub.WinLow) sub.WinLow = px; }
                sub.WinVolume += size;
                sub.WinDelta += sign * size;
                // A sign of 0 (no signal yet) counts as sell volume, but it adds nothing to the
                // delta.
                if (sign > 0) sub.WinBuy += size; else sub.WinSell += size;
                sub.WinTicks++;
                AppendPrint(sub.WinPrints, tradeTime, px, size, sign, bid, ask);
            }
            // The completed second goes out first, then the new second is flushed right away. That
            // keeps the two pushes in time order and skips the 40 ms throttle after a boundary.
            if (pushed != null) PushToSymbol(symbol, pushed);
            int now = Environment.TickCount;
            // Throttle. If the last push was under 40 ms ago and no second boundary was crossed,
            // the trade stays in the window and a one-shot flush is armed 50 ms out, so the window
            // still goes out when trades stop. unchecked() keeps the subtraction correct when
            // Environment.TickCount wraps past int.MaxValue.
            if (pushed == null && unchecked(now - sub.LastPushMs) < 40) { try { sub.FlushTimer?.Change(50, Timeout.Infinite); } catch { } return; }
            FlushWindow(symbol, sub);
        }

        private static string WindowJson(string symbol, MdSub sub)
        {
            // time is the last trade's time, not the window's open time, and close is the last
            // price.
            return "{\"type\":\"tick\",\"symbol\":\"" + Esc(symbol) + "\"," +
                "\"time\":" + ToEpochMsAsUtc(sub.LastTime) + "," +
                "\"open\":" + Num(sub.WinOpen) + ",\"high\":" + Num(sub.WinHigh) + ",\"low\":" + Num(sub.WinLow) + ",\"close\":" + Num(sub.LastPrice) + "," +
                "\"volume\":" + Num(sub.WinVolume) + ",\"delta\":" + Num(sub.WinDelta) + ",\"buyVolume\":" + Num(sub.WinBuy) + ",\"sellVolume\":" + Num(sub.WinSell) + "," +
                "\"ticks\":" + sub.WinTicks + ",\"bid\":" + Num(sub.LastBid) + ",\"ask\":" + Num(sub.LastAsk) + "," +
                "\"prints\":[" + sub.WinPrints + "]}";
        }

        private static void ResetWindow(MdSub sub)
        {
            sub.WinPrints.Clear();
            sub.WinTicks = 0; sub.WinVolume = 0; sub.WinDelta = 0; sub.WinBuy = 0; sub.WinSell = 0;
        }

        private static void FlushWindow(string symbol, MdSub sub)
        {
            string json;
            lock (sub)
            {
                // An empty window is never pushed. This happens when the timer fires after a
                // boundary push already cleared it.
                if (sub.WinTicks == 0) return;
                // LastPushMs is stamped here, under the entry lock, so both direct pushes and
                // timer flushes reset the 40 ms throttle.
                sub.LastPushMs = Environment.TickCount;
                json = WindowJson(symbol, sub);
                ResetWindow(sub);
            }
            PushToSymbol(symbol, json);
        }

        private static void OnMarketData(string symbol, MdSub sub, MarketDataEventArgs e)
        {
            try
            {
                // Only Last events are used, because only trade prints carry the provider's own
                // timestamp. Times before 2000 are treated as unset.
                if (e.MarketDataType != MarketDataType.Last || e.Time.Year < 2000) return;
                long gap = (e.Time - DateTime.Now).Ticks;
                // 6,000,000,000 ticks of 100 ns is 600 s (10 minutes). A gap larger than that is
                // dropped rather than folded into the offset, so one stray timestamp can't throw
                // every trade time off by hours.
                if (Math.Abs(gap) > 6000000000L) return;
                lock (sub)   // serializes against AddTrade on another thread
                {
                    // Exponential smoothing with a weight of 1/8. Each new measurement moves the
                    // offset one eighth of the way toward it. Example: offset 0 ms, new gap 800
                    // ms, new offset 100 ms. The first measurement is taken as is, so the offset
                    // isn't pulled toward zero at start.
                    sub.MdOffsetTicks = sub.HasMdOffset ? sub.MdOffsetTicks + (gap - sub.MdOffsetTicks) / 8 : gap;
                    sub.HasMdOffset = true;
                }
            }
            catch (Exception ex) { MT5TVLog.Write("OnMarketData: " + ex.Message); }
        }

        private static string BuildTicksEmpty(BridgeContext ctx)
        {
            string sym = Query(ctx, "symbol") ?? "";
            return "{\"symbol\":\"" + Esc(sym) + "\",\"status\":\"empty\",\"reason\":\"not-implemented-yet\"," +
                "\"source\":\"ninjabridge\",\"format\":[\"tMsc\",\"bid\",\"ask\",\"last\",\"volume\",\"flags\"]," +
                "\"count\":0,\"ticks\":[],\"nextFromMsc\":0}";
        }

        /// Schedules one "trading" push to every client 30ms out; further nudges before it fires are folded into it.
        internal static void NudgeTrading()
        {
            // Only the caller that flips pending from 0 to 1 arms the timer. Nudges while it is
            // pending are folded into the same push.
            if (Interlocked.Exchange(ref tradingNudgePending, 1) == 1) return;
            try { tradingNudgeTimer.Change(30, Timeout.Infinite); } catch { }
        }

        private static void PushToAll(string json)
        {
            WsClient[] snapshot;
            // Clients are copied under the lock, so the slow sends run without holding it. A
            // client that leaves meanwhile is filtered out by the socket-state check.
            lock (clients) snapshot = clients.ToArray();
            foreach (var c in snapshot) _ = WsSendSafe(c, json);
        }

        private static void PushToSymbol(string symbol, string json)
        {
            WsClient[] snapshot;
            lock (clients) snapshot = clients.ToArray();
            foreach (var c in snapshot)
                if (string.Equals(c.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    _ = WsSendSafe(c, json);
        }

        private static async Task WsSendSafe(WsClient c, string msg)
        {
            var ws = c.Socket;
            // Sends to a socket that is no longer open are dropped silently.
            if (ws == null || ws.State != WebSocketState.Open) return;
            // Waiting happens after the state check, so a closed socket never takes the lock.
            await c.SendLock.WaitAsync();
            // SendLock serializes frames: a WebSocket allows only one SendAsync in flight, and pushes arrive from several threads.
            try { var bytes = Encoding.UTF8.GetBytes(msg); await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { }
            finally { c.SendLock.Release(); }
        }

        // ----------------------------------------------------------------- tiny shared helpers

        // tiny manual "key":"value" scan — fine for the flat messages this bridge ever sees (no nesting / repeated key names to worry about)
        private static string JsonStr(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int i = json.IndexOf('"' + key + '"', StringComparison.Ordinal);
            if (i < 0) return null;
            // Returns the first quoted value after the key. A non-string value (number, null)
            // makes this read a later string, or return null. An escaped quote inside the value
            // ends it early.
            int colon = json.IndexOf(':', i + key.Length + 2);
            if (colon < 0) return null;
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        private static Account FirstAccount()
        {
            lock (Account.All)
            {
                // A connected account is preferred; otherwise the first account at all, or null
                // when none exist.
                return Account.All.FirstOrDefault(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected)
                    ?? Account.All.FirstOrDefault();
            }
        }

        private static double SafeGet(Account a, AccountItem item)
        {
            try { return a.Get(item, Currency.UsDollar); } catch { return 0; }
        }

        private static double SafeUnrealized(Position p, Account a)
        {
            try { return p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue); } catch { return 0; }
        }

        private static string Query(BridgeContext ctx, string key) { return ctx.Request.QueryString[key]; }

        private static string Num(double d)
        {
            // Up to 9 decimals, trailing zeros dropped, never in exponent form. The invariant
            // culture keeps '.' as the separator in JSON.
            return d.ToString("0.#########", CultureInfo.InvariantCulture);
        }

        private static int DecimalsOf(double tick)
        {
            // Decimal places of the tick size, up to 8. Example: 0.25 gives "0.25", so 2; 1.0
            // gives "1", so 0.
            string s = tick.ToString("0.########", CultureInfo.InvariantCulture);
            int dot = s.IndexOf('.');
            return dot < 0 ? 0 : s.Length - dot - 1;
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only backslash and double quote are escaped.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
