/*
 * Exercises the bridge's trading HTTP routes against simulated NinjaTrader accounts and asserts on
 * the JSON they return. Each test creates its own account and contract, moves the market with
 * Trade, then calls the routes with Post or Get from the shared Bridge helpers and reads the
 * results back. The private helpers at the top build request fragments and pull orders, exits,
 * positions and summaries out of the responses, so the tests can compare whole values. Tests that
 * disconnect connections or switch copy trading on restore them in finally blocks, because the
 * collection shares that state.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using NinjaHost;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using static MT5TVNinja.Tests.Bridge;

namespace MT5TVNinja.Tests
{
    /// Jobs 13-20: the trading routes over the accounts. Each test trades on an account and a contract of its own.
    [Collection("bridge")]
    public class TradingTests
    {
        /// <summary>
        /// Builds the contract field as a JSON fragment, without braces, so callers can join it
        /// with other fields by commas.
        /// </summary>
        private static string On(Instrument i) { return "\"contract\":\"" + i.FullName + "\""; }

        /// <summary>
        /// Returns every order the route lists for the account, whatever its status.
        /// </summary>
        private static JArray Orders(Account a) { return (JArray)Get("trading/orders?account=" + a.Name)["orders"]; }

        /// <summary>
        /// Yields null when no listed order has the id, which lets tests assert that a bracket leg
        /// has disappeared.
        /// </summary>
        private static JToken OrderById(Account a, string id) { return Orders(a).FirstOrDefault(o => (string)o["id"] == id); }

        /// The working exits of the account, stop first.
        private static JToken[] Exits(Account a) { return Orders(a).Where(o => (string)o["status"] == "working" && o["parentType"]?.ToString() == "position").OrderBy(o => (string)o["type"] == "stop" ? 0 : 1).ToArray(); }

        /// <summary>
        /// Positions are keyed by the instrument's full name, so a flat account gives null here
        /// rather than throwing.
        /// </summary>
        private static JToken PositionOf(Account a, Instrument i) { return Get("trading/positions?account=" + a.Name)["positions"].FirstOrDefault(p => (string)p["id"] == i.FullName); }

        /// <summary>
        /// Unwraps the summary object so tests can compare it as serialized text or read single
        /// fields.
        /// </summary>
        private static JObject Summary(Account a) { return (JObject)Get("trading/summary?account=" + a.Name)["summary"]; }

        /// <summary>
        /// The account list, the connection list and the snapshot agree with each other, and
        /// accounts drop out as their connections go down.
        /// </summary>
        [Fact]
        public void AccountsConnectionsAndSnapshotShowWhatCanTrade()
        {
            JArray accounts = (JArray)Get("trading/accounts")["accounts"];
            // Playback and backtest accounts are held out of the list even though their connection
            // is up.
            Assert.Contains(accounts, a => (string)a["id"] == "Sim101" && (string)a["type"] == "sim");
            Assert.Contains(accounts, a => (string)a["id"] == "DEMO1001" && (string)a["type"] == "live");
            Assert.DoesNotContain(accounts, a => (string)a["id"] == "Playback101" || (string)a["id"] == "Backtest");
            Assert.Equal(new[] { "Simulated Data Feed/Simulator/Connected", "Tradovate/Tradovate/Connected", "Playback Connection/Playback/Connected" },
                Get("trading/connections")["connections"].Select(c => c["name"] + "/" + c["provider"] + "/" + c["status"]));
            JObject snapshot = Get("trading/snapshot");
            // The snapshot carries one data entry per listed account.
            Assert.Equal(accounts.Count, ((JArray)snapshot["data"]).Count);
            Assert.Equal(50000, (double)snapshot["data"].Single(d => (string)d["accountId"] == "DEMO1001")["summary"]["balance"]);

            // Sim accounts stay while any connection is up; others only while their own is.
            Account other = NewAccount("Filtered");
            // Each connection is found by name so that all three can be disconnected here and
            // reconnected in finally.
            Connection[] all = new[] { "Simulated Data Feed", "Tradovate", "Playback Connection" }.Select(ConnectionNamed).ToArray();
            Func<string[]> listed = () => Get("trading/accounts")["accounts"].Select(a => (string)a["id"]).ToArray();
            try
            {
                // With the simulated feed down, Sim101 is still listed because Tradovate and
                // Playback stay up, but the new non-sim account has lost its own connection.
                all[0].Disconnect();
                Assert.Contains("Sim101", listed());
                Assert.DoesNotContain(other.Name, listed());
                all[1].Disconnect();
                all[2].Disconnect();
                // With every connection down, not even the sim accounts remain.
                Assert.Empty(listed());
            }
            finally { foreach (Connection c in all) c.Connect(); }
            // Runs after reconnecting, so it shows the filtered account returns once its
            // connection is back.
            Assert.Contains(other.Name, listed());
        }

        /// <summary>
        /// Buys 2 at 2000 and sells 1 at 2010, leaving one closed lot and one open lot, each worth
        /// 50 at 2010.
        /// </summary>
        [Fact]
        public void SummaryGivesBalanceEquityAndPnlFallingBackToCashPlusOpenPnl()
        {
            Instrument m2k = Contract("M2K", 1);
            Account a = NewAccount("Summary");
            Trade(m2k, 2000);
            Post("order/place", a.Name, On(m2k) + ",\"side\":\"buy\",\"qty\":2");
            Trade(m2k, 2010);
            Post("order/place", a.Name, On(m2k) + ",\"side\":\"sell\",\"qty\":1");
            JObject s = Summary(a);
            // Equity is the balance plus open P&L here: 50048.5 + 50 = 50098.5.
            Assert.Equal("{\"accountId\":\"Summary\",\"currency\":\"USD\",\"balance\":50048.5,\"equity\":50098.5,\"openPnl\":50,\"closedPnl\":50}", s.ToString(Newtonsoft.Json.Formatting.None));
            // An account that doesn't report its net liquidation: equity is cash plus open P&L.
            Account noNet = NewAccount("NoNetLiquidation");
            // A zero net liquidation sends the summary to its fallback.
            noNet.Configure(AccountItem.NetLiquidation, 0);
            Post("order/place", noNet.Name, On(m2k) + ",\"side\":\"sell\",\"qty\":1");
            Trade(m2k, 2000);
            // Selling 1 at 2010 and then trading at 2000 gives an open P&L of 50 on the short, so
            // equity is 49999.5 + 50.
            Assert.Equal(49999.5 + 50, (double)Summary(noNet)["equity"]);
        }

        /// <summary>
        /// A Tradovate account reports its risk limits, and its liquidation level trails the equity
        /// peak.
        /// </summary>
        [Fact]
        public void TradovateSummaryHasTheRiskLimitsAndTheLiquidationLevelOfThePeak()
        {
            Instrument mes = Contract("MES", 2);
            Account a = Platform.NewTradovateAccount("TradovateSummary", ConnectionNamed("Tradovate"));
            JObject s = Summary(a);
            Assert.Equal("{\"trailingMaxDrawdown\":2000,\"dailyLossLimit\":1000,\"weeklyLossLimit\":2500,\"weeklyProfitLoss\":0}", s["risk"].ToString(Newtonsoft.Json.Formatting.None));
            // The starting liquidation is 50000 − 2000, the trailing max drawdown taken from the
            // starting balance.
            Assert.Equal(48000, (double)s["liquidation"]);
            // A plain account has no risk block at all, not an empty one.
            Assert.Null(Summary(NewAccount("NoRisk"))["risk"]);
            // A closed trade makes a new peak, which is read from the Tradovate API.
            Trade(mes, 5000);
            Post("order/place", a.Name, On(mes) + ",\"side\":\"buy\",\"qty\":1");
            Trade(mes, 5010);
            Post("position/close", a.Name, "\"id\":\"" + mes.FullName + "\"");
            // Buying at 5000 and closing at 5010 lifts the peak to 50050, so liquidation becomes
            // 50050 − 2000 = 48050; Wait is needed because the new peak arrives later than the
            // close.
            Assert.True(Wait(() => (double)Summary(a)["liquidation"] == 48050));
            s = Summary(a);
            Assert.NotNull(s["liquidationAt"]);
            Assert.Equal("Tradovate trailing max drawdown 2000 from the peak 50050 (Intraday)", (string)s["liquidationRule"]);
        }

        /// <summary>
        /// A pending limit entry lists its stop and target as inactive legs; once it fills, those
        /// legs become a working OCO pair on the position.
        /// </summary>
        [Fact]
        public void PendingEntryShowsItsBracketLegsWhichGoOnThePositionAsAnOcoPairOnFill()
        {
            Instrument mes = Contract("MES", 3);
            Account a = NewAccount("Orders");
            Trade(mes, 5010);
            // The limit at 5000 sits below the 5010 last price, so it stays pending and the legs
            // cannot activate yet.
            JToken entry = Post("order/place", a.Name, On(mes) + ",\"side\":\"buy\",\"qty\":2,\"type\":\"limit\",\"price\":5000,\"stopLoss\":4990,\"takeProfit\":5020")["order"];
            string id = (string)entry["id"];
            // Legs are named after the entry id with "-sl" and "-tp" suffixes, which later lookups
            // depend on.
            Assert.StartsWith("nt", id);   // the id NinjaTrader gave on submit, which the bracket followed
            Assert.Equal(4990, (double)entry["stopLoss"]);
            // The stop leg takes the opposite side and the entry's full quantity, and stays
            // inactive while its parent is pending.
            Assert.Equal("{\"id\":\"" + id + "-sl\",\"type\":\"stop\",\"stopPrice\":4990,\"side\":\"sell\",\"qty\":2,\"status\":\"inactive\",\"parentId\":\"" + id + "\"}",
                Legs(OrderById(a, id + "-sl")));
            Assert.Equal(5020, (double)OrderById(a, id + "-tp")["price"]);

            // A trade at 4999.75 crosses the 5000 limit and fills the entry.
            Trade(mes, 4999.75);
            Assert.True(Wait(() => Exits(a).Length == 2));
            JToken[] exits = Exits(a);
            // Exits sorts the stop first, so index 0 is the stop at 4990 and index 1 the target at
            // 5020.
            Assert.Equal(new[] { 4990.0, 5020.0 }, new[] { (double)exits[0]["stopPrice"], (double)exits[1]["price"] });
            Assert.Equal((string)exits[0]["oco"], (string)exits[1]["oco"]);
            // After the fill, the exits' parent is the position, named by contract, and no longer
            // the entry order.
            Assert.Equal(mes.FullName, (string)exits[0]["parentId"]);
            Assert.Null(OrderById(a, id + "-sl"));
            JToken position = PositionOf(a, mes);
            // The limit filled at its own price, so the average is 5000 and the position carries
            // both bracket levels.
            Assert.Equal(new[] { 2, 5000, 4990, 5020 }, new[] { "qty", "avgPrice", "stopLoss", "takeProfit" }.Select(k => (int)(double)position[k]));
        }

        /// <summary>
        /// Serializes only the chosen keys in a fixed order, so the comparison ignores other fields
        /// and field order; a missing key leaves leg[k] null and the ToString call throws.
        /// </summary>
        private static string Legs(JToken leg)
        {
            return "{" + string.Join(",", new[] { "id", "type", "stopPrice", "side", "qty", "status", "parentId" }.Select(k => "\"" + k + "\":" + leg[k].ToString(Newtonsoft.Json.Formatting.None))) + "}";
        }

        /// <summary>
        /// Covers every order type, reading the account from a long body, the symbol's front month,
        /// and the refusal reason for each bad request.
        /// </summary>
        [Fact]
        public void PlaceSendsEachOrderTypeAndRefusesBadRequests()
        {
            Instrument es = Contract("ES", 3);
            Account a = NewAccount("Place");
            Trade(es, 5000);
            Func<string, JToken> place = fields => Post("order/place", a.Name, On(es) + "," + fields)["order"];
            JToken limit = place("\"side\":\"buy\",\"qty\":1,\"type\":\"limit\",\"price\":4990,\"duration\":\"gtc\"");
            // The limit keeps its GTC duration and stays working because 4990 is below the 5000
            // last price.
            Assert.Equal("limit/4990/GTC/working", limit["type"] + "/" + limit["price"] + "/" + limit["duration"] + "/" + limit["status"]);
            JToken stop = place("\"side\":\"sell\",\"qty\":1,\"type\":\"stop\",\"stopPrice\":4980");
            // With no duration sent, the order comes back as DAY.
            Assert.Equal("stop/4980/DAY", stop["type"] + "/" + stop["stopPrice"] + "/" + stop["duration"]);
            JToken stopLimit = place("\"side\":\"buy\",\"qty\":1,\"type\":\"stopLimit\",\"stopPrice\":5010,\"price\":5011");
            Assert.Equal("stopLimit/5010/5011", stopLimit["type"] + "/" + stopLimit["stopPrice"] + "/" + stopLimit["price"]);
            // A body of a megabyte is read whole: the account comes last.
            JToken market = Json(Send(HttpMethod.Post, "/api/v1/trading/order/place", "{\"note\":\"" + new string('x', 1 << 20) + "\"," + On(es)
                + ",\"side\":\"sell\",\"qty\":1.6,\"accountId\":\"Place\"}"))["order"];
            // A quantity of 1.6 comes back as 2, and the market order fills at the 5000 last
            // price.
            Assert.Equal("market/2/filled/5000", market["type"] + "/" + market["qty"] + "/" + market["status"] + "/" + market["avgFillPrice"]);
            // A bare symbol trades its front month.
            Trade(Front("ES"), 5000);
            // Sending a bare "ES" symbol instead of a contract resolves to the same instrument
            // that Front gives.
            Assert.Equal(Front("ES").FullName, (string)Post("order/place", a.Name, "\"symbol\":\"ES\",\"side\":\"buy\",\"qty\":1")["order"]["contract"]);

            // Checks both the status code and the exact reason text of a refused request.
            Action<HttpStatusCode, string, HttpResponseMessage> refused = (status, reason, r) =>
            {
                Assert.Equal(status, r.StatusCode);
                Assert.Equal(reason, (string)Json(r)["reason"]);
            };
            Func<string, string, HttpResponseMessage> post = (route, body) => Send(HttpMethod.Post, "/api/v1/trading/" + route, body);
            // The account check comes first, so a body with nothing but a side is refused for its
            // missing account.
            refused(HttpStatusCode.BadRequest, "missing account (accountId)", post("order/place", "{\"side\":\"buy\"}"));
            refused(HttpStatusCode.BadRequest, "account Nobody does not exist in NinjaTrader", post("order/place", "{\"accountId\":\"Nobody\"}"));
            string start = "{\"accountId\":\"Place\"," + On(es) + ",";
            refused(HttpStatusCode.BadRequest, "invalid side: hold", post("order/place", start + "\"side\":\"hold\",\"qty\":1}"));
            refused(HttpStatusCode.BadRequest, "invalid quantity", post("order/place", start + "\"side\":\"buy\",\"qty\":0}"));
            refused(HttpStatusCode.BadRequest, "unknown order type: iceberg", post("order/place", start + "\"side\":\"buy\",\"qty\":1,\"type\":\"iceberg\"}"));
            refused(HttpStatusCode.BadRequest, "limit order without a price", post("order/place", start + "\"side\":\"buy\",\"qty\":1,\"type\":\"limit\"}"));
            // A stopLimit that has a price but no stopPrice is refused with this reason.
            refused(HttpStatusCode.BadRequest, "stop-limit order without a price", post("order/place", start + "\"side\":\"buy\",\"qty\":1,\"type\":\"stopLimit\",\"price\":1}"));
            // Only the start of the reason is fixed, so the text after it may vary.
            Assert.StartsWith("cannot find the futures contract for XYZ", (string)Json(post("order/place", "{\"accountId\":\"Place\",\"symbol\":\"XYZ\",\"side\":\"buy\",\"qty\":1}"))["reason"]);
            refused(HttpStatusCode.BadRequest, "order nt999999 does not exist", post("order/modify", "{\"accountId\":\"Place\",\"id\":\"nt999999\"}"));
            refused(HttpStatusCode.BadRequest, "no position on CL", post("position/close", "{\"accountId\":\"Place\",\"id\":\"CL\"}"));
            // Unknown routes answer 404 with the reason "not-found", for POST and GET alike.
            refused(HttpStatusCode.NotFound, "not-found", post("order/replace", "{\"accountId\":\"Place\"}"));
            refused(HttpStatusCode.NotFound, "not-found", Send(HttpMethod.Get, "/api/v1/trading/balances?account=Place"));
            // A GET to orders without an account query parameter is refused like a POST without
            // accountId.
            refused(HttpStatusCode.BadRequest, "missing account (accountId)", Send(HttpMethod.Get, "/api/v1/trading/orders"));
        }

        /// <summary>
        /// Asks the bridge server for the front-month instrument of a root symbol.
        /// </summary>
        private static Instrument Front(string root) { return NinjaTrader.NinjaScript.AddOns.MT5TVBridgeServer.ResolveInstrument(root); }

        /// <summary>
        /// Tick counts become prices, counted from a pending entry's price or from the position's
        /// fill average for a market entry.
        /// </summary>
        [Fact]
        public void TickBracketsCountFromAPendingEntrysPriceOrAMarketEntrysFillAverage()
        {
            Instrument mnq = Contract("MNQ", 1);
            Account a = NewAccount("Ticks");
            Trade(mnq, 101);
            const string ticks = ",\"stopLossTicks\":8,\"takeProfitTicks\":16";
            JToken buy = Post("order/place", a.Name, On(mnq) + ",\"side\":\"buy\",\"qty\":1,\"type\":\"limit\",\"price\":100" + ticks)["order"];
            // At a tick of 0.25, which these numbers imply, a buy at 100 puts the stop 8 ticks
            // below at 98 and the target 16 ticks above at 104.
            Assert.Equal("98/104", buy["stopLoss"] + "/" + buy["takeProfit"]);
            JToken sell = Post("order/place", a.Name, On(mnq) + ",\"side\":\"sell\",\"qty\":1,\"type\":\"stop\",\"stopPrice\":100" + ticks)["order"];
            // A sell mirrors the buy: the stop goes 2 points above 100 and the target 4 points
            // below.
            Assert.Equal("102/96", sell["stopLoss"] + "/" + sell["takeProfit"]);
            // Flattening clears both pending orders before the market part begins.
            Post("account/flatten", a.Name);
            // A short of 2 averaging 101.5: the ticks count from that average, not from the last price.
            Post("order/place", a.Name, On(mnq) + ",\"side\":\"sell\",\"qty\":1");
            Trade(mnq, 102);
            // Short 1 at 101, then sell 1 more at 102, so the short of 2 averages 101.5.
            JToken market = Post("order/place", a.Name, On(mnq) + ",\"side\":\"sell\",\"qty\":1" + ticks)["order"];
            // A market entry's levels are not on the order; they reach the position only after the
            // fill, which is why the test waits.
            Assert.Null(market["stopLoss"]);
            Assert.True(Wait(() => PositionOf(a, mnq)?["takeProfit"] != null));
            // The levels are 101.5 + 2 = 103.5 and 101.5 − 4 = 97.5, computed from the average and
            // not from the 102 last price.
            Assert.Equal("103.5/97.5", PositionOf(a, mnq)["stopLoss"] + "/" + PositionOf(a, mnq)["takeProfit"]);
        }

        /// <summary>
        /// Break-even raises the stop once when price reaches entry + 4 ticks, and a stop set by
        /// hand later is left alone.
        /// </summary>
        [Fact]
        public void BreakEvenMovesTheStopOnceAtItsTrigger()
        {
            Instrument mnq = Contract("MNQ", 2);
            Account a = NewAccount("BreakEven");
            Trade(mnq, 100);
            Post("order/place", a.Name, On(mnq) + ",\"side\":\"buy\",\"qty\":1,\"stopLossTicks\":8,\"breakEvenTicks\":4,\"breakEvenPlusTicks\":1");
            // Waits for the log line that shows break-even is armed, so the trades below cannot
            // come too early.
            Assert.True(Wait(() => Log().Contains("break-even armed " + a.Name + "|" + mnq.FullName)));
            Func<double> stop = () => (double)PositionOf(a, mnq)["stopLoss"];
            // Entry 100 with 8 ticks of stop gives 98.
            Assert.Equal(98, stop());
            Trade(mnq, 100.75);
            Trade(mnq, 101);
            // At 100.75 the 4-tick trigger of 101 is not reached; at 101 it is, and the stop moves
            // to 100 + 1 tick = 100.25.
            Assert.True(Wait(() => stop() == 100.25));
            Post("position/brackets", a.Name, "\"id\":\"" + mnq.FullName + "\",\"stopLoss\":99");
            Trade(mnq, 101.5);
            // The pause gives any second move time to show before the test checks that the manual
            // 99 stop held.
            Thread.Sleep(300);
            Assert.Equal(99, stop());
        }

        /// <summary>
        /// Changes to legs show up on the entry's levels, and changes to the entry's levels create
        /// or remove legs.
        /// </summary>
        [Fact]
        public void ModifyAndCancelReachOrdersTheirPendingLevelsAndTheirLegs()
        {
            Instrument mes = Contract("MES", 4);
            Account a = NewAccount("Modify");
            Trade(mes, 5000);
            string id = (string)Post("order/place", a.Name, On(mes) + ",\"side\":\"buy\",\"qty\":1,\"type\":\"limit\",\"price\":4990,\"stopLoss\":4980,\"takeProfit\":5010")["order"]["id"];
            JToken changed = Post("order/modify", a.Name, "\"id\":\"" + id + "\",\"price\":4992,\"qty\":2")["order"];
            Assert.Equal("4992/2/working", changed["price"] + "/" + changed["qty"] + "/" + changed["status"]);
            // Modifying the "-sl" leg by its own id changes its stop price.
            Assert.Equal(4981, (double)Post("order/modify", a.Name, "\"id\":\"" + id + "-sl\",\"stopPrice\":4981")["order"]["stopPrice"]);
            Assert.Equal("cancelled", (string)Post("order/cancel", a.Name, "\"id\":\"" + id + "-tp\"")["order"]["status"]);
            JToken entry = OrderById(a, id);
            // The entry reports the leg's new stop and loses its takeProfit once the "-tp" leg is
            // cancelled.
            Assert.Equal(4981, (double)entry["stopLoss"]);
            Assert.Null(entry["takeProfit"]);
            Post("order/cancel", a.Name, "\"id\":\"" + id + "-sl\"");
            Assert.Null(OrderById(a, id)["stopLoss"]);
            Assert.Null(OrderById(a, id + "-sl"));
            // Levels sent on the entry itself file a new bracket.
            Assert.Equal(5015, (double)Post("order/modify", a.Name, "\"id\":\"" + id + "\",\"takeProfit\":5015")["order"]["takeProfit"]);
            Assert.Equal(5015, (double)OrderById(a, id + "-tp")["price"]);
            Assert.Equal("cancelled", (string)Post("order/cancel", a.Name, "\"id\":\"" + id + "\"")["order"]["status"]);
            // Cancelling the entry also removes its remaining leg.
            Assert.Null(OrderById(a, id + "-tp"));
            // A cancelled entry can no longer be modified, and the reply gives the reason instead
            // of an order.
            Assert.Equal("order " + id + " is no longer active", (string)Post("order/modify", a.Name, "\"id\":\"" + id + "\",\"price\":4993")["reason"]);
        }

        /// <summary>
        /// Sending both levels when both exits exist moves them in place; a change in how many
        /// levels are sent replaces the orders instead.
        /// </summary>
        [Fact]
        public void PositionBracketsAreChangedInPlaceReplacedOrReducedToOneLevel()
        {
            Instrument m2k = Contract("M2K", 2);
            Account a = NewAccount("PositionBrackets");
            Trade(m2k, 2000);
            Post("order/place", a.Name, On(m2k) + ",\"side\":\"buy\",\"qty\":2");
            // Sets the levels using the root "M2K" rather than the full name, then returns the
            // working exits with the stop first.
            Func<string, JToken[]> set = levels => { Post("position/brackets", a.Name, "\"id\":\"M2K\"" + levels); return Exits(a); };
            JToken[] pair = set(",\"stopLoss\":1990,\"takeProfit\":2020");
            // The long of 2 gets sell exits for the full 2 contracts.
            Assert.Equal("sell/2/1990/2020", pair[0]["side"] + "/" + pair[0]["qty"] + "/" + pair[0]["stopPrice"] + "/" + pair[1]["price"]);
            Assert.NotNull((string)pair[0]["oco"]);
            Assert.Equal((string)pair[0]["oco"], (string)pair[1]["oco"]);
            JToken[] moved = set(",\"stopLoss\":1991,\"takeProfit\":2021");
            // Sending both levels again keeps the same order ids, so the orders were changed in
            // place.
            Assert.Equal(pair.Select(o => (string)o["id"]), moved.Select(o => (string)o["id"]));
            Assert.Equal("1991/2021", moved[0]["stopPrice"] + "/" + moved[1]["price"]);
            // Sending only a stop leaves one exit with no OCO group, under a new id.
            JToken[] single = set(",\"stopLoss\":1991");
            Assert.Equal("stop", (string)single.Single()["type"]);
            Assert.Null(single[0]["oco"]);
            Assert.DoesNotContain((string)single[0]["id"], pair.Select(o => (string)o["id"]));
            JToken[] replaced = set(",\"stopLoss\":1992,\"takeProfit\":2022");
            Assert.Equal(2, replaced.Length);
            // Going back to two levels replaces the single stop with new orders.
            Assert.NotEqual((string)single[0]["id"], (string)replaced[0]["id"]);
            // A request with no levels cancels every exit.
            Assert.Empty(set(""));
        }

        /// <summary>
        /// Reversing sends twice the position size and drops the old exits; closing sends the size
        /// still open.
        /// </summary>
        [Fact]
        public void CloseAndReverseTakeTheExitsAlongAndReverseSendsTwiceTheQuantity()
        {
            Instrument mym = Contract("MYM", 2);
            Account a = NewAccount("Reverse");
            Trade(mym, 40000);
            Post("order/place", a.Name, On(mym) + ",\"side\":\"buy\",\"qty\":2");
            Post("position/brackets", a.Name, "\"id\":\"" + mym.FullName + "\",\"stopLoss\":39900,\"takeProfit\":40100");
            JToken reverse = Post("position/reverse", a.Name, "\"id\":\"MYM\"")["order"];
            // A long of 2 is reversed with a sell of 4, which leaves a short of 2.
            Assert.Equal("sell/4/filled", reverse["side"] + "/" + reverse["qty"] + "/" + reverse["status"]);
            Assert.Equal(-2, (int)PositionOf(a, mym)["qty"]);
            Assert.Empty(Exits(a));
            JToken close = Post("position/close", a.Name, "\"id\":\"" + mym.FullName + "\"")["order"];
            // Closing the short of 2 takes a buy of 2, after which no position remains.
            Assert.Equal("buy/2", close["side"] + "/" + close["qty"]);
            Assert.Null(PositionOf(a, mym));
        }

        /// <summary>
        /// The exits shrink with the position, and once it is flat they are cancelled.
        /// </summary>
        [Fact]
        public void ExitsFollowThePositionAndGoWhenItIsFlat()
        {
            Instrument mgc = Contract("MGC", 3);
            Account a = NewAccount("Follow");
            Trade(mgc, 2400);
            Post("order/place", a.Name, On(mgc) + ",\"side\":\"buy\",\"qty\":3");
            Post("position/brackets", a.Name, "\"id\":\"MGC\",\"stopLoss\":2390,\"takeProfit\":2410");
            Post("order/place", a.Name, On(mgc) + ",\"side\":\"sell\",\"qty\":1");
            // Selling 1 of the 3 brings both exits down to the remaining 2.
            Assert.True(Wait(() => Exits(a).All(o => (int)o["qty"] == 2)));
            Post("order/place", a.Name, On(mgc) + ",\"side\":\"sell\",\"qty\":2");
            Assert.True(Wait(() => Exits(a).Length == 0));
            // The log line reports how many protective orders went, here the stop and the target.
            Assert.Contains("position closed on " + mgc.FullName + ", cancelling 2 protective orders", Log());
        }

        /// <summary>
        /// Flatten acts on the one account unless copy trading is on, in which case it acts on
        /// every account.
        /// </summary>
        [Fact]
        public void FlattenClosesTheAccountOrEveryAccountWhenCopyTradingIsOn()
        {
            Instrument cl = Contract("CL", 2);
            Account a = NewAccount("Flatten"), b = NewAccount("Copied");
            Trade(cl, 70);
            Post("order/place", a.Name, On(cl) + ",\"side\":\"buy\",\"qty\":1");
            Post("order/place", a.Name, On(cl) + ",\"side\":\"buy\",\"qty\":1,\"type\":\"limit\",\"price\":60");
            Post("order/place", b.Name, On(cl) + ",\"side\":\"sell\",\"qty\":1");
            // The reply counts the cancelled limit at 60 and the closed long, one each.
            Assert.Equal("{\"s\":\"ok\",\"scope\":\"account\",\"cancelled\":1,\"closed\":1}", Post("account/flatten", a.Name).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Null(PositionOf(a, cl));
            Assert.DoesNotContain(Orders(a), o => (string)o["status"] == "working");
            // The other account's short is untouched by an account-scoped flatten.
            Assert.NotNull(PositionOf(b, cl));
            CopyTrading.Copying = true;
            // The flag is static, so it is reset in finally to keep other tests from seeing it.
            try { Assert.Equal("all", (string)Post("account/flatten", a.Name)["scope"]); }
            finally { CopyTrading.Copying = false; }
            Assert.Null(PositionOf(b, cl));
        }

        /// <summary>
        /// Executions combine two history sources with a live fill, filtered by symbol and time,
        /// and each row carries a commission.
        /// </summary>
        [Fact]
        public void ExecutionsMergeTheDatabaseAndTheBrokerAndChargeEachFill()
        {
            Instrument mes = Contract("MES", 5);
            Account a = Platform.NewTradovateAccount("TradovateExecutions", ConnectionNamed("Tradovate"));
            DateTime day = DateTime.Today.AddDays(-1).AddHours(10);
            Execution db = a.AddHistory(mes, true, 2, 5500, day, true, false);
            Execution broker = a.AddHistory(mes, false, 2, 5510, day.AddMinutes(5), false, true);
            // This fill lies five days before day, so the from bound below leaves it out.
            a.AddHistory(mes, false, 1, 5400, day.AddDays(-5), true, true);   // before the range
            Trade(mes, 5000);
            string live = (string)Post("order/place", a.Name, On(mes) + ",\"side\":\"buy\",\"qty\":1")["order"]["id"];
            // from is in milliseconds since the Unix epoch, one hour before day, in UTC.
            long from = (long)(day.AddHours(-1).ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
            JToken[] rows = Get("trading/executions?account=" + a.Name + "&symbol=MES&from=" + from)["executions"].ToArray();
            // History rows come first in time order, and the live fill from just now comes third.
            Assert.Equal(new[] { db.ExecutionId, broker.ExecutionId }, rows.Take(2).Select(r => (string)r["id"]));
            Assert.Equal(live, (string)rows[2]["orderId"]);
            // Round-turn share, the broker's own commission, and the fee ledger plus the broker's commission.
            Assert.Equal(new[] { 0.5, 1.0, 0.85 }, rows.Select(r => (double)r["commission"]));
            Assert.Equal("buy/2/5500", rows[0]["side"] + "/" + rows[0]["qty"] + "/" + rows[0]["price"]);
            // Filtering by another symbol returns nothing.
            Assert.Empty(Get("trading/executions?account=" + a.Name + "&symbol=MNQ&from=" + from)["executions"]);

            // The commission template, for a fill with nothing else to go by.
            Account sim = NewAccount("TemplateExecutions");
            sim.AddHistory(mes, true, 3, 5500, day, true, false);
            // Three contracts come to 1.5, so the template charges 0.5 for each contract.
            Assert.Equal(1.5, (double)Get("trading/executions?account=" + sim.Name + "&from=" + from)["executions"].Single()["commission"]);

            // A broker fill at the second of a local one that it doesn't match: nothing from the broker is merged.
            Account b = Platform.NewTradovateAccount("TradovateMismatch", ConnectionNamed("Tradovate"));
            // The broker fill at the same second has a different price, so the test expects the
            // broker's rows to be dropped, including the later one at 5502.
            Execution local = b.AddHistory(mes, true, 1, 5500, day, true, false);
            b.AddHistory(mes, true, 1, 5501, day, false, true);
            b.AddHistory(mes, true, 1, 5502, day.AddMinutes(1), false, true);
            Assert.Equal(new[] { local.ExecutionId }, Get("trading/executions?account=" + b.Name + "&from=" + from)["executions"].Select(r => (string)r["id"]));
        }
    }
}
