using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MT5TVNinja.Tests.Bridge;

namespace MT5TVNinja.Tests
{
    /// Jobs 1-12 and 23: the bridge's start, its market-data routes, its gate and its WebSocket.
    [Collection("bridge")]
    public class MarketDataTests
    {
        /// <summary>
        /// Yesterday at local midnight, so every seeded tick lies in the past; WallMs reads these
        /// local times as UTC when turning them into the epoch milliseconds the routes return.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today.AddDays(-1);

        /// <summary>
        /// Serializes without whitespace so a whole bar or print array can be matched against one
        /// literal string.
        /// </summary>
        private static string Compact(JToken t) { return t.ToString(Formatting.None); }

        [Fact]
        public void HostStartsTheBridgeOnItsTickFolderAndQuitStopsIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mt5tv-ticks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string contract = Contract("GC", 1).FullName;
            // The lines follow the store's file format; the 3-lot and 2-lot ticks of the same day
            // make one day bar with open 2400.5, close 2410 and volume 5.
            File.WriteAllText(Path.Combine(folder, contract + ".Last.txt"),
                Day.AddHours(9).ToString("yyyyMMdd HHmmss") + " 0000000;2400.5;2400.4;2400.5;3\n" + Day.AddHours(15).ToString("yyyyMMdd HHmmss") + " 0000000;2410;2409.9;2410;2\n");
            // The port is fixed, so the in-process server must release it before the host can bind
            // it; the history request below is therefore answered by the host process.
            MT5TVBridgeServer.Stop();
            try
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NinjaHost.exe");
                // Standard input and output are redirected so the test can feed trades and read
                // the host's status lines in order.
                var host = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + folder + "\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
                Assert.Equal("loaded 2 ticks from " + folder, host.StandardOutput.ReadLine());
                Assert.StartsWith("bridge started on 127.0.0.1:12544", host.StandardOutput.ReadLine());
                JObject day = Get("history?symbol=" + contract + "&tf=D");
                Assert.Equal("[{\"time\":" + WallMs(Day) + ",\"open\":2400.5,\"high\":2410,\"low\":2400.5,\"close\":2410,\"volume\":5}]", Compact(day["bars"]));
                // A line of contract, price, bid, ask and volume becomes a live trade, which the
                // host echoes back.
                host.StandardInput.WriteLine(contract + ";2411;2410.9;2411;4");
                Assert.Equal("trade " + contract + " 2411 x 4", host.StandardOutput.ReadLine());
                host.StandardInput.WriteLine("quit");
                Assert.True(host.WaitForExit(10000));
                Assert.Equal("bridge stopped", host.StandardOutput.ReadLine());
                // The refused connection shows the host released the port when it quit.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", MT5TVBridgeServer.Port));
            }
            finally
            {
                // Restarting here keeps the shared server up for the other tests even when an
                // assertion above fails.
                MT5TVBridgeServer.Start();
                Directory.Delete(folder, true);
            }
            // A second Start while running does nothing: the server keeps answering and logs no second start.
            Func<int> starts = () => CountIn(Log(), "bridge server started") + CountIn(Log(), "bridge Start FAIL");
            int before = starts();
            MT5TVBridgeServer.Start();
            Assert.Equal(before, starts());
            Assert.Contains("bridge server started on 127.0.0.1:12544 (own HTTP/WebSocket server)", Log());
            Assert.Equal(1, (int)Get("version")["protocol"]);
        }

        /// <summary>
        /// Counts non-overlapping occurrences from how much the text shrinks once they are removed:
        /// a 30-character text holding two 5-character hits shrinks to 20, giving (30 - 20) / 5 =
        /// 2.
        /// </summary>
        private static int CountIn(string text, string what) { return (text.Length - text.Replace(what, "").Length) / what.Length; }

        [Fact]
        public void VersionListsWhatTheClientMayUse()
        {
            JObject v = Get("version");
            Assert.Equal("ninjabridge", (string)v["product"]);
            // Bars are stamped with their opening time, which the history tests below depend on.
            Assert.Equal("open", (string)v["barTime"]);
            Assert.Contains("trading", v["capabilities"].Values<string>());
            Assert.Contains("vap", v["capabilities"].Values<string>());
        }

        [Fact]
        public void SymbolsAreTheCuratedListThenEveryOtherFutureWithItsContract()
        {
            JArray symbols = (JArray)Get("symbols")["symbols"];
            // The order is part of the answer: the curated roots come first, so ZN is at index 10.
            Assert.Equal(new[] { "MNQ", "MES", "M2K", "MYM", "MGC", "MCL", "NQ", "ES", "CL", "GC", "ZN" }, symbols.Select(s => (string)s["id"]));
            JToken zn = symbols[10];
            Assert.Equal("10-Year T-Note", (string)zn["description"]);
            Assert.Equal("Cbot", (string)zn["exchange"]);
            Assert.Equal(15.625, (double)zn["tickValueLoss"]);
            Assert.Equal(1000, (int)zn["contractSize"]);
            Assert.Equal(6, (int)zn["decimals"]);
            // The contract is the front month: a quarterly one, expiring in the next quarter at most.
            Instrument front = Instrument.GetInstrument("MNQ " + (string)symbols[0]["contract"], true);
            Assert.Equal(0, front.Expiry.Month % 3);
            Assert.InRange(front.Expiry, DateTime.Today, DateTime.Today.AddDays(100));
        }

        [Fact]
        public void AccountAndPositionsAreThoseOfTheFirstAccount()
        {
            Instrument mym = Contract("MYM", 1);
            Trade(mym, 40000);
            // Read before the order, since earlier tests may already have changed this account.
            double balance = (double)Get("account")["balance"];
            Assert.Equal("ok", (string)Post("order/place", "Sim101", "\"contract\":\"" + mym.FullName + "\",\"side\":\"buy\",\"qty\":2")["s"]);
            Trade(mym, 40010);
            JObject account = Get("account");
            Assert.Equal("Sim101", (string)account["login"]);
            Assert.Equal(balance - 1, (double)account["balance"]);          // the commission of 2 contracts
            Assert.Equal(balance - 1 + 10, (double)account["equity"]);      // 10 points × 2 × 0.5
            JToken position = Get("positions")["positions"].Single(p => (string)p["id"] == mym.FullName);
            Assert.Equal("{\"id\":\"" + mym.FullName + "\",\"symbolId\":\"MYM\",\"type\":\"BUY\",\"qty\":2,\"entryPrice\":40000,\"pnl\":10}", Compact(position));
            // Leaves the account flat for later tests that read its positions or equity.
            Post("position/close", "Sim101", "\"id\":\"" + mym.FullName + "\"");
        }

        /// 10:00:05, 10:00:40, 10:01:00 (exactly on a minute) and 10:02:20 of the day before.
        private static Instrument HistoryContract()
        {
            Instrument es = Contract("ES", 1);
            // The store outlives each test, so the four ticks go in only while the contract has no
            // day bar; later calls reuse them.
            if (((JArray)Get("history?symbol=" + es.FullName + "&tf=1D")["bars"]).Count == 0)
                {
                    TickStore.Add(es, Day.AddHours(10).AddSeconds(5), 100, 99.75, 100, 1);
                    TickStore.Add(es, Day.AddHours(10).AddSeconds(40), 101, 100.75, 101, 2);
                    TickStore.Add(es, Day.AddHours(10).AddMinutes(1), 99.5, 99.5, 99.75, 3);
                    TickStore.Add(es, Day.AddHours(10).AddMinutes(2).AddSeconds(20), 100.25, 100, 100.25, 4);
                }
            return es;
        }

        [Fact]
        public void HistoryGivesOhlcvBarsStampedWithTheirOpenTime()
        {
            Instrument es = HistoryContract();
            // The store stamps a minute bar with its ceiling minute, so 10:00:05, 10:00:40 and
            // 10:01:00 share the bar closing at 10:01 and 10:02:20 gets the one closing at 10:03;
            // reported at their opens 10:00 and 10:02, the first has open 100, high 101, low 99.5,
            // close 99.5 and volume 1 + 2 + 3 = 6.
            JObject h = Get("history?symbol=" + es.FullName + "&tf=1&bars=500");
            Assert.Equal("[{\"time\":" + WallMs(Day.AddHours(10)) + ",\"open\":100,\"high\":101,\"low\":99.5,\"close\":99.5,\"volume\":6},"
                + "{\"time\":" + WallMs(Day.AddHours(10).AddMinutes(2)) + ",\"open\":100.25,\"high\":100.25,\"low\":100.25,\"close\":100.25,\"volume\":4}]", Compact(h["bars"]));
            // bars=1 keeps only the newest bar.
            Assert.Single(Get("history?symbol=" + es.FullName + "&tf=1&bars=1")["bars"]);
            Assert.Equal("unknown-symbol", (string)Get("history?symbol=XYZ&tf=1")["reason"]);
        }

        [Fact]
        public void EachTimeframeFormGivesItsBarsAndOpenTimes()
        {
            Instrument es = HistoryContract();
            DateTime ten = Day.AddHours(10);
            Func<string, long[]> opens = tf => Get("history?symbol=" + es.FullName + "&tf=" + tf)["bars"].Select(b => (long)b["time"]).ToArray();
            Func<DateTime[], long[]> ms = times => times.Select(WallMs).ToArray();
            // Two-minute ceilings put the first three ticks under 10:02 and the last under 10:04,
            // giving opens 10:00 and 10:02.
            Assert.Equal(ms(new[] { ten, ten.AddMinutes(2) }), opens("2"));
            // Thirty-second ceilings give 10:00:30, then 10:01:00 twice, then 10:02:30: three bars
            // opening at 10:00, 10:00:30 and 10:02.
            Assert.Equal(ms(new[] { ten, ten.AddSeconds(30), ten.AddMinutes(2) }), opens("30S"));
            // Tick bars open at the previous bar's time; the first at its own.
            Assert.Equal(ms(new[] { ten.AddSeconds(5), ten.AddSeconds(5), ten.AddSeconds(40), ten.AddMinutes(1) }), opens("T"));
            // With 3T the first three ticks share one bar stamped by its last tick, 10:01:00, and
            // the fourth starts a second; both report 10:01:00, the first by its own stamp, the
            // second by the previous bar's.
            Assert.Equal(ms(new[] { ten.AddMinutes(1), ten.AddMinutes(1) }), opens("3T"));
            Assert.Equal(ms(new[] { Day }), opens("D"));
            Assert.Equal(opens("D"), opens("1D"));
            // ((DayOfWeek + 6) % 7) is the number of days back to Monday: 0 for a Monday, 6 for a
            // Sunday.
            Assert.Equal(ms(new[] { Day.AddDays(-(((int)Day.DayOfWeek + 6) % 7)) }), opens("W"));
            // Day.AddDays(1 - Day.Day) is the first of Day's month, matching the store's month
            // stamp.
            Assert.Equal(ms(new[] { Day.AddDays(1 - Day.Day) }), opens("1M"));
            // A zero or negative count, an unknown unit, a zero tick count and a count after D are
            // all refused.
            foreach (string bad in new[] { "0", "5X", "-1", "0T", "D2" })
                Assert.Equal("bad-timeframe", (string)Get("history?symbol=" + es.FullName + "&tf=" + bad)["reason"]);
        }

        /// Seven trades of the day before on NQ: up-tick at the ask; down-tick at the ask; unchanged at the bid;
        /// up-tick between the quotes; unchanged without quotes; at the bid exactly on 11:01:00; down-tick
        /// between the quotes at 11:01:30.
        private static Instrument TradesContract()
        {
            Instrument nq = Contract("NQ", 1);
            DateTime t = Day.AddHours(11);
            // As with the ES seed, the seven ticks go in only while the contract has no day bar.
            if (((JArray)Get("history?symbol=" + nq.FullName + "&tf=1D")["bars"]).Count == 0)
            {
                TickStore.Add(nq, t.AddSeconds(10), 100.25, 100, 100.25, 2);
                TickStore.Add(nq, t.AddSeconds(20), 100, 99.75, 100, 3);
                TickStore.Add(nq, t.AddSeconds(30), 100, 100, 100.25, 4);
                TickStore.Add(nq, t.AddSeconds(40), 100.25, 100, 100.5, 1);
                TickStore.Add(nq, t.AddSeconds(50), 100.25, 0, 0, 6);
                TickStore.Add(nq, t.AddMinutes(1), 100, 100, 100.25, 5);
                TickStore.Add(nq, t.AddSeconds(90), 99.75, 99.5, 100, 7);
            }
            return nq;
        }

        [Fact]
        public void DeltaSplitsEachMinuteBarIntoBuysAndSells()
        {
            Instrument nq = TradesContract();
            JObject d = Get("delta?symbol=" + nq.FullName + "&tf=1&bars=2");
            // The total counts all seven stored trades, not only those inside the returned bars.
            Assert.Equal(7, (int)d["ticksTotal"]);
            // The quote rule first, the tick rule between or without quotes; the trade on 11:01:00 closes the first bar.
            Assert.Equal("[{\"time\":" + WallMs(Day.AddHours(11)) + ",\"delta\":3,\"deltaHigh\":8,\"deltaLow\":0,\"buyVolume\":12,\"sellVolume\":9,\"volume\":21,\"ticks\":6},"
                + "{\"time\":" + WallMs(Day.AddHours(11).AddMinutes(1)) + ",\"delta\":-7,\"deltaHigh\":0,\"deltaLow\":-7,\"buyVolume\":0,\"sellVolume\":7,\"volume\":7,\"ticks\":1}]", Compact(d["bars"]));
            // The trade on 11:01:00 closes the bar before the oldest one asked for, so it counts in no bar.
            Assert.Equal(Compact(d["bars"][1]), Compact(Get("delta?symbol=" + nq.FullName + "&tf=1&bars=1")["bars"][0]));
            // Daily bars are refused for delta.
            Assert.Equal("intraday-only", (string)Get("delta?symbol=" + nq.FullName + "&tf=D")["reason"]);
            // A contract five quarters out has no stored ticks, so there is nothing to split.
            Assert.Equal("no-bars", (string)Get("delta?symbol=" + Contract("NQ", 5).FullName + "&tf=1")["reason"]);
        }

        [Fact]
        public void PrintsAreTheClassifiedTradesOfTheClosedRange()
        {
            Instrument nq = TradesContract();
            DateTime t = Day.AddHours(11);
            // Both ends are included: the trades at 11:00:10 and 11:01:00 are the first and last
            // of the six prints.
            JObject p = Get("prints?symbol=" + nq.FullName + "&from=" + WallMs(t.AddSeconds(10)) + "&to=" + WallMs(t.AddMinutes(1)));
            // Each print carries time, price, volume, side as 1 or -1, then bid and ask; the
            // unquoted trade keeps its zeros.
            Assert.Equal("[[" + WallMs(t.AddSeconds(10)) + ",100.25,2,1,100,100.25],[" + WallMs(t.AddSeconds(20)) + ",100,3,1,99.75,100],[" + WallMs(t.AddSeconds(30))
                + ",100,4,-1,100,100.25],[" + WallMs(t.AddSeconds(40)) + ",100.25,1,1,100,100.5],[" + WallMs(t.AddSeconds(50)) + ",100.25,6,1,0,0],["
                + WallMs(t.AddMinutes(1)) + ",100,5,-1,100,100.25]]", Compact(p["prints"]));
            Assert.Equal("error", (string)Get("prints?symbol=XYZ")["s"]);
        }

        [Fact]
        public void VapBucketsVolumeByTimeAndPriceOverTheHalfOpenRange()
        {
            Instrument nq = TradesContract();
            DateTime t = Day.AddHours(11);
            // The end is excluded, so the 5-lot at 11:01:00 is left out; price 100 holds a 4-lot
            // sell and a 3-lot buy, price 100.25 three buys totalling 9, and the levels fit the
            // order price, sell volume, buy volume, sell count, buy count.
            JObject v = Get("vap?symbol=" + nq.FullName + "&from=" + WallMs(t) + "&to=" + WallMs(t.AddMinutes(1)) + "&step=60000");
            Assert.Equal("[{\"t\":" + WallMs(t) + ",\"l\":[[100,4,3,1,1],[100.25,0,9,0,3]]}]", Compact(v["buckets"]));
        }

        [Fact]
        public void PrintsAndVapClampTheirRanges()
        {
            Instrument cl = Contract("CL", 1);
            DateTime to = Day.AddHours(20);
            // Ticks seven and five hours before `to`; only the later one falls within the six
            // hours prints allow.
            TickStore.Add(cl, to.AddHours(-7), 70, 69.99, 70, 1);
            TickStore.Add(cl, to.AddHours(-5), 71, 70.99, 71, 2);
            // Prints keep at most 6 h before `to`.
            Assert.Equal(new[] { WallMs(to.AddHours(-5)) }, Get("prints?symbol=" + cl.FullName + "&from=" + WallMs(to.AddHours(-8)) + "&to=" + WallMs(to))["prints"].Select(x => (long)x[0]));
            string vap = "vap?symbol=" + cl.FullName;
            // An empty range falls back to the hour before `to`, and the 1-second step is raised
            // to a minute.
            JObject inverted = Get(vap + "&from=" + WallMs(to) + "&to=" + WallMs(to) + "&step=1000");
            Assert.Equal(WallMs(to) - 3600000, (long)inverted["from"]);
            Assert.Equal(60000, (long)inverted["step"]);
            // Three days back is cut to 26 hours before `to`.
            Assert.Equal(WallMs(to) - 26 * 3600000L, (long)Get(vap + "&from=" + WallMs(to.AddDays(-3)) + "&to=" + WallMs(to))["from"]);
            long before = WallMs(DateTime.Now);
            // A `to` a day ahead is pulled back to about a minute past now; the clock is read
            // before and after the request to bound it.
            long clamped = (long)Get(vap + "&to=" + WallMs(DateTime.Now.AddDays(1)))["to"];
            Assert.InRange(clamped, before + 60000, WallMs(DateTime.Now) + 60000);
        }

        [Fact]
        public void FixedAnswersForTicksSessionsAndUnknownRoutes()
        {
            Assert.Equal("empty", (string)Get("ticks?symbol=MNQ")["status"]);
            Assert.Empty(Get("sessions")["sessions"]);
            HttpResponseMessage missing = Send(HttpMethod.Get, "/api/v1/depth");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("not-found", (string)Json(missing)["reason"]);
        }

        [Fact]
        public void CorsAnswersTheAllowedOriginsAndRefusesOthersReadably()
        {
            // A loopback origin on another port is echoed back, and a request without any Origin
            // passes.
            HttpResponseMessage loopback = Send(HttpMethod.Get, "/api/v1/version", origin: "http://localhost:5173");
            Assert.Equal("http://localhost:5173", loopback.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/api/v1/version", origin: null).StatusCode);

            // Sent outside the helper so the preflight can carry its private-network request
            // header alongside the origin.
            HttpResponseMessage p = new HttpClient().SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:" + MT5TVBridgeServer.Port + "/api/v1/trading/order/place")
            { Headers = { { "Origin", Origin }, { "Access-Control-Request-Private-Network", "true" } } }).Result;
            Assert.Equal(HttpStatusCode.NoContent, p.StatusCode);
            Assert.Equal(Origin, p.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", p.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
            Assert.Contains("POST", p.Headers.GetValues("Access-Control-Allow-Methods").Single());

            // A foreign origin gets 403 with a readable JSON body, while the allow-origin header
            // names the allowed origin, not the refused one.
            HttpResponseMessage foreign = Send(HttpMethod.Get, "/api/v1/version", origin: "http://evil.example");
            Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
            Assert.Equal("{\"s\":\"error\",\"reason\":\"forbidden-origin\"}", foreign.Content.ReadAsStringAsync().Result);
            Assert.Equal(Origin, foreign.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("refused origin \"http://evil.example\" for /api/v1/version", Log());
        }

        [Fact]
        public void WebSocketPushesLiveTradeWindowsOfTheSubscribedSymbol()
        {
            Instrument mgc = Contract("MGC", 1);
            using (var ws = new WsClient())
            {
                // The welcome's client id is eight characters long.
                Assert.Equal(8, ws.Id.Length);
                // The first window is consumed here, so the windows gathered below hold only the
                // three trades that follow.
                Assert.NotNull(ws.SubscribeLive(mgc, 2400));
                // A down-tick at the ask, an up-tick at the bid, then an up-tick between the quotes: one window or a
                // few, every trade in their prints.
                TickStore.Trade(mgc, 2399.9, 2399.8, 2399.9, 2);
                TickStore.Trade(mgc, 2400.2, 2400.2, 2400.3, 3);
                TickStore.Trade(mgc, 2400.6, 2400.2, 2400.7, 4);
                var windows = new JArray();
                while (windows.Sum(w => (double)w["volume"]) < 9) windows.Add(ws.Next("tick"));
                Assert.Equal(mgc.FullName, (string)windows[0]["symbol"]);
                Assert.Equal(new[] { 1, -1, 1 }, windows.SelectMany(w => w["prints"]).Select(x => (int)x[3]));
                // Buy at the ask despite the down-tick, sell at the bid despite the up-tick, buy
                // on the up-tick between quotes: 2 - 3 + 4 = 3, with 2 + 4 = 6 bought.
                Assert.Equal(3, windows.Sum(w => (double)w["delta"]));
                Assert.Equal(6, windows.Sum(w => (double)w["buyVolume"]));
                Assert.Equal(2400.6, (double)windows.Last()["close"]);
                ws.Send("{\"type\":\"unsubscribe\"}");
                // Waiting for the log line keeps the next trade from racing the unsubscribe; that
                // trade must then bring no window.
                Assert.True(Wait(() => Log().Contains("MarketData unsubscribed: " + mgc.FullName)));
                Trade(mgc, 2401);
                Assert.Null(ws.Next("tick", 300));
            }
        }

        [Fact]
        public void ALiveWindowEndsAtTheSecondBoundary()
        {
            // Two quarters out, so the previous test's prices and feed don't mix in.
            Instrument mgc = Contract("MGC", 2);
            using (var ws = new WsClient())
            {
                ws.SubscribeLive(mgc, 2400);
                // Just before a second ends: one trade pushed at once, a second one held by the throttle;
                // a third right after the boundary must not join the held one.
                Wait(() => DateTime.Now.Millisecond >= 960, 2000);
                Trade(mgc, 2401, 1);
                Trade(mgc, 2402, 2);
                int second = DateTime.Now.Second;
                // Waits briefly for the second to change, so the third trade falls past the
                // boundary.
                Wait(() => DateTime.Now.Second != second, 100);
                Trade(mgc, 2403, 4);
                var windows = new JArray();
                while (windows.Sum(w => (double)w["volume"]) < 7) windows.Add(ws.Next("tick"));
                foreach (JToken w in windows)
                    Assert.Single(w["prints"].Select(x => (long)x[0] / 1000).Distinct());
            }
        }

        [Fact]
        public void SubscribersOfOneSymbolShareOneFeedRebuiltWhenAConnectionComesBack()
        {
            Instrument mcl = Contract("MCL", 1);
            string subscribed = "MarketData subscribed (tick series): " + mcl.FullName;
            // Log checks below count only what was written after this mark.
            int mark = Log().Length;
            using (var first = new WsClient())
            using (var second = new WsClient())
            {
                first.SubscribeLive(mcl, 75);
                // The second client subscribes without trading, since the first client's feed is
                // already live.
                second.Send("{\"type\":\"subscribe\",\"symbol\":\"" + mcl.FullName + "\"}");
                Assert.True(Wait(() => Log().Contains("ws " + second.Id + " subscribe " + mcl.FullName)));
                Trade(mcl, 75.01, 5);
                Assert.Equal(75.01, (double)second.Next("tick")["close"]);
                // A single subscription line since the mark shows both clients share one feed.
                Assert.Equal(1, CountIn(Log().Substring(mark), subscribed));
                // Any order or position event pushes "trading" to every client.
                Post("order/place", "Sim101", "\"contract\":\"" + mcl.FullName + "\",\"side\":\"buy\",\"qty\":1,\"type\":\"limit\",\"price\":70");
                // The resting limit buy below the market is enough to push a trading event.
                Assert.NotNull(second.Next("trading"));

                Connection feed = ConnectionNamed("Simulated Data Feed");
                feed.Disconnect();
                feed.Connect();
                // Dropping and restoring the data feed must subscribe the symbol a second time.
                Assert.True(Wait(() => CountIn(Log().Substring(mark), subscribed) == 2));
                Assert.Contains("MarketData rebuilt for", Log().Substring(mark));
                // The first client still receives live windows from the rebuilt feed.
                Assert.NotNull(first.SubscribeLive(mcl, 75.02));
            }
        }
    }
}
