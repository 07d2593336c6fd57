#region Using declarations
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
#endregion

// Trading over the TradingView Trading Platform REST API.
//
// Every request is answered from the running NinjaTrader process:
// Account.All, Account.CreateOrder / Submit / Change / Cancel, the positions
// and the execution history.
//
// The SL/TP that TradingView attaches to an order wait in a bracket until
// the entry fills and are then placed on the position as an OCO pair; when
// the position is closed, its protective orders are cancelled with it.
namespace NinjaTrader.NinjaScript.AddOns
{
    internal static class MT5TVTrading
    {
        // The trading routes. route is
        //   "accounts" | "summary" | "orders" | "positions" | "executions" |
        //   "snapshot" | "connections" (GET),
        //   "order/place" | "order/modify" | "order/cancel" | "position/close" |
        //   "position/reverse" | "position/brackets" | "account/flatten" (POST).
        // Trading errors answer 400, other failures 500.
        internal static string Handle(BridgeContext ctx, string route, out int status)
        {
            status = 200;
            try
            {
                // The GET routes only read; an unknown route falls through to the 404 below.
                if (ctx.Request.HttpMethod == "GET")
                {
                    string acc = ctx.Request.QueryString["account"];
                    switch (route)
                    {
                        case "accounts": return "{\"s\":\"ok\",\"accounts\":" + AccountsJson() + "}";
                        case "summary": return "{\"s\":\"ok\",\"summary\":" + SummaryJson(RequireAccount(acc)) + "}";
                        case "orders": return "{\"s\":\"ok\",\"orders\":" + OrdersJson(RequireAccount(acc)) + "}";
                        case "positions": return "{\"s\":\"ok\",\"positions\":" + PositionsJson(RequireAccount(acc)) + "}";
                        case "executions":
                            return "{\"s\":\"ok\",\"executions\":" + ExecutionsJson(RequireAccount(acc),
                                ctx.Request.QueryString["symbol"],
                                ctx.Request.QueryString["from"],
                                ctx.Request.QueryString["to"]) + "}";
                        case "snapshot": return SnapshotJson();
                        case "connections": return "{\"s\":\"ok\",\"connections\":" + ConnectionsJson() + "}";
                    }
                }
                else if (ctx.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = sr.ReadToEnd();

                    // Every POST names an account, and it is checked before the route, so an
                    // unknown route with a bad account answers 400, not 404.
                    Account acc = RequireAccount(JStr(body, "accountId"));
                    string order;
                    switch (route)
                    {
                        case "order/place": order = Place(acc, body); break;
                        case "order/modify": order = Modify(acc, body); break;
                        case "order/cancel": order = Cancel(acc, JStr(body, "id")); break;
                        case "position/close": order = ClosePosition(acc, JStr(body, "id"), false); break;
                        case "position/reverse": order = ClosePosition(acc, JStr(body, "id"), true); break;
                        case "position/brackets": order = SetPositionBrackets(acc, JStr(body, "id"), JNum(body, "stopLoss"), JNum(body, "takeProfit")); break;
                        case "account/flatten": return Flatten(acc);
                        default: status = 404; return "{\"s\":\"error\",\"reason\":\"not-found\"}";
                    }
                    // order is null when a bracket placeholder was not found or after setting
                    // position brackets; it is sent as JSON null.
                    return "{\"s\":\"ok\",\"order\":" + (order ?? "null") + "}";
                }
                status = 404;
                return "{\"s\":\"error\",\"reason\":\"not-found\"}";
            }
            catch (TradingError e)
            {
                status = 400;
                return "{\"s\":\"error\",\"reason\":\"" + Esc(e.Message) + "\"}";
            }
            catch (Exception e)
            {
                MT5TVLog.Write("trading " + route + ": " + e);
                status = 500;
                return "{\"s\":\"error\",\"reason\":\"" + Esc(e.Message) + "\"}";
            }
        }

        // -------------------------------------------------- accounts

        // Account.All also contains the 'Backtest' and 'Playback' accounts;
        // TradingView shows only the trading ones: the connected accounts,
        // and the Sim accounts while any account is connected.
        private static List<Account> TradableAccounts()
        {
            // Account.All is copied under its lock, so the filter does not run while NinjaTrader
            // changes the list.
            List<Account> all;
            lock (Account.All)
                all = new List<Account>(Account.All);

            bool anyConnected = all.Any(IsConnected);
            // Sim accounts are listed only while some account is connected; otherwise the list is
            // empty.
            return all.Where(a => a != null
                && !string.Equals(a.Name, "Backtest", StringComparison.OrdinalIgnoreCase)
                && !a.Name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase)
                && (IsConnected(a) || (IsSim(a) && anyConnected))).ToList();
        }

        private static bool IsConnected(Account a)
        {
            try { return a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; }
            catch { return false; }
        }

        private static bool IsSim(Account a)
        {
            return a.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase);
        }

        // An account by its exact name; its events are hooked on first use.
        private static Account RequireAccount(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new TradingError("missing account (accountId)");

            Account found;
            lock (Account.All)
                found = Account.All.FirstOrDefault(a => a.Name == name);
            if (found == null)
                throw new TradingError("account " + name + " does not exist in NinjaTrader");

            Hook(found);
            return found;
        }

        // ---------------------------------------------- event handling

        private static readonly object gate = new object();
        private static readonly HashSet<Account> hooked = new HashSet<Account>();
        private static readonly Dictionary<string, Bracket> brackets = new Dictionary<string, Bracket>();
        private static readonly Dictionary<string, BreakEvenWatch> breakEvens = new Dictionary<string, BreakEvenWatch>();

        private static void Hook(Account acc)
        {
            lock (gate)
            {
                // The account is added under the gate, but the handlers are attached outside it;
                // the set guarantees each account is hooked only once.
                if (!hooked.Add(acc)) return;
            }
            acc.OrderUpdate += OnOrderUpdate;
            acc.PositionUpdate += OnPositionUpdate;
            MT5TVLog.Write("trading: watching the orders of account " + acc.Name);
        }

        internal static void Unhook()
        {
            lock (gate)
            {
                foreach (Account a in hooked)
                {
                    try
                    {
                        a.OrderUpdate -= OnOrderUpdate;
                        a.PositionUpdate -= OnPositionUpdate;
                    }
                    catch { }
                }
                hooked.Clear();
                brackets.Clear();
                tags.Clear();
            }
        }

        // ------------------------------------------------- serialization

        private static string AccountsJson()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (Account a in TradableAccounts())
            {
                Hook(a);
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":\"").Append(Esc(a.Name)).Append("\",\"name\":\"").Append(Esc(a.Name))
                  .Append("\",\"currency\":\"USD\",\"type\":\"").Append(IsSim(a) ? "sim" : "live").Append("\",\"connected\":true}");
            }
            return sb.Append(']').ToString();
        }

        // The NinjaTrader connections with their name, provider, order
        // status and price status.
        internal static string ConnectionsJson()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            try
            {
                List<Connection> all;
                lock (Connection.Connections)
                    all = new List<Connection>(Connection.Connections);

                foreach (Connection c in all)
                {
                    if (c == null) continue;
                    string name = "", provider = "";
                    try { name = c.Options != null ? c.Options.Name : ""; } catch { }
                    try { provider = c.Options != null ? c.Options.Provider.ToString() : ""; } catch { }
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"name\":\"").Append(Esc(name)).Append("\",\"provider\":\"").Append(Esc(provider))
                      .Append("\",\"status\":\"").Append(c.Status.ToString())
                      .Append("\",\"priceStatus\":\"").Append(c.PriceStatus.ToString()).Append("\"}");
                }
            }
            catch (Exception e) { MT5TVLog.Write("connections: " + e.Message); }
            return sb.Append(']').ToString();
        }

        private static string SummaryJson(Account a)
        {
            double balance = Get(a, AccountItem.CashValue);
            double openPnL = Get(a, AccountItem.UnrealizedProfitLoss);
            double closedPnL = Get(a, AccountItem.RealizedProfitLoss);
            double netLiq = Get(a, AccountItem.NetLiquidation);
            // NetLiquidation of zero is taken as not reported, and equity falls back to balance
            // plus open P&L.
            double equity = netLiq != 0 ? netLiq : balance + openPnL;

            return "{\"accountId\":\"" + Esc(a.Name) + "\",\"currency\":\"USD\",\"balance\":" + Num(balance)
                + ",\"equity\":" + Num(equity) + ",\"openPnl\":" + Num(openPnL) + ",\"closedPnl\":" + Num(closedPnL) + "}";
        }

        private static double Get(Account a, AccountItem item)
        {
            try { return a.Get(item, Currency.UsDollar); }
            catch { return 0; }
        }

        // ----------------------------------------------- order identity

        private sealed class OrderTag
        {
            public string Id;
            public string Text;       // the rejection or error comment
            public DateTime Updated;
            public string ParentId;   // protective orders: the position they hold for
            public string PositionId; // (instrument full name)
            public string Kind;       // "sl" / "tp"
            public string Oco;
        }

        private static readonly Dictionary<string, OrderTag> tags = new Dictionary<string, OrderTag>();
        private static readonly ConditionalWeakTable<Order, string> fallbackIds = new ConditionalWeakTable<Order, string>();
        private static long nextId;

        // NinjaTrader order ids are stable numbers, so they double as the API
        // ids; an order without one yet gets an id from a counter.
        private static string IdOf(Order o)
        {
            // "nt" ids come from NinjaTrader's order id; until an order has one it gets an "nx" id
            // kept in a weak table, so the same object keeps the same id until it is collected.
            if (o.Id > 0) return "nt" + o.Id.ToString(CultureInfo.InvariantCulture);
            return fallbackIds.GetValue(o, _ => "nx" + Interlocked.Increment(ref nextId).ToString());
        }

        /// <summary>
        /// A tag is created on first sight and kept by id, so the exit marks and error text survive
        /// across requests.
        /// </summary>
        private static OrderTag TagOf(Order o)
        {
            string id = IdOf(o);
            lock (gate)
            {
                OrderTag t;
                if (!tags.TryGetValue(id, out t))
                {
                    t = new OrderTag { Id = id, Updated = o.Time };
                    tags[id] = t;
                }
                return t;
            }
        }

        private static Order[] OrdersOf(Account acc)
        {
            lock (acc.Orders)
                return acc.Orders.ToArray();
        }

        private static Order FindOrder(Account acc, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return OrdersOf(acc).FirstOrDefault(o => TagOf(o).Id == id);
        }

        private static string OrdersJson(Account acc)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (Order o in OrdersOf(acc))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(OrderJson(acc, o));
            }

            // SL/TP of a bracket whose entry has not filled yet are shown
            // as the orders they will become: 'inactive' placeholders
            List<Bracket> pending;
            // Only unsent brackets of this account are listed; once sent, the SL/TP appear as real
            // orders.
            lock (gate)
                pending = brackets.Values.Where(b => b.Account == acc && !b.Sent).ToList();
            foreach (Bracket b in pending)
                foreach (string child in VirtualChildren(b.Entry, b))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(child);
                }
            return sb.Append(']').ToString();
        }

        private static IEnumerable<string> VirtualChildren(Order entry, Bracket b)
        {
            string side = IsBuy(entry.OrderAction) ? "sell" : "buy";
            string symbol = Esc(entry.Instrument.MasterInstrument.Name);
            var common = "\"accountId\":\"" + Esc(b.Account.Name) + "\",\"symbol\":\"" + symbol + "\",\"side\":\"" + side
                + "\",\"qty\":" + entry.Quantity.ToString() + ",\"filledQty\":0,\"status\":\"inactive\",\"duration\":\"GTC\""
                + ",\"time\":" + Ms(entry.Time).ToString() + ",\"parentId\":\"" + b.EntryId + "\",\"parentType\":\"order\"";
            if (!double.IsNaN(b.StopLoss))
                yield return "{\"id\":\"" + b.EntryId + "-sl\",\"type\":\"stop\",\"stopPrice\":" + Num(b.StopLoss) + "," + common + "}";
            if (!double.IsNaN(b.TakeProfit))
                yield return "{\"id\":\"" + b.EntryId + "-tp\",\"type\":\"limit\",\"price\":" + Num(b.TakeProfit) + "," + common + "}";
        }

        private static string OrderJson(Account acc, Order o)
        {
            OrderTag tag = TagOf(o);
            var sb = new StringBuilder("{");
            sb.Append("\"id\":\"").Append(tag.Id).Append("\",\"accountId\":\"").Append(Esc(acc.Name))
              .Append("\",\"symbol\":\"").Append(Esc(o.Instrument.MasterInstrument.Name))
              .Append("\",\"contract\":\"").Append(Esc(ContractOf(o.Instrument)))
              .Append("\",\"side\":\"").Append(IsBuy(o.OrderAction) ? "buy" : "sell")
              .Append("\",\"type\":\"").Append(KindOf(o.OrderType))
              .Append("\",\"qty\":").Append(o.Quantity)
              .Append(",\"filledQty\":").Append(o.Filled);

            if (o.OrderType == OrderType.Limit || o.OrderType == OrderType.StopLimit || o.OrderType == OrderType.MIT)
                sb.Append(",\"price\":").Append(Num(o.LimitPrice));
            if (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit)
                sb.Append(",\"stopPrice\":").Append(Num(o.StopPrice));
            if (o.Filled > 0)
                sb.Append(",\"avgFillPrice\":").Append(Num(o.AverageFillPrice));

            sb.Append(",\"status\":\"").Append(StateOf(o.OrderState))
              .Append("\",\"duration\":\"").Append(o.TimeInForce == TimeInForce.Gtc ? "GTC" : "DAY")
              .Append("\",\"time\":").Append(Ms(o.Time))
              .Append(",\"updateTime\":").Append(Ms(tag.Updated > o.Time ? tag.Updated : o.Time));

            if (tag.ParentId != null)
                sb.Append(",\"parentId\":\"").Append(Esc(tag.ParentId)).Append("\",\"parentType\":\"position\"");
            if (!string.IsNullOrEmpty(o.Oco))
                sb.Append(",\"oco\":\"").Append(Esc(o.Oco)).Append('"');

            // While the bracket waits for its entry to fill, the working
            // order carries its own SL/TP prices.
            Bracket b;
            lock (gate)
                b = brackets.TryGetValue(tag.Id, out b) && !b.Sent ? b : null;
            if (b != null && !IsFinal(o.OrderState))
            {
                if (!double.IsNaN(b.StopLoss)) sb.Append(",\"stopLoss\":").Append(Num(b.StopLoss));
                if (!double.IsNaN(b.TakeProfit)) sb.Append(",\"takeProfit\":").Append(Num(b.TakeProfit));
            }
            if (!string.IsNullOrEmpty(tag.Text))
                sb.Append(",\"text\":\"").Append(Esc(tag.Text)).Append('"');
            return sb.Append('}').ToString();
        }

        private static bool IsBuy(OrderAction action)
        {
            return action == OrderAction.Buy || action == OrderAction.BuyToCover;
        }

        private static string KindOf(OrderType type)
        {
            switch (type)
            {
                case OrderType.Market: return "market";
                case OrderType.StopMarket: return "stop";
                case OrderType.StopLimit: return "stopLimit";
                default: return "limit";   // Limit, MIT
            }
        }

        private static bool IsFinal(OrderState state)
        {
            return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected;
        }

        private static string StateOf(OrderState state)
        {
            switch (state)
            {
                case OrderState.Filled: return "filled";
                case OrderState.Cancelled: return "cancelled";
                case OrderState.Rejected: return "rejected";
                case OrderState.Initialized:
                case OrderState.Submitted: return "placing";
                case OrderState.Unknown: return "inactive";
                default: return "working";
            }
        }

        // Session fills and, when a period is given, the fills of the local
        // database and of the broker's own history over that period.
        private static string ExecutionsJson(Account acc, string symbol, string fromMs = null, string toMs = null)
        {
            Execution[] list;
            lock (acc.Executions)
                list = acc.Executions.ToArray();

            long from, to;
            if (long.TryParse(fromMs, out from) && from > 0)
            {
                // A missing or not later end means up to now, plus a minute for fills just
                // arriving.
                if (!long.TryParse(toMs, out to) || to <= from)
                    to = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds + 60000;

                // the database keeps its times in the NinjaTrader time zone
                try
                {
                    TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
                    DateTime fromDb = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(from), tz), DateTimeKind.Unspecified);
                    DateTime toDb = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(to), tz), DateTimeKind.Unspecified);

                    // Fills already in the session list are skipped by execution id, so a fill in
                    // memory and in the database appears only once.
                    var seen = new HashSet<string>(list.Select(x => x.ExecutionId));
                    var all = new List<Execution>(list);
                    foreach (Execution e in Execution.DbGet(acc, fromDb, toDb))
                        if (e != null && e.Instrument != null && seen.Add(e.ExecutionId)) all.Add(e);
                    list = all.OrderBy(x => x.Time).ToArray();
                }
                catch (Exception e)
                {
                    MT5TVLog.Write("trading: execution history of " + acc.Name + " from the NinjaTrader database: " + e.Message);
                }

                list = WithBrokerExecutions(acc, list, from, to);
            }

            var tradeCost = TradeCosts(list);
            // Fees are awaited only when a period was asked for; the plain list starts the query
            // in the background and shows the fees on a later request.
            BrokerFees(acc, list, from > 0);

            var sb = new StringBuilder("[");
            bool first = true;
            foreach (Execution e in list)
            {
                string sym = e.Instrument.MasterInstrument.Name;
                if (!string.IsNullOrEmpty(symbol) && !string.Equals(sym, symbol, StringComparison.OrdinalIgnoreCase)) continue;
                bool buy = IsBuyExecution(e);
                Order order = null;
                try { order = e.Order; } catch { }
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":\"").Append(Esc(e.ExecutionId)).Append("\",\"accountId\":\"").Append(Esc(acc.Name))
                  .Append("\",\"orderId\":\"").Append(order != null ? TagOf(order).Id : Esc(e.OrderId))
                  .Append("\",\"symbol\":\"").Append(Esc(sym))
                  .Append("\",\"side\":\"").Append(buy ? "buy" : "sell")
                  .Append("\",\"qty\":").Append(e.Quantity)
                  .Append(",\"price\":").Append(Num(e.Price))
                  .Append(",\"commission\":").Append(Num(CostOf(acc, e, tradeCost)))
                  .Append(",\"time\":").Append(Ms(e.Time)).Append('}');
            }
            return sb.Append(']').ToString();
        }

        // The commission of each execution from the closed trades of Trade
        // Performance: a round turn's commission and fee are split between
        // its entry and its exit
        private static Dictionary<string, double> TradeCosts(Execution[] list)
        {
            var map = new Dictionary<string, double>();
            try
            {
                if (list.Length == 0) return map;
                SystemPerformance perf = SystemPerformance.Calculate(list);
                if (perf == null || perf.AllTrades == null) return map;
                foreach (Trade tr in perf.AllTrades)
                {
                    // The round turn's commission plus fee is split evenly. Example: 4.20 in total
                    // gives 2.10 to the entry and 2.10 to the exit; a fill in several trades adds
                    // up all its shares.
                    double cost = Math.Abs(tr.Commission) + Math.Abs(tr.Fee);
                    if (cost <= 0 || tr.Entry == null || tr.Exit == null) continue;
                    Add(map, tr.Entry.ExecutionId, cost / 2);
                    Add(map, tr.Exit.ExecutionId, cost / 2);
                }
            }
            catch (Exception e) { MT5TVLog.Write("trading: commissions from Trade Performance: " + e.Message); }
            return map;
        }

        private static bool IsBuyExecution(Execution e)
        {
            try { if (e.Order != null) return IsBuy(e.Order.OrderAction); } catch { }
            return e.MarketPosition == MarketPosition.Long;
        }

#pragma warning disable 612, 618
        // Asks the broker connection for its own execution history over the
        // requested period (the adapter's QueryPastExecutionsAsync) and merges
        // the executions the local store does not have, in time order
        private static Execution[] WithBrokerExecutions(Account acc, Execution[] local, long fromMs, long toMs)
        {
            try
            {
                if (acc == null || acc.Provider == Provider.Playback || acc.Connection == null || acc.Connection.Adapter == null)
                    return local;
                object adapter = acc.Connection.Adapter;
                MethodInfo query = adapter.GetType().GetMethod("QueryPastExecutionsAsync");
                if (query == null) return local;   // connection without history support

                TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
                DateTime fromUtc = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(fromMs), tz), DateTimeKind.Unspecified);
                DateTime toUtc = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(toMs), tz), DateTimeKind.Unspecified);
                DateTime nowLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMinutes(-2), tz);

                List<Execution> all = null;
                lock (remoteCache)
                {
                    KeyValuePair<DateTime, List<Execution>> cached;
                    // Broker history is reused for 60 seconds per account, because each query can
                    // take up to 20 seconds per window.
                    if (remoteCache.TryGetValue(acc.Name, out cached) && (DateTime.UtcNow - cached.Key).TotalSeconds < 60)
                        all = cached.Value;
                }
                if (all == null)
                {
                    all = new List<Execution>();
                    // The query range is widened by a day on each side, so fills near midnight in
                    // another time zone are still returned; the fills are filtered to the exact
                    // period later.
                    DateTime rf = fromUtc.Date.AddDays(-1), rt = toUtc.Date.AddDays(1);
                    // the broker caps the range of one query; a "Too long
                    // range" rejection halves the window and tries again
                    int window = 30;
                    while (rt > rf)
                    {
                        // Windows run backwards from the end of the range; each one ends where the
                        // previous one began, so the whole range is covered without overlap.
                        DateTime from = rt.AddDays(-window) < rf ? rf : rt.AddDays(-window), to = rt;
                        IEnumerable res;
                        try
                        {
                            object sync = Activator.CreateInstance(query.GetParameters()[2].ParameterType);
                            Task task = query.Invoke(adapter, new object[] { from, to, sync }) as Task;
                            // A query that does not finish in 20 seconds, or fails, leaves the
                            // local list as it is instead of half a history.
                            if (task == null || !task.Wait(TimeSpan.FromSeconds(20)) || task.Status != TaskStatus.RanToCompletion)
                                return local;
                            res = task.GetType().GetProperty("Result").GetValue(task, null) as IEnumerable;
                        }
                        catch (Exception qe)
                        {
                            string qm = (qe.InnerException ?? qe).Message ?? "";
                            if (qe is AggregateException && qe.InnerException != null && qe.InnerException.InnerException != null)
                                qm += " " + qe.InnerException.InnerException.Message;
                            // A "Too long range" rejection halves the window and retries the same
                            // end: 30, 15, 7, 3, 1 days. At one day the error is rethrown and the
                            // local list is kept.
                            if (qm.IndexOf("Too long range", StringComparison.OrdinalIgnoreCase) >= 0 && window > 1)
                            {
                                window = Math.Max(1, window / 2);
                                continue;   // try this range again, shorter
                            }
                            throw;
                        }
                        if (res != null)
                            foreach (Execution ex in res)
                                if (ex != null && ex.Account != null && ex.Account.Name == acc.Name) all.Add(ex);
                        rt = from;
                    }
                    lock (remoteCache)
                        remoteCache[acc.Name] = new KeyValuePair<DateTime, List<Execution>>(DateTime.UtcNow, all);
                    MT5TVLog.Write("trading: " + acc.Name + ": " + all.Count + " executions at the broker (" + rf.ToString("yyyy-MM-dd") + " .. " + toUtc.ToString("yyyy-MM-dd") + ", " + window + " days per request)");
                }

                // match candidates by time, price and side; quantities of the
                // already known ones are consumed per key
                Func<Execution, string> key = e => e.Time.ToString("yyyyMMddHHmmss") + "|" + Math.Round(e.Price, 4).ToString(CultureInfo.InvariantCulture) + "|" + (IsBuyExecution(e) ? "b" : "s");
                var have = new Dictionary<string, int>();
                var haveTime = new HashSet<string>();
                foreach (Execution e in local) if (e != null) { haveTime.Add(e.Time.ToString("yyyyMMddHHmmss")); int c; have.TryGetValue(key(e), out c); have[key(e)] = c + e.Quantity; }

                var extra = new List<Execution>();
                int byName = 0;
                var cloneMi = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (Execution r in all.OrderBy(e => e.Time))
                {
                    // Broker fills from the last two minutes are skipped, since the local store
                    // may not have received them yet and they would look new.
                    if (r.Time < fromUtc || r.Time > toUtc || r.Time > nowLocal || r.Quantity <= 0) continue;
                    string k = key(r);
                    int c;
                    have.TryGetValue(k, out c);
                    // The local quantity per key is used up as broker fills match it; only broker
                    // fills beyond the local quantity are new.
                    if (c >= r.Quantity) { have[k] = c - r.Quantity; continue; }
                    // An unmatched broker fill in a second that already has a local fill means the
                    // two histories disagree; merging could count a fill twice, so nothing is
                    // merged.
                    if (haveTime.Contains(r.Time.ToString("yyyyMMddHHmmss")))
                    {
                        // a local fill at the same second that does not match
                        // it: the histories disagree, so the local one stays
                        MT5TVLog.Write("trading: " + acc.Name + ": broker execution " + r.ExecutionId + " at " + r.Time.ToString("yyyy-MM-dd HH:mm:ss") + " does not match the local ones; broker history not merged");
                        return local;
                    }
                    if (r.Instrument == null) { byName++; continue; }   // contract not loaded here
                    // The broker execution is cloned and given a "broker-" id, so it cannot clash
                    // with a local id and the cached broker object is never changed.
                    Execution copy = (Execution)cloneMi.Invoke(r, null);
                    copy.ExecutionId = "broker-" + r.ExecutionId;
                    extra.Add(copy);
                }
                if (extra.Count == 0 && byName == 0) return local;
                MT5TVLog.Write("trading: " + acc.Name + ": " + extra.Count + " executions only at the broker added to the history" + (byName > 0 ? " (" + byName + " without instrument skipped)" : ""));
                return local.Concat(extra).OrderBy(e => e.Time).ToArray();
            }
            catch (Exception e)
            {
                MT5TVLog.Write("trading: executions at the broker for " + (acc != null ? acc.Name : "?") + ": " + (e.InnerException ?? e).ToString().Replace(Environment.NewLine, " | "));
                return local;
            }
        }

        // Commission facts from the broker connection: the adapter's
        // QueryPastExecutionFeesAsync answers the fees per execution key, and
        // the commissions of its execution history are paired with the fills.
        private static readonly Dictionary<string, KeyValuePair<DateTime, List<Execution>>> remoteCache = new Dictionary<string, KeyValuePair<DateTime, List<Execution>>>();
        private static readonly Dictionary<string, double> feeCache = new Dictionary<string, double>();
        private static readonly Dictionary<string, DateTime> feeQueriedAt = new Dictionary<string, DateTime>();
        private static readonly HashSet<string> feeQueryRunning = new HashSet<string>();

        // The fee query runs in the background unless the caller waits for
        // it; one query per account runs at a time, and without waiting an
        // account is asked at most once a minute. The fees found are cached.
        private static void BrokerFees(Account acc, Execution[] list, bool wait)
        {
            try
            {
                List<Execution> need;
                lock (feeCache)
                    need = list.Where(e => e != null && !feeCache.ContainsKey(e.ExecutionId)).ToList();
                if (need.Count == 0 || acc == null || acc.Connection == null || acc.Connection.Adapter == null) return;

                lock (feeQueriedAt)
                {
                    // Only one fee query per account runs at a time; a request arriving during it
                    // returns without fees rather than starting another.
                    if (feeQueryRunning.Contains(acc.Name)) return;
                    DateTime asked;
                    // Without waiting, an account is queried at most once a minute; a waiting
                    // request still queries but is recorded as the latest attempt.
                    if (!wait && feeQueriedAt.TryGetValue(acc.Name, out asked) && (DateTime.UtcNow - asked).TotalSeconds < 60) return;
                    feeQueriedAt[acc.Name] = DateTime.UtcNow;
                    feeQueryRunning.Add(acc.Name);
                }
                object adapter = acc.Connection.Adapter;
                MethodInfo query = adapter.GetType().GetMethod("QueryPastExecutionFeesAsync");
                if (query == null)
                {
                    lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name);
                    return;                                     // not a broker connection
                }

                DateTime start = need.Min(e => e.Time).Date.AddDays(-1), end = need.Max(e => e.Time).Date.AddDays(2);
                var cloneMi = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
                var sent = new List<Execution>();
                var original = new Dictionary<Execution, Execution>();
                foreach (Execution e in need)
                {
                    // the broker's key is the numeric part before the first '_'
                    string id = e.ExecutionId ?? "";
                    int us = id.IndexOf('_');
                    string key = us > 0 ? id.Substring(0, us) : id;
                    long num;
                    if (!long.TryParse(key, out num)) continue;
                    // A clone carries the broker key as its id so the original execution is not
                    // changed; the original map leads the fees back to it.
                    Execution copy = (Execution)cloneMi.Invoke(e, null);
                    copy.ExecutionId = key;
                    sent.Add(copy);
                    original[copy] = e;
                }
                if (sent.Count == 0)
                {
                    lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name);
                    return;
                }

                Task task = query.Invoke(adapter, new object[] { start, end, sent }) as Task;
                if (task == null)
                {
                    lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name);
                    return;
                }
                Action collect = () =>
                {
                    try
                    {
                        if (task.Status != TaskStatus.RanToCompletion) return;
                        var fees = task.GetType().GetProperty("Result").GetValue(task, null) as System.Collections.IDictionary;
                        var byLong = new Dictionary<long, Execution>();
                        foreach (var kv in original)
                        {
                            // Fees may come back keyed by the execution's own numeric Id or by the
                            // parsed key, so both point to the original.
                            byLong[kv.Value.Id] = kv.Value;
                            long l;
                            if (long.TryParse(kv.Key.ExecutionId, out l)) byLong[l] = kv.Value;
                        }
                        int cost = 0;
                        lock (feeCache)
                            if (fees != null)
                                foreach (System.Collections.DictionaryEntry de in fees)
                                {
                                    Execution ex;
                                    if (!(de.Key is long) || !byLong.TryGetValue((long)de.Key, out ex)) continue;
                                    double paid = 0;
                                    var items = de.Value as System.Collections.IEnumerable;
                                    if (items != null)
                                        foreach (object i in items)
                                        {
                                            Type t = i.GetType();
                                            double delta = Convert.ToDouble(t.GetProperty("Delta").GetValue(i, null));
                                            double fee = Convert.ToDouble(t.GetProperty("OriginalFee").GetValue(i, null));
                                            // a negative Delta is the charge itself
                                            paid += delta < 0 ? -delta : Math.Abs(fee);
                                        }
                                    feeCache[ex.ExecutionId] = paid;
                                    if (paid > 0) cost++;
                                }

                        // the commissions of the broker's execution history
                        // are paired with the fills by account, time and size
                        int conn = 0;
                        try
                        {
                            MethodInfo histQ = adapter.GetType().GetMethod("QueryPastExecutionsAsync");
                            if (histQ != null)
                            {
                              object histSync = Activator.CreateInstance(histQ.GetParameters()[2].ParameterType);
                              Task lt = histQ.Invoke(adapter, new object[] { start, end, histSync }) as Task;
                              IEnumerable ledger = lt != null && lt.Wait(TimeSpan.FromSeconds(20))
                                  && lt.Status == TaskStatus.RanToCompletion
                                  ? lt.GetType().GetProperty("Result").GetValue(lt, null) as IEnumerable : null;
                              Func<string, DateTime, int, string> key2 = (name, time, qty)
                                  => name + "|" + time.ToString("yyyyMMddHHmmss") + "|" + qty;
                              var fills = new Dictionary<string, Queue<Execution>>();
                              foreach (Execution e in original.Values)
                              {
                                  string k = key2(acc.Name, e.Time, e.Quantity);
                                  Queue<Execution> q;
                                  if (!fills.TryGetValue(k, out q)) fills[k] = q = new Queue<Execution>();
                                  q.Enqueue(e);
                              }
                              if (ledger != null)
                                  foreach (Execution r in ledger)
                                      if (r == null || r.Account == null || r.Account.Name != acc.Name) continue;
                                      else
                                      {
                                          double c = Math.Abs(r.Commission);
                                          Queue<Execution> q;
                                          // Broker commissions are matched to fills by account,
                                          // second and quantity; each fill in a queue is used
                                          // once, so two equal fills at the same second each get
                                          // one commission.
                                          if (c <= 0 || !fills.TryGetValue(key2(acc.Name, r.Time, r.Quantity), out q) || q.Count == 0) continue;
                                          Execution f = q.Dequeue();
                                          // The commission is added to the fee already cached for
                                          // the fill, not written over it.
                                          lock (feeCache) { double old; feeCache.TryGetValue(f.ExecutionId, out old); feeCache[f.ExecutionId] = old + c; }
                                          conn++;
                                      }
                            }
                        }
                        catch (Exception e) { MT5TVLog.Write("trading: Tradovate commission " + acc.Name + ": " + (e.InnerException ?? e).Message); }
                        MT5TVLog.Write("trading: broker fees " + acc.Name + ": " + cost + "/" + sent.Count + " executions (" + (fees != null ? fees.Count : 0) + " keys), commission on " + conn);
                    }
                    catch (Exception e)
                    {
                        MT5TVLog.Write("trading: broker fees " + acc.Name + ": " + e.ToString().Replace(Environment.NewLine, " | "));
                    }
                    finally { lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name); }
                };
                if (wait)
                {
                    task.Wait(TimeSpan.FromSeconds(20));
                    collect();
                }
                else task.ContinueWith(_ => collect());
            }
            catch (Exception e)
            {
                lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name);
                MT5TVLog.Write("trading: broker fees " + (acc != null ? acc.Name : "?") + ": " + (e.InnerException ?? e).ToString().Replace(Environment.NewLine, " | "));
            }
        }
#pragma warning restore 612, 618

        private static void Add(Dictionary<string, double> map, string key, double value)
        {
            if (string.IsNullOrEmpty(key)) return;
            double c;
            map[key] = map.TryGetValue(key, out c) ? c + value : value;
        }

        // A fill's own commission and fee; without them the broker's fee of
        // the execution, then the closed trade list, then the account's
        // commission table.
        private static double CostOf(Account acc, Execution e, Dictionary<string, double> tradeCosts)
        {
            double cost = 0;
            try { cost = Math.Abs(e.Commission) + Math.Abs(e.Fee); } catch { }
            if (cost > 0) return cost;

            double fee;
            lock (feeCache) if (feeCache.TryGetValue(e.ExecutionId, out fee) && fee > 0) return fee;
            if (tradeCosts != null && tradeCosts.TryGetValue(e.ExecutionId, out fee) && fee > 0) return fee;
            return SafeCost(acc, e);
        }

        private static double SafeCost(Account acc, Execution e)
        {
            double cost = 0;
            try { cost = Math.Abs(e.Commission) + Math.Abs(e.Fee); } catch { }
            if (cost > 0) return cost;
            try
            {
                if (acc != null && acc.Commission != null && e.Instrument != null)
                    cost = Math.Abs(acc.Commission.GetWithMinimum(e.Instrument, e.Quantity));
            }
            catch { }
            return cost;
        }

        private static Position[] PositionsOf(Account acc)
        {
            lock (acc.Positions)
                return acc.Positions.ToArray();
        }

        private static string PositionsJson(Account acc)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (Position p in PositionsOf(acc))
            {
                if (p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) continue;
                int qty = p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.Quantity;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":\"").Append(Esc(p.Instrument.FullName)).Append("\",\"accountId\":\"").Append(Esc(acc.Name))
                  .Append("\",\"symbol\":\"").Append(Esc(p.Instrument.MasterInstrument.Name))
                  .Append("\",\"contract\":\"").Append(Esc(ContractOf(p.Instrument)))
                  .Append("\",\"qty\":").Append(qty)
                  .Append(",\"avgPrice\":").Append(Num(p.AveragePrice));

                double last = LastPrice(p.Instrument);
                if (last > 0) sb.Append(",\"last\":").Append(Num(last));

                double profit;
                try { profit = p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue); }
                catch { profit = double.NaN; }
                if (!double.IsNaN(profit) && !double.IsInfinity(profit)) sb.Append(",\"unrealized\":").Append(Num(profit));

                // SL/TP placed on the position
                Order sl = ExitOf(acc, p.Instrument, "sl");
                Order tp = ExitOf(acc, p.Instrument, "tp");
                if (sl != null) sb.Append(",\"stopLoss\":").Append(Num(sl.StopPrice));
                if (tp != null) sb.Append(",\"takeProfit\":").Append(Num(tp.LimitPrice));
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        // A tradable contract name: 'MNQ 12-26' for a futures contract with
        // an expiry, the full name otherwise
        private static string ContractOf(Instrument instrument)
        {
            try
            {
                if (instrument.MasterInstrument.InstrumentType == InstrumentType.Future
                    && instrument.Expiry.Year > 2000)
                    return instrument.MasterInstrument.Name + " "
                        + instrument.Expiry.ToString("MM-yy", CultureInfo.InvariantCulture);
            }
            catch { }
            return instrument.FullName;
        }

        private static double LastPrice(Instrument instrument)
        {
            try
            {
                MarketData md = instrument.MarketData;
                if (md != null && md.Last != null) return md.Last.Price;
            }
            catch { }
            return 0;
        }

        private static string SnapshotJson()
        {
            List<Account> accounts = TradableAccounts();
            var sb = new StringBuilder("{\"s\":\"ok\",\"connections\":").Append(ConnectionsJson())
                .Append(",\"accounts\":").Append(AccountsJson()).Append(",\"data\":[");
            bool first = true;
            foreach (Account a in accounts)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"accountId\":\"").Append(Esc(a.Name))
                  .Append("\",\"summary\":").Append(SummaryJson(a))
                  .Append(",\"orders\":").Append(OrdersJson(a))
                  .Append(",\"positions\":").Append(PositionsJson(a))
                  .Append(",\"executions\":").Append(ExecutionsJson(a, null))
                  .Append('}');
            }
            return sb.Append("]}").ToString();
        }

        // ---------------------------------------------- request parsing

        // A new order from TradingView. SL/TP sent with it, as prices or as
        // ticks, wait in a bracket until the entry fills.
        private static string Place(Account acc, string body)
        {
            string symbol = JStr(body, "symbol");
            Instrument instrument = TradableInstrument(JStr(body, "contract"), symbol);
            string side = JStr(body, "side");
            if (side != "buy" && side != "sell")
                throw new TradingError("invalid side: " + side);
            OrderAction action = side == "buy" ? OrderAction.Buy : OrderAction.Sell;

            double qtyValue = JNum(body, "qty");
            // The quantity is rounded to whole contracts; NaN, zero and negative values are
            // rejected.
            int qty = double.IsNaN(qtyValue) ? 0 : (int)Math.Round(qtyValue);
            if (qty <= 0) throw new TradingError("invalid quantity");

            string type = JStr(body, "type") ?? "market";
            double price = JNum(body, "price");
            double stopPrice = JNum(body, "stopPrice");
            OrderType orderType;
            switch (type)
            {
                case "market":
                    orderType = OrderType.Market;
                    price = 0;
                    stopPrice = 0;
                    break;
                case "limit":
                    orderType = OrderType.Limit;
                    stopPrice = 0;
                    if (double.IsNaN(price)) throw new TradingError("limit order without a price");
                    break;
                case "stop":
                    orderType = OrderType.StopMarket;
                    price = 0;
                    if (double.IsNaN(stopPrice)) throw new TradingError("stop order without a trigger price");
                    break;
                case "stopLimit":
                    orderType = OrderType.StopLimit;
                    if (double.IsNaN(price) || double.IsNaN(stopPrice)) throw new TradingError("stop-limit order without a price");
                    break;
                default:
                    throw new TradingError("unknown order type: " + type);
            }

            TimeInForce tif = string.Equals(JStr(body, "duration"), "GTC", StringComparison.OrdinalIgnoreCase) ? TimeInForce.Gtc : TimeInForce.Day;
            Order order = acc.CreateOrder(instrument, action, orderType, OrderEntry.Manual, tif, qty,
                double.IsNaN(price) ? 0 : price, double.IsNaN(stopPrice) ? 0 : stopPrice, "", "TV", Globals.MaxDate, null);
            if (order == null) throw new TradingError("NinjaTrader did not create the order");
            OrderTag tag = TagOf(order);

            double stopLoss = JNum(body, "stopLoss");
            double takeProfit = JNum(body, "takeProfit");
            double slTicks = JNum(body, "stopLossTicks");
            double tpTicks = JNum(body, "takeProfitTicks");
            // Zero or negative tick counts mean the side is not wanted; NaN marks it absent
            // throughout.
            if (slTicks <= 0) slTicks = double.NaN;
            if (tpTicks <= 0) tpTicks = double.NaN;
            double beTrigger = JNum(body, "breakEvenTicks");
            double bePlus = JNum(body, "breakEvenPlusTicks");
            if (beTrigger <= 0) beTrigger = double.NaN;
            if (double.IsNaN(bePlus) || bePlus < 0) bePlus = 0;
            // Without a trigger the plus-ticks are meaningless, so both become NaN and no
            // break-even is armed.
            if (double.IsNaN(beTrigger)) bePlus = double.NaN;

            // a priced entry turns the ticks into prices from its own price;
            // a market entry keeps them until its average fill price is known
            if ((!double.IsNaN(slTicks) || !double.IsNaN(tpTicks)) && orderType != OrderType.Market)
            {
                double reference = orderType == OrderType.StopMarket ? stopPrice : price;
                double tick = instrument.MasterInstrument.TickSize;
                int dir = action == OrderAction.Buy ? 1 : -1;
                if (!double.IsNaN(slTicks) && double.IsNaN(stopLoss))
                    stopLoss = instrument.MasterInstrument.RoundToTickSize(reference - dir * slTicks * tick);
                if (!double.IsNaN(tpTicks) && double.IsNaN(takeProfit))
                    takeProfit = instrument.MasterInstrument.RoundToTickSize(reference + dir * tpTicks * tick);
                // The ticks are cleared once converted so SendExits does not recompute them from
                // the fill price.
                slTicks = double.NaN;
                tpTicks = double.NaN;
            }

            // A bracket is stored only when some exit or a break-even rule was sent; a plain order
            // leaves no entry behind.
            if (!double.IsNaN(stopLoss) || !double.IsNaN(takeProfit) || !double.IsNaN(slTicks) || !double.IsNaN(tpTicks) || !double.IsNaN(beTrigger))
            {
                lock (gate)
                    brackets[tag.Id] = new Bracket
                    {
                        Account = acc,
                        EntryId = tag.Id,
                        Entry = order,
                        StopLoss = stopLoss,
                        TakeProfit = takeProfit,
                        SlTicks = slTicks,
                        TpTicks = tpTicks,
                        BeTriggerTicks = beTrigger,
                        BePlusTicks = bePlus
                    };
            }

            acc.Submit(new[] { order });

            // the order may get its id with Submit: the bracket follows it
            string newId = IdOf(order);
            if (newId != tag.Id)
            {
                lock (gate)
                {
                    Bracket b;
                    if (brackets.TryGetValue(tag.Id, out b) && !b.Sent)
                    {
                        brackets.Remove(tag.Id);
                        b.EntryId = newId;
                        brackets[newId] = b;
                    }
                }
                tag = TagOf(order);
            }
            MT5TVLog.Write("trading: " + acc.Name + " " + side + " " + qty + " " + instrument.FullName + " " + type + " -> " + tag.Id);
            return OrderJson(acc, order);
        }

        // An NT instrument for TradingView's contract or symbol: a futures
        // contract with an expiry first; when no candidate is a future, an
        // instrument without a space in its name that has a last price.
        private static Instrument TradableInstrument(string contract, string symbol)
        {
            var candidates = new List<Instrument>();
            if (!string.IsNullOrEmpty(contract)) candidates.Add(MT5TVBridgeServer.ResolveInstrument(contract));
            if (!string.IsNullOrEmpty(symbol))
            {
                candidates.Add(MT5TVBridgeServer.ActiveContract(symbol));
                candidates.Add(MT5TVBridgeServer.ResolveInstrument(symbol));
            }
            MT5TVLog.Write("trading: contract=" + contract + " symbol=" + symbol + " candidates: "
                + string.Join(", ", candidates.Select(i => i == null ? "-" : i.FullName + "/" + i.MasterInstrument.InstrumentType + "/" + i.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));

            foreach (Instrument found in candidates)
                if (found != null && found.MasterInstrument.InstrumentType == InstrumentType.Future && found.Expiry.Year > 2000)
                    return found;
            // a stock, option or forex instrument has no expiry at all
            if (!candidates.Any(i => i != null && i.MasterInstrument.InstrumentType == InstrumentType.Future))
                foreach (Instrument found in candidates)
                    if (found != null && found.MasterInstrument.InstrumentType != InstrumentType.Future
                        && !found.FullName.Contains(" ") && LastPrice(found) > 0)
                        return found;

            // A futures contract with an expiry is required; a non-future counts only when no
            // candidate is a future at all.
            throw new TradingError("cannot find the futures contract for " + (contract ?? symbol) + " in NinjaTrader (open the chart on the contract with an expiry, e.g. MNQ 12-26)");
        }

        private static string Modify(Account acc, string body)
        {
            string id = JStr(body, "id");
            double qty = JNum(body, "qty");
            double price = JNum(body, "price");
            double stopPrice = JNum(body, "stopPrice");

            Bracket pending = FindBracket(acc, id);
            if (pending != null)
            {
                lock (gate)
                {
                    if (id.EndsWith("-sl") && !double.IsNaN(stopPrice)) pending.StopLoss = stopPrice;
                    if (id.EndsWith("-tp") && !double.IsNaN(price)) pending.TakeProfit = price;
                }
                // A placeholder is edited only in the bracket: a stop price moves the SL, a limit
                // price moves the TP, and other fields are ignored.
                return VirtualChildren(pending.Entry, pending).FirstOrDefault(j => j.Contains("\"id\":\"" + id + "\""));
            }

            Order o = FindOrder(acc, id);
            if (o == null) throw new TradingError("order " + id + " does not exist");
            if (IsFinal(o.OrderState)) throw new TradingError("order " + id + " is no longer active");
            OrderTag tag = TagOf(o);

            // SL/TP sent with a working entry order wait in its bracket
            // until the entry fills
            if (tag.PositionId == null && (HasKey(body, "stopLoss") || HasKey(body, "takeProfit")))
            {
                lock (gate)
                {
                    Bracket b;
                    if (!brackets.TryGetValue(tag.Id, out b))
                        b = new Bracket { Account = acc, EntryId = tag.Id, Entry = o };
                    if (HasKey(body, "stopLoss")) b.StopLoss = JNum(body, "stopLoss");
                    if (HasKey(body, "takeProfit")) b.TakeProfit = JNum(body, "takeProfit");
                    if (double.IsNaN(b.StopLoss) && double.IsNaN(b.TakeProfit)) brackets.Remove(tag.Id);
                    else brackets[tag.Id] = b;
                }
            }

            bool changed = false;
            int q = double.IsNaN(qty) ? 0 : (int)Math.Round(qty);
            // Zero, negative or missing quantity leaves the quantity unchanged; an equal value
            // sends no change.
            if (q > 0 && q != o.Quantity)
            {
                o.QuantityChanged = q;
                changed = true;
            }

            bool isLimit = o.OrderType == OrderType.Limit || o.OrderType == OrderType.StopLimit || o.OrderType == OrderType.MIT;
            bool isStop = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
            if (!double.IsNaN(price) && isLimit && price != o.LimitPrice)
            {
                o.LimitPriceChanged = price;
                changed = true;
            }
            if (!double.IsNaN(stopPrice) && isStop && stopPrice != o.StopPrice)
            {
                o.StopPriceChanged = stopPrice;
                changed = true;
            }

            if (changed) acc.Change(new[] { o });
            return OrderJson(acc, o);
        }

        private static string Cancel(Account acc, string id)
        {
            Bracket pending = FindBracket(acc, id);
            if (pending != null)
            {
                string child = VirtualChildren(pending.Entry, pending).FirstOrDefault(j => j.Contains("\"id\":\"" + id + "\""));
                lock (gate)
                {
                    if (id.EndsWith("-sl")) pending.StopLoss = double.NaN;
                    if (id.EndsWith("-tp")) pending.TakeProfit = double.NaN;
                    // The bracket goes away once both of its sides have been cancelled.
                    if (double.IsNaN(pending.StopLoss) && double.IsNaN(pending.TakeProfit)) brackets.Remove(pending.EntryId);
                }
                // The placeholder JSON is taken before the bracket changes, so the reply can still
                // show it, marked cancelled.
                return child == null ? null : child.Replace("\"status\":\"inactive\"", "\"status\":\"cancelled\"");
            }

            Order o = FindOrder(acc, id);
            if (o == null) throw new TradingError("order " + id + " does not exist");
            if (!IsFinal(o.OrderState)) acc.Cancel(new[] { o });
            // cancelling the entry of a bracket gives up the SL/TP as well
            lock (gate) brackets.Remove(id);
            return OrderJson(acc, o);
        }

        private sealed class Bracket
        {
            public Account Account;
            public string EntryId;
            public Order Entry;
            public bool Sent;
            public double StopLoss = double.NaN;
            public double TakeProfit = double.NaN;
            public double SlTicks = double.NaN;
            public double TpTicks = double.NaN;
            // break-even rule
            public double BeTriggerTicks = double.NaN;
            public double BePlusTicks = double.NaN;
        }

        private static Bracket FindBracket(Account acc, string id)
        {
            if (string.IsNullOrEmpty(id) || (!id.EndsWith("-sl") && !id.EndsWith("-tp"))) return null;
            string entryId = id.Substring(0, id.Length - 3);
            lock (gate)
            {
                Bracket b;
                return brackets.TryGetValue(entryId, out b) && b.Account == acc && !b.Sent ? b : null;
            }
        }

        // A copy trading add-on may publish a flatten-all delegate as
        // 'CopyTradingNT.FlattenAll' in the AppDomain data; with it, every
        // copied account is flattened, otherwise only this account.
        private static string Flatten(Account acc)
        {
            Action flattenAll = null;
            try { flattenAll = AppDomain.CurrentDomain.GetData("CopyTradingNT.FlattenAll") as Action; }
            catch { }
            // The delegate flattens more than this account; if it throws, only this account is
            // flattened.
            if (flattenAll != null)
            {
                try
                {
                    flattenAll();
                    MT5TVLog.Write("trading: FLATTEN delegated to the copy trading plugin (all connected accounts)");
                    return "{\"s\":\"ok\",\"scope\":\"all\"}";
                }
                catch (Exception e) { MT5TVLog.Write("trading: flatten through copy trading failed, closing only this account: " + e.Message); }
            }

            int cancelled = 0, closed = 0;
            try
            {
                Order[] pending = OrdersOf(acc).Where(o => !IsFinal(o.OrderState)).ToArray();
                if (pending.Length > 0)
                {
                    acc.Cancel(pending);
                    cancelled = pending.Length;
                }
            }
            catch (Exception e) { MT5TVLog.Write("trading: flatten order cancellation: " + e.Message); }

            // Positions close in parallel; a failure on one instrument is logged and does not stop
            // the others, and closed counts only the orders submitted.
            Parallel.ForEach(PositionsOf(acc).Where(p => p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat).ToArray(), p =>
            {
                try
                {
                    OrderAction action = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
                    Order order = acc.CreateOrder(p.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                        p.Quantity, 0, 0, "", "TV close", Globals.MaxDate, null);
                    acc.Submit(new[] { order });
                    Interlocked.Increment(ref closed);
                }
                catch (Exception e) { MT5TVLog.Write("trading: flatten " + p.Instrument.FullName + ": " + e.Message); }
            });
            MT5TVLog.Write("trading: FLATTEN " + acc.Name + ": " + cancelled + " orders cancelled, " + closed + " positions closed");
            return "{\"s\":\"ok\",\"scope\":\"account\",\"cancelled\":" + cancelled + ",\"closed\":" + closed + "}";
        }

        private static string ClosePosition(Account acc, string id, bool reverse)
        {
            if (string.IsNullOrEmpty(id)) throw new TradingError("missing position");

            Position position = PositionsOf(acc).FirstOrDefault(p => p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat
                && (string.Equals(p.Instrument.FullName, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Instrument.MasterInstrument.Name, id, StringComparison.OrdinalIgnoreCase)));
            if (position == null) throw new TradingError("no position on " + id);

            // the protective orders are cancelled first
            Order[] pending = OrdersOf(acc).Where(o => !IsFinal(o.OrderState) && TagOf(o).PositionId == position.Instrument.FullName).ToArray();
            if (pending.Length > 0) acc.Cancel(pending);

            OrderAction action = position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
            // a reversal sends twice the position quantity, the plain close
            // is a single market order for the position
            int qty = reverse ? position.Quantity * 2 : position.Quantity;
            Order order = acc.CreateOrder(position.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                qty, 0, 0, "", reverse ? "TV reverse" : "TV close", Globals.MaxDate, null);
            acc.Submit(new[] { order });
            MT5TVLog.Write("trading: " + acc.Name + (reverse ? " reverse " : " close ") + position.Instrument.FullName + " -> " + TagOf(order).Id);
            return OrderJson(acc, order);
        }

        private static Position PositionFor(Account acc, Instrument instrument)
        {
            return PositionsOf(acc).FirstOrDefault(p => p.Instrument == instrument || p.Instrument.FullName == instrument.FullName);
        }

        private static Order ExitOf(Account acc, Instrument instrument, string kind)
        {
            return OrdersOf(acc).FirstOrDefault(o => !IsFinal(o.OrderState) && TagOf(o).PositionId == instrument.FullName
                && TagOf(o).Kind == kind);
        }

        // TradingView's position brackets (stopLoss / takeProfit): SL as a
        // stop-market and TP as a limit order, both GTC; a side without a
        // price is removed.
        private static string SetPositionBrackets(Account acc, string id, double stopLoss, double takeProfit)
        {
            if (string.IsNullOrEmpty(id)) throw new TradingError("missing position");

            Position position = PositionsOf(acc).FirstOrDefault(p => p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat
                && (string.Equals(p.Instrument.FullName, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Instrument.MasterInstrument.Name, id, StringComparison.OrdinalIgnoreCase)));
            if (position == null) throw new TradingError("no position on " + id);

            ApplyBrackets(acc, position, stopLoss, takeProfit, true);
            MT5TVLog.Write("trading: " + acc.Name + " SL/TP " + position.Instrument.FullName + " sl=" + Num(stopLoss) + " tp=" + Num(takeProfit));
            return null;
        }

        private static string NextOco(Position p)
        {
            // a fresh OCO id for every pair
            return "TVOCO-" + Guid.NewGuid().ToString("N");
        }

        private static void ApplyBrackets(Account acc, Position p, double slPrice, double tpPrice, bool removeIfNaN)
        {
            bool wantSl = !double.IsNaN(slPrice) && slPrice > 0;
            bool wantTp = !double.IsNaN(tpPrice) && tpPrice > 0;
            OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;

            Order sl = ExitOf(acc, p.Instrument, "sl");
            Order tp = ExitOf(acc, p.Instrument, "tp");

            // one side of an OCO pair goes away: the pair is cancelled and
            // the remaining side is placed on its own
            if (removeIfNaN && wantSl != wantTp && sl != null && tp != null && !string.IsNullOrEmpty(TagOf(sl).Oco)
                && TagOf(sl).Oco == TagOf(tp).Oco)
            {
                acc.Cancel(new[] { sl, tp });
                if (wantSl) SubmitSingle(acc, p, exit, "sl", slPrice);
                else SubmitSingle(acc, p, exit, "tp", tpPrice);
                return;
            }

            if (!wantSl && sl != null && removeIfNaN) { acc.Cancel(new[] { sl }); sl = null; }
            if (!wantTp && tp != null && removeIfNaN) { acc.Cancel(new[] { tp }); tp = null; }

            // a step that carries only one side keeps the existing exit of
            // the other side, so both are placed together as a pair
            if (!removeIfNaN)
            {
                if (wantSl && !wantTp && tp != null && tp.OrderAction == exit && !IsFinal(tp.OrderState)) { tpPrice = tp.LimitPrice; wantTp = true; }
                if (wantTp && !wantSl && sl != null && sl.OrderAction == exit && !IsFinal(sl.OrderState)) { slPrice = sl.StopPrice; wantSl = true; }
            }

            if (wantSl && wantTp)
            {
                // An existing pair in one OCO group on the right side is changed in place rather
                // than replaced, so it stays linked and no gap opens between cancel and resubmit.
                if (sl != null && tp != null && sl.OrderAction == exit && tp.OrderAction == exit
                    && !string.IsNullOrEmpty(TagOf(sl).Oco) && TagOf(sl).Oco == TagOf(tp).Oco)
                {
                    ChangeExit(acc, sl, "sl", slPrice, p.Quantity);
                    ChangeExit(acc, tp, "tp", tpPrice, p.Quantity);
                    return;
                }

                // an older pair without the OCO group is replaced as a unit
                var orphans = new List<Order>();
                if (sl != null) orphans.Add(sl);
                if (tp != null) orphans.Add(tp);
                if (orphans.Count > 0) acc.Cancel(orphans.ToArray());

                // Each pair gets a new OCO id, because an id reused from a cancelled pair could
                // tie the new orders to the old ones.
                string oco = NextOco(p);
                Order stop = acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc,
                    p.Quantity, 0, slPrice, oco, "TV SL", Globals.MaxDate, null);
                Order limit = acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc,
                    p.Quantity, tpPrice, 0, oco, "TV TP", Globals.MaxDate, null);
                // The tags are set before Submit so an update raised during Submit already sees
                // the orders as exits of the position.
                MarkOco(stop, p.Instrument.FullName, "sl", oco);
                MarkOco(limit, p.Instrument.FullName, "tp", oco);
                acc.Submit(new[] { stop, limit });
                // the order ids may change with Submit, so the tags are set
                // again under the new ids
                MarkOco(stop, p.Instrument.FullName, "sl", oco);
                MarkOco(limit, p.Instrument.FullName, "tp", oco);
            }
            else
            {
                if (wantSl) UpsertSingle(acc, p, exit, "sl", slPrice);
                if (wantTp) UpsertSingle(acc, p, exit, "tp", tpPrice);
            }
        }

        private static void UpsertSingle(Account acc, Position p, OrderAction exit, string kind, double price)
        {
            Order existing = ExitOf(acc, p.Instrument, kind);
            if (existing != null && existing.OrderAction == exit)
            {
                ChangeExit(acc, existing, kind, price, p.Quantity);
                return;
            }
            if (existing != null) acc.Cancel(new[] { existing });
            SubmitSingle(acc, p, exit, kind, price);
        }

        private static void SubmitSingle(Account acc, Position p, OrderAction exit, string kind, double price)
        {
            Order o = kind == "sl"
                ? acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, 0, price, "", "TV SL", Globals.MaxDate, null)
                : acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, price, 0, "", "TV TP", Globals.MaxDate, null);
            MarkExit(o, p.Instrument.FullName, kind);
            acc.Submit(new[] { o });
            MarkExit(o, p.Instrument.FullName, kind);
        }

        private static void ChangeExit(Account acc, Order o, string kind, double price, int qty)
        {
            bool changed = false;
            if (kind == "sl" && o.StopPrice != price) { o.StopPriceChanged = price; changed = true; }
            if (kind == "tp" && o.LimitPrice != price) { o.LimitPriceChanged = price; changed = true; }
            // The quantity is changed only while unfilled, because resizing a partly filled exit
            // would not match what is left of the position.
            if (o.Quantity != qty && o.Filled == 0) { o.QuantityChanged = qty; changed = true; }
            if (changed) acc.Change(new[] { o });
        }

        private static void MarkExit(Order o, string positionId, string kind)
        {
            OrderTag tag = TagOf(o);
            tag.ParentId = positionId;
            tag.PositionId = positionId;
            tag.Kind = kind;
        }

        private static void MarkOco(Order o, string positionId, string kind, string oco)
        {
            OrderTag tag = TagOf(o);
            tag.ParentId = positionId;
            tag.PositionId = positionId;
            tag.Kind = kind;
            tag.Oco = oco;
        }

        // The protective orders follow the position: they are cancelled
        // when it is flat, dropped when they are on the wrong side, and
        // resized to its quantity while unfilled.
        private static void SyncExits(Account acc, Instrument instrument)
        {
            try
            {
                Order[] exits = OrdersOf(acc).Where(o => !IsFinal(o.OrderState) && TagOf(o).PositionId == instrument.FullName).ToArray();
                if (exits.Length == 0) return;

                Position p = PositionFor(acc, instrument);
                // A flat or missing position leaves its exits with nothing to protect, so all of
                // them are cancelled.
                if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat)
                {
                    acc.Cancel(exits);
                    MT5TVLog.Write("trading: position closed on " + instrument.FullName + ", cancelling " + exits.Length + " protective orders");
                    return;
                }

                OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;

                // A Sell exit also accepts SellShort, and a Buy exit BuyToCover; any other action
                // means the position flipped and the exit would add to it instead of closing it.
                Order[] wrong = exits.Where(o => o.OrderAction != exit && !(exit == OrderAction.Sell && o.OrderAction == OrderAction.SellShort)
                    && !(exit == OrderAction.Buy && o.OrderAction == OrderAction.BuyToCover)).ToArray();
                if (wrong.Length > 0) acc.Cancel(wrong);

                // Exits with no fill are resized to the position's quantity so a partial close
                // does not leave a stop larger than the position.
                Order[] sized = exits.Except(wrong).Where(o => o.Quantity != p.Quantity && o.Filled == 0).ToArray();
                foreach (Order o in sized) o.QuantityChanged = p.Quantity;
                if (sized.Length > 0) acc.Change(sized);
            }
            catch (Exception e) { MT5TVLog.Write("trading SyncExits: " + e.Message); }
        }

        // ----------------------------------------------------- events

        private static void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            try { MT5TVBridgeServer.NudgeTrading(); }
            catch { }
            try
            {
                Position p = e.Position;
                if (p == null) return;
                // A flat update cancels any armed break-even rule, so it cannot move the stop of a
                // later position on the same instrument.
                if (e.MarketPosition == MarketPosition.Flat || e.Quantity == 0)
                    DisarmBreakEven(p.Account, p.Instrument, "the position was closed");
            }
            catch (Exception ex) { MT5TVLog.Write("trading OnPositionUpdate: " + ex.Message); }
        }

        // Every order update of a hooked account: a fill resyncs the
        // protective orders of its instrument, and a bracket entry that
        // filled gets its SL/TP placed on the position.
        private static void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            try { MT5TVBridgeServer.NudgeTrading(); }
            catch { }
            try
            {
                Order o = e.Order;
                if (o == null) return;
                OrderTag tag = TagOf(o);
                tag.Updated = DateTime.Now;
                if (!string.IsNullOrEmpty(e.Comment) && (e.OrderState == OrderState.Rejected || e.Error != ErrorCode.NoError))
                    tag.Text = e.Comment;

                Account entryAcc = o.Account ?? sender as Account;
                if (entryAcc != null && (e.OrderState == OrderState.Filled || e.OrderState == OrderState.PartFilled))
                {
                    Instrument ri = o.Instrument;
                    // A fill only queues the resync, with a short wait so the position update
                    // lands first; SyncExits then cancels, drops or resizes the protective orders
                    // against the position as it stands after the fill.
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(250); SyncExits(entryAcc, ri); });
                }

                Bracket b;
                lock (gate)
                {
                    // The bracket was stored under the id the order had at Place; if the order got
                    // a new id since, it is found by the Order reference and re-keyed under the
                    // current id.
                    if (!brackets.TryGetValue(tag.Id, out b))
                    {
                        b = brackets.Values.FirstOrDefault(x => x.Entry == o && !x.Sent);
                        if (b == null) return;          // not a bracket entry
                        brackets.Remove(b.EntryId);
                        b.EntryId = tag.Id;
                        brackets[tag.Id] = b;
                    }
                    b.Entry = o;

                    // A rejected entry, or one cancelled with nothing filled, can never open a
                    // position, so its bracket is dropped without placing any exits.
                    if (e.OrderState == OrderState.Rejected || (e.OrderState == OrderState.Cancelled && o.Filled == 0))
                    {
                        brackets.Remove(tag.Id);        // the entry will never fill
                        return;
                    }
                    // A fully filled entry, or one cancelled after a partial fill, releases the
                    // bracket exactly once; Sent is set under the gate so a repeated Filled update
                    // cannot place the SL/TP twice.
                    if (!(e.OrderState == OrderState.Filled
                        || (e.OrderState == OrderState.Cancelled && o.Filled > 0)) || b.Sent) return;
                    b.Sent = true;
                    brackets.Remove(tag.Id);
                }
                // SendExits runs off the event thread because it sleeps and submits orders, which
                // must not block NinjaTrader's order update callback.
                ThreadPool.QueueUserWorkItem(_ => SendExits(b, o));
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("trading OnOrderUpdate: " + ex.Message);
            }
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static void SendExits(Bracket b, Order entry)
        {
            try
            {
                // The position is read after this pause; read too early it may still be flat and
                // the bracket would be skipped.
                Thread.Sleep(250);          // let the position update first

                Account acc = b.Account;
                Position p = PositionFor(acc, entry.Instrument);
                if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat)
                {
                    MT5TVLog.Write("trading: bracket " + b.EntryId + " has no open position, not placing SL/TP");
                    return;
                }

                double sl = b.StopLoss, tp = b.TakeProfit;
                // Ticks were kept only for market entries (priced entries convert them in Place),
                // so here they are measured from the real average fill. Example: long at 100.00,
                // tick 0.25, 8 SL ticks gives SL 98.00.
                if (!double.IsNaN(b.SlTicks) || !double.IsNaN(b.TpTicks))
                {
                    // exits given in ticks are measured from the position's
                    // average price
                    MasterInstrument m = p.Instrument.MasterInstrument;
                    int dir = p.MarketPosition == MarketPosition.Long ? 1 : -1;
                    if (!double.IsNaN(b.SlTicks) && double.IsNaN(sl)) sl = m.RoundToTickSize(p.AveragePrice - dir * b.SlTicks * m.TickSize);
                    if (!double.IsNaN(b.TpTicks) && double.IsNaN(tp)) tp = m.RoundToTickSize(p.AveragePrice + dir * b.TpTicks * m.TickSize);
                    MT5TVLog.Write("trading: bracket " + b.EntryId + " from template: average " + p.AveragePrice + ", SL "
                        + (double.IsNaN(b.SlTicks) ? "-" : b.SlTicks + " ticks -> " + sl) + ", TP "
                        + (double.IsNaN(b.TpTicks) ? "-" : b.TpTicks + " ticks -> " + tp));
                }

                if (!double.IsNaN(sl) || !double.IsNaN(tp))
                    ApplyBrackets(acc, p, sl, tp, false);

                MT5TVLog.Write("trading: bracket " + b.EntryId + " placed on the position (" + p.Quantity + " contracts)");

                // The break-even rule is armed only after the exits are placed, so it has a stop
                // to move.
                if (!double.IsNaN(b.BeTriggerTicks))
                    ArmBreakEven(acc, p, b.BeTriggerTicks, b.BePlusTicks, b.EntryId);
            }
            catch (Exception e)
            {
                MT5TVLog.Write("trading SendExits: " + e.Message);
            }
        }

        // ---------------------------- move stop to break even after a move

        // Once the last traded price has moved the trigger ticks in the
        // favorable direction from the average price, the stop loss moves to
        // the average price plus the given ticks.
        private sealed class BreakEvenWatch
        {
            public Account Account;
            public Instrument Instrument;
            public MarketData Feed;
            public EventHandler<MarketDataEventArgs> Handler;
            public int Dir;
            public double Trigger;
            public double NewStop;
            public string EntryId;
            public bool Done;
        }

        private static string BeKey(Account acc, Instrument instrument)
        {
            return acc.Name + "|" + instrument.FullName;
        }

        private static void ArmBreakEven(Account acc, Position p, double triggerTicks, double plusTicks, string entryId)
        {
            MasterInstrument m = p.Instrument.MasterInstrument;
            int dir = p.MarketPosition == MarketPosition.Long ? 1 : -1;
            // Example: long at 100.00, tick 0.25, trigger 8 ticks and plus 2 ticks give a trigger
            // at 102.00 and a new stop at 100.50. For a short, dir is -1 and both sit below the
            // average.
            double trigger = m.RoundToTickSize(p.AveragePrice + dir * triggerTicks * m.TickSize);
            double newStop = m.RoundToTickSize(p.AveragePrice + dir * plusTicks * m.TickSize);
            string key = BeKey(acc, p.Instrument);

            var w = new BreakEvenWatch
            {
                Account = acc,
                Instrument = p.Instrument,
                Dir = dir,
                Trigger = trigger,
                NewStop = newStop,
                EntryId = entryId
            };
            BreakEvenWatch replaced = null;
            // Only one rule per account and instrument is kept; the replaced one is marked done
            // under the gate before its feed is released, so a tick already in flight ignores it.
            lock (gate)
            {
                if (breakEvens.TryGetValue(key, out replaced)) replaced.Done = true;
                breakEvens[key] = w;
            }
            // Unsubscribing outside the gate avoids holding it while the market-data subscription
            // is released.
            if (replaced != null) Unsubscribe(replaced);

            try
            {
                w.Feed = new MarketData(p.Instrument);
                w.Handler = (s, e) => OnBreakEvenTick(w, e);
                w.Feed.Update += w.Handler;
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("trading: break-even " + key + " has no market data: " + ex.Message);
                // Without a feed the rule can never fire, so it is removed at once instead of
                // staying armed.
                lock (gate)
                {
                    w.Done = true;
                    if (breakEvens.ContainsKey(key) && breakEvens[key] == w) breakEvens.Remove(key);
                }
                Unsubscribe(w);
                return;
            }
            MT5TVLog.Write("trading: break-even armed " + key + ": average " + p.AveragePrice
                + ", trigger at " + trigger + " (" + triggerTicks + " ticks), SL -> " + newStop + " (+" + plusTicks + " ticks)");
        }

        private static void Unsubscribe(BreakEvenWatch w)
        {
            try { if (w.Feed != null && w.Handler != null) w.Feed.Update -= w.Handler; }
            catch { }
            w.Handler = null;
            w.Feed = null;
        }

        // The position was closed, so the rule must not move a stop of a
        // later position.
        private static void DisarmBreakEven(Account acc, Instrument instrument, string reason)
        {
            if (acc == null || instrument == null) return;
            string key = BeKey(acc, instrument);
            BreakEvenWatch w;
            lock (gate)
            {
                if (!breakEvens.TryGetValue(key, out w)) return;
                w.Done = true;                              // the pending move is void too
                breakEvens.Remove(key);
            }
            // Releasing the feed leaves the position event thread for the thread pool.
            ThreadPool.QueueUserWorkItem(_ => Unsubscribe(w));
            MT5TVLog.Write("trading: break-even disarmed " + key + " (" + reason + ")");
        }

        private static void OnBreakEvenTick(BreakEvenWatch w, MarketDataEventArgs e)
        {
            try
            {
                if (w.Done || e.MarketDataType != MarketDataType.Last) return;
                double last = e.Price;
                // The trigger is reached when the last price is at or beyond it in the position's
                // favour: at least the trigger for a long, at most for a short.
                if (w.Dir > 0 ? last < w.Trigger : last > w.Trigger) return;

                lock (gate)
                {
                    // Done is checked again under the gate because ticks can arrive on several
                    // threads; only the first to pass moves the stop.
                    if (w.Done) return;
                    w.Done = true;
                    string key = BeKey(w.Account, w.Instrument);
                    if (breakEvens.ContainsKey(key) && breakEvens[key] == w) breakEvens.Remove(key);
                }
                // the move leaves the market-data thread
                ThreadPool.QueueUserWorkItem(_ => { Unsubscribe(w); MoveStopToBreakEven(w, last); });
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("trading break-even tick: " + ex.Message);
            }
        }

        private static void MoveStopToBreakEven(BreakEvenWatch w, double last)
        {
            string key = BeKey(w.Account, w.Instrument);
            try
            {
                Position p = PositionFor(w.Account, w.Instrument);
                int dir = p == null ? 0 : (p.MarketPosition == MarketPosition.Long ? 1 : -1);
                // The direction is checked too: a position reversed since arming has a different
                // average, and the computed stop would be on the wrong side.
                if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat || dir != w.Dir)
                {
                    MT5TVLog.Write("trading: break-even " + key + ": the position no longer exists, nothing to move");
                    return;
                }

                Order sl = ExitOf(w.Account, w.Instrument, "sl");
                // A stop already at or past the break-even level is not moved back, so the rule
                // only ever tightens the stop.
                if (sl != null && (dir > 0 ? sl.StopPrice >= w.NewStop : sl.StopPrice <= w.NewStop))
                {
                    MT5TVLog.Write("trading: break-even " + key + ": SL is already at " + sl.StopPrice + ", leaving it");
                    return;
                }
                ApplyBrackets(w.Account, p, w.NewStop, double.NaN, false);
                MT5TVLog.Write("trading: break-even " + key + ": price " + last + " reached " + w.Trigger + ", SL moved to " + w.NewStop);
            }
            catch (Exception e)
            {
                MT5TVLog.Write("trading break-even " + key + ": " + e.Message);
            }
        }

        // ------------------------------------------------- JSON helpers

        private static bool HasKey(string json, string key)
        {
            // searches for an explicit presence; the value may be any JSON type
            return !string.IsNullOrEmpty(json) && json.IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0;
        }

        private static long Ms(DateTime dt)
        {
            // Dates before 2000 are treated as unset and reported as 0. A time that is not UTC is
            // taken as local machine time.
            if (dt.Year < 2000) return 0;
            DateTime utc = dt.Kind == DateTimeKind.Utc ? dt : DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();
            return (long)(utc - Epoch).TotalMilliseconds;
        }

        private static string Num(double d)
        {
            // NaN and infinity are written as 0, so the JSON stays valid.
            if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
            return d.ToString("0.#########", CultureInfo.InvariantCulture);
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks become spaces; other control characters are not escaped.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
        }

        // A string value of the top level JSON object.
        private static string JStr(string json, string key)
        {
            int i = ValueStart(json, key);
            if (i < 0 || json[i] != '"') return null;
            var sb = new StringBuilder();
            for (i++; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); continue; }
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            return null;
        }

        private static double JNum(string json, string key)
        {
            int i = ValueStart(json, key);
            if (i < 0) return double.NaN;
            int j = i;
            while (j < json.Length && "+-0123456789.eE".IndexOf(json[j]) >= 0) j++;
            // A value starting with a quote is read as a string and parsed as a number, so
            // "price":"101.5" is accepted.
            if (j == i && json[i] == '"')
            {
                // a number sent as a string
                string num = JStr(json, key);
                double parsed;
                return num != null && double.TryParse(num, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed) ? parsed : double.NaN;
            }
            double d;
            return double.TryParse(json.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        private static int ValueStart(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return -1;
            // The colon is searched after the quoted key; the first occurrence of the key anywhere
            // in the text is used, including inside nested objects.
            int colon = json.IndexOf(':', k + key.Length + 2);
            if (colon < 0) return -1;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i < json.Length ? i : -1;
        }

        internal sealed class TradingError : Exception
        {
            public TradingError(string message) : base(message) { }
        }
    }
}
