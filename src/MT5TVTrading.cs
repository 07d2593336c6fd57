/*
 * Serves the /trading routes of a local HTTP bridge over NinjaTrader accounts. Handle reads the
 * method and route, resolves and hooks the account, and answers with hand-built JSON, or with a
 * 400, 404 or 500 error object. Placing an order can file pending stop-loss, take-profit and
 * break-even settings in a Bracket keyed by the entry's id. The account's OrderUpdate event turns
 * that bracket into real exit orders once the entry fills, and a per-contract market data watch
 * later moves the stop. Exits are tied to positions only through the OrderTag table, and shared
 * state is guarded by gate or by each cache's own lock, because requests, account events, market
 * data and pool threads all run at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.AddOns
{
	// Order entry through the connections configured in NinjaTrader itself (Tools > Connections):
	// accounts, balance, orders, positions, market orders, brackets, cancel. Serialization by hand
	// like the rest of the add-on — no JSON dependency.
	internal static class MT5TVTrading
	{
		// Local bookkeeping per order id: the position an exit belongs to, its kind and OCO,
		// the last update and the rejection text.
		private sealed class OrderTag
		{
			/// <summary>
			/// The key the tag is stored under in tags: the string IdOf returned for the order when
			/// the tag was created.
			/// </summary>
			public string Id;
			/// <summary>
			/// Set by OnOrderUpdate from the event comment, and only when the order was rejected or
			/// the event carries an error; OrderJson returns it as "text".
			/// </summary>
			public string Text;
			/// <summary>
			/// Starts at the order's own time and is set to local now on every order event;
			/// OrderJson reports whichever of this and the order time is later as updateTime.
			/// </summary>
			public DateTime Updated;
			public string ParentId;   // position the order closes
			/// <summary>
			/// Instrument FullName of the position this exit protects. ExitOf, SyncExits and
			/// ClosePosition find exits by comparing it, and Modify treats an order whose
			/// PositionId is null as an entry that may carry a bracket.
			/// </summary>
			public string PositionId;
			public string Kind;       // "sl" or "tp" on an exit order
			/// <summary>
			/// Group name set by MarkOco. ApplyBrackets treats two exits with the same non-empty
			/// value as a linked pair that is changed in place rather than replaced.
			/// </summary>
			public string Oco;
		}

		/// <summary>
		/// Keyed by IdOf. A tag is added the first time any order is looked at and is only removed
		/// when Unhook clears the whole table, so every order seen keeps its tag until then.
		/// </summary>
		private static readonly Dictionary<string, OrderTag> tags = new Dictionary<string, OrderTag>();
		/// <summary>
		/// Gives an order without a NinjaTrader id a stable generated id for as long as that Order
		/// object lives; the weak table drops entries when orders are collected, so it needs no
		/// cleanup.
		/// </summary>
		private static readonly ConditionalWeakTable<Order, string> fallbackIds = new ConditionalWeakTable<Order, string>();
		/// <summary>
		/// Incremented with Interlocked, so concurrent first sightings get distinct ids; the first
		/// generated id is nx1, the next nx2.
		/// </summary>
		private static long nextId;
		/// <summary>
		/// Guards tags, brackets, hooked and breakEvens. The Tradovate, risk-log, remote and fee
		/// caches each lock on their own collection instead.
		/// </summary>
		private static readonly object gate = new object();
		/// <summary>
		/// Pending SL/TP keyed by entry order id. An entry leaves it when it fills (after Sent is
		/// set), is rejected, is cancelled with nothing filled, or when the client cancels all of
		/// its legs.
		/// </summary>
		private static readonly Dictionary<string, Bracket> brackets = new Dictionary<string, Bracket>();
		/// <summary>
		/// Accounts whose order and position events are subscribed: Hook adds handlers once per
		/// account, and Unhook knows what to detach.
		/// </summary>
		private static readonly HashSet<Account> hooked = new HashSet<Account>();

		// Break-even moves read the last trade from a live feed per instrument.
		private static readonly Dictionary<string, BreakEvenWatch> breakEvens = new Dictionary<string, BreakEvenWatch>();

		// Peak net liquidation of the Tradovate trailing drawdown per account, read from
		// Tradovate's accountRiskStatus and cached so /summary can answer without an HTTP round trip.
		private static readonly Dictionary<string, TradovatePeak> tradovatePeaks = new Dictionary<string, TradovatePeak>();
		/// <summary>
		/// Last logged Tradovate risk key per account name; TradovateRiskOf writes a log line only
		/// when that key changes.
		/// </summary>
		private static readonly Dictionary<string, string> loggedTradovateRisk = new Dictionary<string, string>();
		/// <summary>
		/// Last logged key of the three NinjaTrader risk limits per account name, used by LogRisk
		/// the same way.
		/// </summary>
		private static readonly Dictionary<string, string> loggedRisk = new Dictionary<string, string>();
		/// <summary>
		/// Broker executions per account name and asked days together with the UTC time they were
		/// fetched; WithBrokerExecutions reuses them for 60 seconds.
		/// </summary>
		private static readonly Dictionary<string, KeyValuePair<DateTime, List<Execution>>> remoteCache = new Dictionary<string, KeyValuePair<DateTime, List<Execution>>>();
		/// <summary>
		/// Unix epoch in UTC, the origin of every millisecond timestamp read from clients or
		/// written to them.
		/// </summary>
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		// Tradovate trailing max drawdown settings of one account.
		private sealed class TradovateRisk
		{
			/// <summary>
			/// Peak net liquidation: the adapter's value at first, replaced by the polled peak when
			/// that peak is less than five minutes old.
			/// </summary>
			public double MaxNetLiq;
			/// <summary>
			/// Drawdown amount below the peak. The liquidation level is MaxNetLiq minus this, e.g.
			/// a 52,000 peak with a 2,000 trail gives 50,000.
			/// </summary>
			public double Trailing;
			public bool Enabled;
			public string Mode;
			/// <summary>
			/// Stays 0 when the adapter's own peak is used, and then SummaryJson leaves
			/// liquidationAt out.
			/// </summary>
			public long FetchedAtMs;     // when the peak was read
		}

		// One peak value per account. NextAt is the earliest moment the account is asked
		// again, Running keeps two polls from asking at the same time.
		private sealed class TradovatePeak
		{
			public double Peak;
			/// <summary>
			/// Unix milliseconds of the last successful read; TradovateRiskOf ignores Peak once
			/// this is 300,000 ms (five minutes) old.
			/// </summary>
			public long AtMs;
			/// <summary>
			/// Set by RefreshTradovatePeak to now plus 3, 10 or 60 seconds when a fetch starts; a
			/// change of realized P&amp;L pulls it back to now.
			/// </summary>
			public DateTime NextAt;
			/// <summary>
			/// Read and written only under lock(tradovatePeaks), and cleared in the fetch task's
			/// finally block whatever the outcome.
			/// </summary>
			public bool Running;
			/// <summary>
			/// True after the first successful read; until then SummaryJson uses the adapter's own
			/// peak.
			/// </summary>
			public bool Known;
			public double Realized;      // NinjaTrader's closed P&L last seen
			public bool FollowUp;        // a trade closed after that read
			/// <summary>
			/// Once a read succeeds, only that host is asked on later fetches.
			/// </summary>
			public string Host;          // demo and live are asked until one knows the account
			/// <summary>
			/// Last message written for this account, so LogPeak stays quiet while a poll keeps
			/// giving the same outcome.
			/// </summary>
			public string LastLog;
		}

		// Break-even settings captured when the entry order goes out.
		private sealed class BreakEvenWatch
		{
			public Account Account;
			public Instrument Instrument;
			/// <summary>
			/// Created for the instrument by ArmBreakEven; Unsubscribe detaches Handler from it and
			/// then sets both to null.
			/// </summary>
			public MarketData Feed;
			/// <summary>
			/// Kept on the watch so Unsubscribe removes exactly the delegate that was added.
			/// </summary>
			public EventHandler<MarketDataEventArgs> Handler;
			public int Dir;          // 1 long, -1 short
			public double Trigger;   // price where the stop moves
			public double NewStop;   // stop price after the move
			public string EntryId;
			/// <summary>
			/// Set under gate when the watch fires, is replaced or is disarmed; ticks already on
			/// their way check it and do nothing once it is true.
			/// </summary>
			public bool Done;
		}

		// SL/TP recorded when a bracket entry is created and applied once it fills.
		private sealed class Bracket
		{
			public Account Account;
			public string EntryId;
			/// <summary>
			/// The Order object itself; OnOrderUpdate compares it by reference to find a bracket
			/// filed under an id the order no longer has.
			/// </summary>
			public Order Entry;
			/// <summary>
			/// Set once, under gate, when the entry fills; in the same step the bracket leaves the
			/// table, so VirtualChildren, FindBracket and OrderJson no longer see it.
			/// </summary>
			public bool Sent;
			/// <summary>
			/// NaN means no level. Modify and Cancel set legs to NaN and drop the bracket once both
			/// levels are NaN.
			/// </summary>
			public double StopLoss = double.NaN;
			public double TakeProfit = double.NaN;
			// Alternative to absolute prices: ticks from the fill average. Absolute prices
			// win when both are given.
			public double SlTicks = double.NaN;
			/// <summary>
			/// Only kept for market entries: Place converts the ticks of a pending entry to prices
			/// at once, so these stay NaN for such entries.
			/// </summary>
			public double TpTicks = double.NaN;
			public double BeTriggerTicks = double.NaN;  // profit, in ticks, at which the stop moves
			public double BePlusTicks = double.NaN;     // profit, in ticks, left once the stop is at the average
		}

		// Bad request: the message goes back to the client.
		internal sealed class TradingError : Exception
		{
			/// <summary>
			/// Handle turns this into status 400 with the message as reason; any other exception
			/// becomes a 500.
			/// </summary>
			public TradingError(string message) : base(message) { }
		}

		/// <summary>Dispatches the /trading/* routes.</summary>
		internal static string Handle(BridgeContext ctx, string route, out int status)
		{
			// Every path sets status: 200 stays for a route that answers, an unmatched route sets
			// 404, and the catch blocks set 400 or 500.
			status = 200;
			try
			{
				// Only GET and POST are routed; any other method, or a GET route not listed below,
				// falls through to the 404 at the end.
				string method = ctx.Request.HttpMethod;
				if (method == "GET")
				{
					// Read once for every GET route. accounts, snapshot and connections ignore it;
					// the others pass it to RequireAccount, which throws TradingError (400) when
					// it is missing.
					string account = ctx.Request.QueryString["account"];
					switch (route)
					{
						case "accounts":
							return "{\"s\":\"ok\",\"accounts\":" + AccountsJson() + "}";
						case "summary":
							return "{\"s\":\"ok\",\"summary\":" + SummaryJson(RequireAccount(account)) + "}";
						case "orders":
							return "{\"s\":\"ok\",\"orders\":" + OrdersJson(RequireAccount(account)) + "}";
						case "positions":
							return "{\"s\":\"ok\",\"positions\":" + PositionsJson(RequireAccount(account)) + "}";
						case "executions":
							// symbol filters by root name; from and to are Unix milliseconds, and
							// only a positive from turns on the merge with database and broker
							// history.
							return "{\"s\":\"ok\",\"executions\":" + ExecutionsJson(RequireAccount(account), ctx.Request.QueryString["symbol"], ctx.Request.QueryString["from"], ctx.Request.QueryString["to"]) + "}";
						case "snapshot":
							return SnapshotJson();
						case "connections":
							return "{\"s\":\"ok\",\"connections\":" + ConnectionsJson() + "}";
					}
				}
				else if (method == "POST")
				{
					// The whole body is read as UTF-8 and later searched with the simple JStr and
					// JNum readers rather than parsed as a JSON tree.
					string body;
					using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
						body = reader.ReadToEnd();
					// Every POST needs accountId. The account is resolved and hooked before the
					// route is matched, so an unknown route without a valid account answers 400,
					// not 404.
					Account acc = RequireAccount(JStr(body, "accountId"));
					string orderJson;
					switch (route)
					{
						case "order/place":
							orderJson = Place(acc, body);
							break;
						case "order/modify":
							orderJson = Modify(acc, body);
							break;
						case "order/cancel":
							orderJson = Cancel(acc, JStr(body, "id"));
							break;
						case "position/close":
							orderJson = ClosePosition(acc, JStr(body, "id"), false);
							break;
						case "position/reverse":
							orderJson = ClosePosition(acc, JStr(body, "id"), true);
							break;
						case "position/brackets":
							orderJson = SetPositionBrackets(acc, JStr(body, "id"), JNum(body, "stopLoss"), JNum(body, "takeProfit"));
							break;
						case "account/flatten":
							// Flatten builds its own complete response, while the other routes are
							// wrapped as an order object below.
							return Flatten(acc);
						default:
							status = 404;
							return "{\"s\":\"error\",\"reason\":\"not-found\"}";
					}
					// Routes with no order to report, such as position/brackets or a virtual leg
					// that yields no JSON, answer order:null.
					return "{\"s\":\"ok\",\"order\":" + (orderJson ?? "null") + "}";
				}
				status = 404;
				return "{\"s\":\"error\",\"reason\":\"not-found\"}";
			}
			catch (TradingError te)
			{
				// Client errors carry the message of the code's own throw sites as the reason.
				status = 400;
				return "{\"s\":\"error\",\"reason\":\"" + Esc(te.Message) + "\"}";
			}
			catch (Exception ex)
			{
				// Unexpected failures are logged with the route and the full exception, while the
				// client only gets the message.
				MT5TVLog.Write("trading " + route + ": " + ex);
				status = 500;
				return "{\"s\":\"error\",\"reason\":\"" + Esc(ex.Message) + "\"}";
			}
		}

		// A tradable account: connected, or a Sim account while some connection is up.
		// Backtest and the Playback accounts never reach a broker and are left out.
		// Account.All is copied under its lock so it is never enumerated while it changes.
		private static List<Account> TradableAccounts()
		{
			List<Account> all;
			lock (Account.All) { all = Account.All.ToList(); }
			// Computed once so that Sim accounts are listed while any connection of any provider
			// is up.
			bool anyConnected = all.Any(IsConnected);
			// Example: with one broker connection up, Sim101 and that broker's accounts are
			// listed; with every connection down the list is empty, Sim accounts included.
			return all.Where(a => a != null
				&& !string.Equals(a.Name, "Backtest", StringComparison.OrdinalIgnoreCase)
				&& !a.Name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase)
				&& (IsConnected(a) || (IsSim(a) && anyConnected))).ToList();
		}

		private static bool IsConnected(Account a)
		{
			// Any exception thrown while reading the connection is taken as disconnected.
			try { return a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; }
			catch { return false; }
		}

		private static bool IsSim(Account a)
		{
			// Decided by the name prefix alone; AccountsJson reports these as type sim and all
			// others as live.
			return a.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase);
		}

		private static Account RequireAccount(string name)
		{
			// An empty or missing name is a client error (400), not a lookup failure.
			if (string.IsNullOrEmpty(name)) throw new TradingError("missing account (accountId)");
			Account acc;
			// Exact, case-sensitive name match, taken under the same lock used wherever
			// Account.All is read.
			lock (Account.All) { acc = Account.All.FirstOrDefault(a => a.Name == name); }
			if (acc == null) throw new TradingError("account " + name + " does not exist in NinjaTrader");
			// Hooking here means any account-specific request subscribes to that account's events,
			// including accounts AccountsJson would not list.
			Hook(acc);
			return acc;
		}

		// Order and position events of an account are watched once, from the first request on.
		private static void Hook(Account acc)
		{
			// The HashSet add inside gate decides who subscribes; a second caller for the same
			// account returns before the handlers could be added twice.
			lock (gate) { if (!hooked.Add(acc)) return; }
			acc.OrderUpdate += OnOrderUpdate;
			acc.PositionUpdate += OnPositionUpdate;
			MT5TVLog.Write("trading: watching the orders of account " + acc.Name);
		}

		/// <summary>
		/// Detach from the accounts: without this, a reloaded copy of the add-on keeps both
		/// subscriptions (two identical reports).
		/// </summary>
		internal static void Unhook()
		{
			// Holds gate for the whole detach and also clears brackets, tags and break-even watches,
			// so pending SL/TP that were never sent are dropped with it, and no stop is moved after.
			BreakEvenWatch[] armed;
			lock (gate)
			{
				foreach (Account acc in hooked)
				{
					// A failure detaching one account is swallowed, so the remaining accounts are
					// still detached.
					try
					{
						acc.OrderUpdate -= OnOrderUpdate;
						acc.PositionUpdate -= OnPositionUpdate;
					}
					catch { }
				}
				hooked.Clear();
				brackets.Clear();
				tags.Clear();
				armed = breakEvens.Values.ToArray();
				foreach (BreakEvenWatch w in armed) w.Done = true;
				breakEvens.Clear();
			}
			// Their feeds are detached after gate is released, as ArmBreakEven does.
			foreach (BreakEvenWatch w in armed) Unsubscribe(w);
		}

		// ------------------------------------------------------------------ accounts

		private static string AccountsJson()
		{
			var sb = new StringBuilder("[");
			bool first = true;
			foreach (Account acc in TradableAccounts())
			{
				// Hooks each listed account, so its order events are watched as soon as a client
				// asks for the list.
				Hook(acc);
				if (!first) sb.Append(',');
				first = false;
				// id and name are both the account name, currency is fixed to USD, and connected
				// is always true because TradableAccounts only returns connected accounts or Sim
				// accounts while something is connected.
				sb.Append("{\"id\":\"").Append(Esc(acc.Name)).Append("\"")
				  .Append(",\"name\":\"").Append(Esc(acc.Name)).Append("\"")
				  .Append(",\"currency\":\"USD\"")
				  .Append(",\"type\":\"").Append(IsSim(acc) ? "sim" : "live").Append("\"")
				  .Append(",\"connected\":true}");
			}
			return sb.Append(']').ToString();
		}

		// Every connection NinjaTrader knows (Tools > Connections), connected or not. /trading/accounts
		// returns only accounts, which is empty while a connection is disconnected — this gives the
		// dashboard something to say instead of just saying nothing.
		internal static string ConnectionsJson()
		{
			var sb = new StringBuilder("[");
			bool first = true;
			try
			{
				List<Connection> snapshot;
				// Copied under the collection's own lock, as with Account.All, so connections
				// added or removed meanwhile cannot disturb the loop.
				lock (Connection.Connections) { snapshot = Connection.Connections.ToList(); }
				foreach (Connection c in snapshot)
				{
					if (c == null) continue;
					string name = "", provider = "";
					// Name and provider are each read in their own try, so a failing option leaves
					// an empty string instead of dropping the connection from the list.
					try { name = c.Options != null ? c.Options.Name : ""; } catch { }
					try { provider = c.Options != null ? c.Options.Provider.ToString() : ""; } catch { }
					if (!first) sb.Append(',');
					first = false;
					sb.Append("{\"name\":\"").Append(Esc(name)).Append("\"")
					  .Append(",\"provider\":\"").Append(Esc(provider)).Append("\"")
					  .Append(",\"status\":\"").Append(c.Status.ToString()).Append("\"")
					  .Append(",\"priceStatus\":\"").Append(c.PriceStatus.ToString()).Append("\"}");
				}
			}
			catch (Exception ex) { MT5TVLog.Write("connections: " + ex.Message); }
			return sb.Append(']').ToString();
		}

		private static string SummaryJson(Account a)
		{
			// Every value comes through Get, so an item the account cannot report reads as 0.
			double balance = Get(a, AccountItem.CashValue);
			double unrealized = Get(a, AccountItem.UnrealizedProfitLoss);
			double realized = Get(a, AccountItem.RealizedProfitLoss);
			// Example of the fallback below: net liquidation 0, cash 50,000 and open P&L −300 give
			// equity 49,700.
			double net = Get(a, AccountItem.NetLiquidation);
			// Accounts that do not report NetLiquidation (0): fall back to cash + open P&L.
			double equity = net != 0 ? net : balance + unrealized;

			double trailing = Get(a, AccountItem.TrailingMaxDrawdown);
			double dailyLimit = Get(a, AccountItem.DailyLossLimit);
			double weeklyLimit = Get(a, AccountItem.WeeklyLossLimit);
			double weeklyPnl = Get(a, AccountItem.WeeklyProfitLoss);
			// The risk block is sent only when at least one limit is non-zero; a weekly P&L alone
			// does not produce it.
			bool hasRisk = trailing != 0 || dailyLimit != 0 || weeklyLimit != 0;
			string risk = hasRisk
				? ",\"risk\":{\"trailingMaxDrawdown\":" + Num(trailing) + ",\"dailyLossLimit\":" + Num(dailyLimit)
				+ ",\"weeklyLossLimit\":" + Num(weeklyLimit) + ",\"weeklyProfitLoss\":" + Num(weeklyPnl) + "}"
				: "";
			// Called on every summary; LogRisk itself writes only when the three limits change.
			LogRisk(a.Name, trailing, dailyLimit, weeklyLimit, weeklyPnl, balance, net, unrealized, realized);

			// With a Tradovate trailing drawdown the liquidation level is the peak net
			// liquidation minus the trail.
			string liquidation = "";
			// Reading the risk also schedules the background peak poll, so repeated /summary and
			// /snapshot calls keep the peak current.
			TradovateRisk tradovateRisk = TradovateRiskOf(a);
			// All four conditions must hold. Example: peak 52,000 and trail 2,000 give a
			// liquidation level of 50,000, while a disabled trail or a zero value leaves the
			// liquidation fields out.
			if (tradovateRisk != null && tradovateRisk.Enabled && tradovateRisk.MaxNetLiq > 0 && tradovateRisk.Trailing > 0)
			{
				double floor = tradovateRisk.MaxNetLiq - tradovateRisk.Trailing;
				liquidation = ",\"liquidation\":" + Num(floor)
					+ ",\"liquidationTrail\":" + Num(tradovateRisk.Trailing)
					+ ",\"liquidationRule\":\"" + Esc("Tradovate trailing max drawdown " + Num(tradovateRisk.Trailing)
					+ " from the peak " + Num(tradovateRisk.MaxNetLiq) + (string.IsNullOrEmpty(tradovateRisk.Mode) ? "" : " (" + tradovateRisk.Mode + ")")) + "\"";
				// liquidationAt is only added when the peak came from the polled API rather than
				// the adapter.
				if (tradovateRisk.FetchedAtMs > 0)
					liquidation += ",\"liquidationAt\":" + tradovateRisk.FetchedAtMs.ToString(CultureInfo.InvariantCulture);
			}
			return "{\"accountId\":\"" + Esc(a.Name) + "\",\"currency\":\"USD\""
				+ ",\"balance\":" + Num(balance) + ",\"equity\":" + Num(equity)
				+ ",\"openPnl\":" + Num(unrealized) + ",\"closedPnl\":" + Num(realized)
				+ risk + liquidation + "}";
		}

		// Reads Tradovate's maxNetLiq in the background: soon after the realized P&L changes
		// (a trade closed), otherwise every 10 s with open positions and every 60 s when flat.
		private static void RefreshTradovatePeak(Account acc, object adapter)
		{
			TradovatePeak state;
			bool open = false;
			// Open positions pick the 10 second interval instead of 60; a failure to read the
			// positions counts as flat.
			try { open = acc.Positions != null && acc.Positions.Count > 0; } catch { }
			double realized = Get(acc, AccountItem.RealizedProfitLoss);
			var now = DateTime.UtcNow;
			lock (tradovatePeaks)
			{
				// The first call for an account records the current realized P&L without a
				// follow-up; NextAt is still its default value, so a fetch starts at once.
				if (!tradovatePeaks.TryGetValue(acc.Name, out state))
				{
					state = new TradovatePeak { Realized = realized };
					tradovatePeaks[acc.Name] = state;
				}
				// A change of more than half a cent means a trade closed: the next poll is due now
				// and uses the short 3 second interval after it.
				if (Math.Abs(realized - state.Realized) > 0.005)
				{
					state.Realized = realized;
					state.NextAt = now;
					state.FollowUp = true;
				}
				// Running and NextAt are checked and set inside one lock, so at most one fetch per
				// account is in flight.
				if (state.Running || now < state.NextAt) return;
				state.Running = true;
				bool follow = state.FollowUp;
				state.FollowUp = false;
				// Example: a trade just closed gives now + 3 s, open positions now + 10 s, a flat
				// account now + 60 s.
				state.NextAt = now.AddSeconds(follow ? 3 : (open ? 10 : 60));
			}
			// The HTTP and reflection work runs on a pool thread; the caller goes on with whatever
			// peak is already cached, and Running is cleared in finally whatever the outcome.
			Task.Run(() =>
			{
				try { FetchTradovatePeak(acc, adapter, state); }
				catch (Exception ex) { LogPeak(acc, state, "failed: " + ex.GetType().Name); }
				finally { lock (tradovatePeaks) { state.Running = false; } }
			});
		}

		private static void LogPeak(Account acc, TradovatePeak state, string text)
		{
			// Writes only when the message differs from the previous one, so a poll that keeps
			// failing the same way logs once.
			if (state.LastLog == text) return;
			state.LastLog = text;
			MT5TVLog.Write("tradovate peak " + acc.Name + ": " + text);
		}

		private static void FetchTradovatePeak(Account acc, object adapter, TradovatePeak state)
		{
			// The session and the broker id map are read from adapter members by reflection,
			// public or not; a missing member yields null and the fetch stops with a log line.
			object session = adapter.GetType().GetProperty("AuthenticatedUser", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(adapter, null);
			var map = adapter.GetType().GetField("idAccountMap", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(adapter) as System.Collections.IDictionary;
			if (session == null || map == null) { LogPeak(acc, state, "no session or account map in this NinjaTrader version"); return; }
			string token = session.GetType().GetProperty("AccessToken")?.GetValue(session, null) as string;
			object hosts = session.GetType().GetProperty("ApiHosts")?.GetValue(session, null);
			if (string.IsNullOrEmpty(token) || hosts == null) { LogPeak(acc, state, "no access token or api hosts yet"); return; }
			// The map is searched by value for this Account object under its SyncRoot, and the
			// matching key is taken as the broker's long account id.
			long accountId = 0;
			lock (map.SyncRoot)
				foreach (System.Collections.DictionaryEntry e in map)
					if (e.Value == acc) { accountId = (long)e.Key; break; }
			if (accountId == 0) { LogPeak(acc, state, "account id not found"); return; }
			// A host that worked before is the only candidate; otherwise the Live host is tried
			// first, then Demo, skipping empty ones.
			var candidates = new List<string>();
			if (state.Host != null) candidates.Add(state.Host);
			else foreach (string prop in new[] { "Live", "Demo" })
			{
				string value = hosts.GetType().GetProperty(prop)?.GetValue(hosts, null) as string;
				if (!string.IsNullOrEmpty(value)) candidates.Add(value);
			}
			string reason = "no api host";
			foreach (string candidate in candidates)
			{
				// The host is turned into an https address ending in /v1 when it has no scheme,
				// then the accountRiskStatus item path with the account id is appended.
				string address = (candidate.Contains("://") ? candidate : "https://" + candidate).TrimEnd('/');
				if (!address.EndsWith("/v1")) address += "/v1";
				address += "/accountRiskStatus/item?id=" + accountId.ToString(CultureInfo.InvariantCulture);
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(address);
				req.Method = "GET";
				// Five second timeout; this runs on a pool thread, so a slow host only delays the
				// next poll, not a client request.
				req.Timeout = 5000;
				req.Accept = "application/json";
				// The session's access token is sent as a bearer token.
				req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
				try
				{
					using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
					using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
					{
						// Only maxNetLiq is taken from the response text, by regular expression,
						// with no JSON parser.
						Match m = Regex.Match(rd.ReadToEnd(), "\"maxNetLiq\"\\s*:\\s*(-?[0-9.eE+-]+)");
						double peak;
						// A missing, unparsable or non-positive peak is not stored, and the next
						// candidate host is tried.
						if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out peak) && peak > 0)
						{
							// Peak, time, known flag and host are set together under the lock
							// TradovateRiskOf reads them with.
							lock (tradovatePeaks)
							{
								state.Peak = peak;
								state.AtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
								state.Known = true;
								state.Host = candidate;
							}
							LogPeak(acc, state, "reading from " + candidate + " works");
							return;
						}
						reason = "no maxNetLiq in the answer of " + candidate;
					}
				}
				catch (WebException we)
				{
					// An HTTP error records its status code and a transport error its WebException
					// status; the error response is closed and the next candidate is tried.
					var response = we.Response as HttpWebResponse;
					reason = candidate + " answered " + (response != null ? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) : we.Status.ToString());
					if (response != null) response.Close();
				}
			}
			// Reached only when no candidate gave a peak; the reason of the last candidate tried
			// is logged.
			LogPeak(acc, state, reason);
		}

		private static TradovateRisk TradovateRiskOf(Account acc)
		{
			try
			{
				// Playback accounts and accounts without a connection or adapter report no
				// Tradovate risk.
				if (acc == null || acc.Provider == Provider.Playback || acc.Connection == null || acc.Connection.Adapter == null) return null;
				object adapter = acc.Connection.Adapter;
				// The adapter's accountBalances field, a map keyed by Account, holds the trail
				// settings; an adapter without it returns null, and SummaryJson then omits the
				// liquidation fields.
				var f = adapter.GetType().GetField("accountBalances", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (f == null) return null;
				var map = f.GetValue(adapter) as System.Collections.IDictionary;
				if (map == null || !map.Contains(acc)) return null;
				object bal = map[acc];
				if (bal == null) return null;
				Type t = bal.GetType();
				// Reads a public property of the balance object by name, giving null when its type
				// has none.
				Func<string, object> get = name =>
				{
					var p = t.GetProperty(name);
					return p != null ? p.GetValue(bal, null) : null;
				};
				// Missing numbers become 0 and a missing enabled flag false, which keeps the
				// liquidation fields out of SummaryJson.
				var risk = new TradovateRisk
				{
					MaxNetLiq = Convert.ToDouble(get("MaxNetLiq") ?? 0.0),
					Trailing = Convert.ToDouble(get("TrailingMaxDrawdown") ?? 0.0),
					Enabled = (get("TrailingMaxDrawdownEnabled") as bool?) ?? false,
					Mode = get("TrailingMaxDrawdownMode") as string
				};
				// The peak Tradovate reports itself (RefreshTradovatePeak) replaces the adapter's
				// value when it was read within the last five minutes.
				RefreshTradovatePeak(acc, adapter);
				lock (tradovatePeaks)
				{
					TradovatePeak state;
					if (tradovatePeaks.TryGetValue(acc.Name, out state) && state.Known
						&& DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - state.AtMs < 300000)
					{
						// Example: the adapter says 51,000 while the polled peak, read 30 seconds
						// ago, is 52,000; 52,000 is used and its read time becomes liquidationAt.
						risk.MaxNetLiq = state.Peak;
						risk.FetchedAtMs = state.AtMs;
					}
				}
				// Logged only when the values change.
				string key = Num(risk.MaxNetLiq) + "|" + Num(risk.Trailing) + "|" + risk.Enabled + "|" + risk.Mode;
				// The previous key is compared and replaced inside one lock, so two summaries at
				// once log a change only once.
				bool changed; lock (loggedTradovateRisk) { string prev; changed = !loggedTradovateRisk.TryGetValue(acc.Name, out prev) || prev != key; loggedTradovateRisk[acc.Name] = key; }
				if (changed) MT5TVLog.Write("tradovate risk " + acc.Name + ": maxNetLiq=" + Num(risk.MaxNetLiq) + " trailingMaxDrawdown=" + Num(risk.Trailing) + " enabled=" + risk.Enabled + " mode=" + (risk.Mode ?? "-") + " -> liquidation " + Num(risk.MaxNetLiq - risk.Trailing));
				return risk;
			}
			catch (Exception ex) { MT5TVLog.Write("tradovate risk " + (acc != null ? acc.Name : "?") + ": " + ex.Message); return null; }
		}

		// The numbers NinjaTrader reports per account, logged once per change of the risk limits.
		private static void LogRisk(string account, double trailing, double dailyLimit, double weeklyLimit, double weeklyPnl, double cash, double net, double unrealized, double realized)
		{
			// Only the three limits form the key; cash, P&L or net liquidation changing alone log
			// nothing.
			string key = Num(trailing) + "|" + Num(dailyLimit) + "|" + Num(weeklyLimit);
			lock (loggedRisk)
			{
				string prev;
				if (loggedRisk.TryGetValue(account, out prev) && prev == key) return;
				loggedRisk[account] = key;
			}
			MT5TVLog.Write("risk " + account + ": trailingMaxDrawdown=" + Num(trailing) + " dailyLossLimit=" + Num(dailyLimit)
				+ " weeklyLossLimit=" + Num(weeklyLimit) + " weeklyProfitLoss=" + Num(weeklyPnl)
				+ " | cash=" + Num(cash) + " netLiquidation=" + Num(net) + " unrealized=" + Num(unrealized) + " realized=" + Num(realized));
		}

		private static double Get(Account a, AccountItem item)
		{
			// Values are asked for in US dollars; any exception reads as 0, which callers treat as
			// not reported.
			try { return a.Get(item, Currency.UsDollar); }
			catch { return 0; }
		}

		// ------------------------------------------------------------------ orders

		// The order id every order keeps between polls: NinjaTrader's own id (prefix "nt"),
		// or a generated one (prefix "nx") for the rare order without one.
		private static string IdOf(Order o)
		{
			// Example: NinjaTrader order id 123 gives nt123.
			if (o.Id > 0) return "nt" + o.Id.ToString(CultureInfo.InvariantCulture);
			// GetValue creates the id once per Order object. An order that later gets an id of its
			// own switches from its nx id to an nt id, which is why Place and OnOrderUpdate move
			// brackets to the new id.
			return fallbackIds.GetValue(o, _ => "nx" + Interlocked.Increment(ref nextId));
		}

		private static OrderTag TagOf(Order o)
		{
			// The id is computed before gate is taken, so after an order's id changes a new tag is
			// created under the new id while the old one stays in the table.
			string key = IdOf(o);
			lock (gate)
			{
				OrderTag tag;
				if (!tags.TryGetValue(key, out tag))
				{
					// Updated starts at the order's own time, so a fresh tag never reports an
					// update older than the order.
					tag = new OrderTag { Id = key, Updated = o.Time };
					tags[key] = tag;
				}
				return tag;
			}
		}

		// Account.Orders is a plain list; snapshot it under its own lock (requests and
		// order handlers run on different threads).
		private static Order[] OrdersOf(Account acc)
		{
			// The copy lets callers run TagOf, Cancel or Change on the orders without holding the
			// list's lock.
			lock (acc.Orders) return acc.Orders.ToArray();
		}

		private static Order FindOrder(Account acc, string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			// Ids are compared through TagOf, so every order scanned gets a tag; a client must
			// send the current id, since an nx id no longer matches once NinjaTrader assigns one.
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
			// Brackets not sent yet show up as inactive child orders of their entry: they are
			// submitted once the entry fills and cannot fill before.
			List<Bracket> waiting;
			// Unsent brackets of this account are picked under gate and rendered after the lock is
			// released.
			lock (gate) waiting = brackets.Values.Where(b => b.Account == acc && !b.Sent).ToList();
			foreach (Bracket b in waiting)
				foreach (string json in VirtualChildren(b.Entry, b))
				{
					if (!first) sb.Append(',');
					first = false;
					sb.Append(json);
				}
			return sb.Append(']').ToString();
		}

		private static IEnumerable<string> VirtualChildren(Order entry, Bracket b)
		{
			// The legs take the side opposite the entry and the entry's full quantity.
			string side = IsBuy(entry.OrderAction) ? "sell" : "buy";
			string symbol = Esc(entry.Instrument.MasterInstrument.Name);
			// Each leg's id is the entry id plus -sl or -tp, e.g. nt123-sl, which FindBracket
			// later splits back into the entry id.
			string common = "\"accountId\":\"" + Esc(b.Account.Name) + "\",\"symbol\":\"" + symbol + "\""
				+ ",\"side\":\"" + side + "\",\"qty\":" + entry.Quantity + ",\"filledQty\":0"
				+ ",\"status\":\"inactive\",\"duration\":\"GTC\",\"time\":" + Ms(entry.Time)
				+ ",\"parentId\":\"" + b.EntryId + "\",\"parentType\":\"order\"";
			// A leg is produced only for a level that is set; tick-only brackets of market entries
			// produce no legs, because their prices are known only after the fill.
			if (!double.IsNaN(b.StopLoss)) yield return "{\"id\":\"" + b.EntryId + "-sl\",\"type\":\"stop\",\"stopPrice\":" + Num(b.StopLoss) + "," + common + "}";
			if (!double.IsNaN(b.TakeProfit)) yield return "{\"id\":\"" + b.EntryId + "-tp\",\"type\":\"limit\",\"price\":" + Num(b.TakeProfit) + "," + common + "}";
		}

		private static string OrderJson(Account acc, Order o)
		{
			OrderTag tag = TagOf(o);
			var sb = new StringBuilder("{");
			sb.Append("\"id\":\"").Append(tag.Id).Append("\"")
			  .Append(",\"accountId\":\"").Append(Esc(acc.Name)).Append("\"")
			  .Append(",\"symbol\":\"").Append(Esc(o.Instrument.MasterInstrument.Name)).Append("\"")
			  .Append(",\"contract\":\"").Append(Esc(ContractOf(o.Instrument))).Append("\"")
			  .Append(",\"side\":\"").Append(IsBuy(o.OrderAction) ? "buy" : "sell").Append("\"")
			  .Append(",\"type\":\"").Append(KindOf(o.OrderType)).Append("\"")
			  .Append(",\"qty\":").Append(o.Quantity)
			  .Append(",\"filledQty\":").Append(o.Filled);
			// MIT orders report their limit price as price; market orders report neither price.
			if (o.OrderType == OrderType.Limit || o.OrderType == OrderType.StopLimit || o.OrderType == OrderType.MIT)
				sb.Append(",\"price\":").Append(Num(o.LimitPrice));
			if (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit)
				sb.Append(",\"stopPrice\":").Append(Num(o.StopPrice));
			// The average fill price is sent only once something has filled.
			if (o.Filled > 0) sb.Append(",\"avgFillPrice\":").Append(Num(o.AverageFillPrice));
			sb.Append(",\"status\":\"").Append(StateOf(o.OrderState)).Append("\"")
			  .Append(",\"duration\":\"").Append(o.TimeInForce == TimeInForce.Gtc ? "GTC" : "DAY").Append("\"")
			  .Append(",\"time\":").Append(Ms(o.Time))
			  .Append(",\"updateTime\":").Append(Ms(tag.Updated > o.Time ? tag.Updated : o.Time));
			// parentId is present only on exits tagged by MarkExit or MarkOco.
			if (tag.ParentId != null) sb.Append(",\"parentId\":\"").Append(Esc(tag.ParentId)).Append("\",\"parentType\":\"position\"");
			if (!string.IsNullOrEmpty(o.Oco)) sb.Append(",\"oco\":\"").Append(Esc(o.Oco)).Append('"');
			// SL/TP recorded in the bracket of this entry order while it is still working.
			Bracket bracket;
			// The pending levels appear on the entry only while its bracket is unsent and the
			// entry is not in a final state.
			lock (gate) { bracket = brackets.TryGetValue(tag.Id, out bracket) && !bracket.Sent ? bracket : null; }
			if (bracket != null && !IsFinal(o.OrderState))
			{
				if (!double.IsNaN(bracket.StopLoss)) sb.Append(",\"stopLoss\":").Append(Num(bracket.StopLoss));
				if (!double.IsNaN(bracket.TakeProfit)) sb.Append(",\"takeProfit\":").Append(Num(bracket.TakeProfit));
			}
			// Carries the rejection or error comment OnOrderUpdate recorded.
			if (!string.IsNullOrEmpty(tag.Text)) sb.Append(",\"text\":\"").Append(Esc(tag.Text)).Append('"');
			return sb.Append('}').ToString();
		}

		private static bool IsBuy(OrderAction action)
		{
			// Sell and SellShort both count as sell.
			return action == OrderAction.Buy || action == OrderAction.BuyToCover;
		}

		private static string KindOf(OrderType type)
		{
			switch (type)
			{
				case OrderType.Market: return "market";
				case OrderType.StopMarket: return "stop";
				case OrderType.StopLimit: return "stopLimit";
				// Every other type, MIT included, is reported as limit.
				default: return "limit";
			}
		}

		private static bool IsFinal(OrderState state)
		{
			// PartFilled and all other live states count as not final, so such orders can still be
			// changed or cancelled.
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
				// Every remaining state, including PartFilled and pending change or cancel states,
				// is reported as working.
				case OrderState.Unknown: return "inactive";
				default: return "working";
			}
		}

		// ------------------------------------------------------------------ executions

		private static string ExecutionsJson(Account acc, string symbol, string fromMs = null, string toMs = null)
		{
			Execution[] list;
			// Copied under the collection's own lock, as with orders and positions.
			lock (acc.Executions) list = acc.Executions.ToArray();
			// A requested history range: the executions in memory are completed from
			// NinjaTrader's own database, then from the broker's past executions.
			long fromValue, toValue;
			// fromValue stays 0 when from is missing or unparsable, which also makes BrokerFees
			// below run in the background.
			if (long.TryParse(fromMs, out fromValue) && fromValue > 0)
			{
				// A missing or non-increasing end becomes one minute past the current time.
				if (!long.TryParse(toMs, out toValue) || toValue <= fromValue)
					toValue = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds + 60000;
				try
				{
					// Client times are UTC milliseconds and are converted to the time zone set in
					// NinjaTrader, with the kind cleared, for the database query.
					TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
					DateTime from = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(fromValue), tz), DateTimeKind.Unspecified);
					DateTime to = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(toValue), tz), DateTimeKind.Unspecified);
					// Executions already in memory win; database rows are added only for new ids
					// and only when they carry an instrument, which the output below reads.
					var known = new HashSet<string>(list.Select(x => x.ExecutionId));
					var merged = new List<Execution>(list);
					foreach (Execution e in Execution.DbGet(acc, from, to))
						if (e != null && e.Instrument != null && known.Add(e.ExecutionId)) merged.Add(e);
					// The merged list is sorted by time so round turns pair up in order for
					// TradeCosts.
					list = merged.OrderBy(x => x.Time).ToArray();
				}
				catch (Exception ex) { MT5TVLog.Write("trading: execution history of " + acc.Name + " from the NinjaTrader database: " + ex.Message); }
				// Runs even when the database read failed, matching the broker rows against
				// whatever list is left.
				list = WithBrokerExecutions(acc, list, fromValue, toValue);
			}
			// Commission per execution id: the execution's own figures first, then the broker's
			// fee ledger, the round-turn share and the account's commission template.
			var tradeCosts = TradeCosts(list);
			// With a history range the fee query is waited on, up to 20 seconds, so this response
			// can carry the fees; otherwise it runs in the background and later polls see the
			// results.
			BrokerFees(acc, list, fromValue > 0);
			var sb = new StringBuilder("[");
			bool first = true;
			foreach (Execution e in list)
			{
				string symbolName = e.Instrument.MasterInstrument.Name;
				// Filtering by symbol happens only here, after all costs are known.
				if (!string.IsNullOrEmpty(symbol) && !string.Equals(symbolName, symbol, StringComparison.OrdinalIgnoreCase)) continue;
				bool buy = IsBuyExecution(e);
				Order order = null;
				// The order may not be available for historical executions; the raw OrderId is
				// sent instead.
				try { order = e.Order; } catch { }
				if (!first) sb.Append(',');
				first = false;
				sb.Append("{\"id\":\"").Append(Esc(e.ExecutionId)).Append("\"")
				  .Append(",\"accountId\":\"").Append(Esc(acc.Name)).Append("\"")
				  .Append(",\"orderId\":\"").Append(order != null ? TagOf(order).Id : Esc(e.OrderId)).Append("\"")
				  .Append(",\"symbol\":\"").Append(Esc(symbolName)).Append("\"")
				  .Append(",\"side\":\"").Append(buy ? "buy" : "sell").Append("\"")
				  .Append(",\"qty\":").Append(e.Quantity)
				  .Append(",\"price\":").Append(Num(e.Price))
				  .Append(",\"commission\":").Append(Num(CostOf(acc, e, tradeCosts)))
				  .Append(",\"time\":").Append(Ms(e.Time)).Append('}');
			}
			return sb.Append(']').ToString();
		}

		// Total cost of each round turn (entry and exit together) from the Trade Performance
		// calculation, split evenly over the entry and the exit execution. Trades that are
		// still open get nothing here.
		private static Dictionary<string, double> TradeCosts(Execution[] list)
		{
			var costs = new Dictionary<string, double>();
			try
			{
				if (list.Length == 0) return costs;
				// Trade Performance pairs entries and exits from the executions themselves.
				// Example: a round turn with commission 1.00 and fee 0.24 gives 0.62 to its entry
				// and 0.62 to its exit.
				SystemPerformance perf = SystemPerformance.Calculate(list);
				if (perf == null || perf.AllTrades == null) return costs;
				foreach (Trade t in perf.AllTrades)
				{
					double each = (Math.Abs(t.Commission) + Math.Abs(t.Fee)) / 2.0;
					// Free trades and trades without both an entry and an exit are skipped; an
					// execution used by several trades sums its shares through Add.
					if (each <= 0 || t.Entry == null || t.Exit == null) continue;
					Add(costs, t.Entry.ExecutionId, each);
					Add(costs, t.Exit.ExecutionId, each);
				}
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading: commissions from Trade Performance: " + ex.Message);
			}
			return costs;
		}

		private static bool IsBuyExecution(Execution e)
		{
			// Without an order, the execution's MarketPosition decides the side.
			try { if (e.Order != null) return IsBuy(e.Order.OrderAction); }
			catch { }
			return e.MarketPosition == MarketPosition.Long;
		}

		// Executions the broker has that NinjaTrader's own database does not (another machine
		// trading the same account, fills during an outage). Requests walk back in windows of
		// 30 days (halved when the broker refuses a too long range) over the asked interval,
		// cached per account and days for a minute; only rows of the same account, inside the range
		// and not matching a local execution are merged in, and a request that fails never
		// costs the local list.
		private static Execution[] WithBrokerExecutions(Account acc, Execution[] local, long fromMs, long toMs)
		{
			try
			{
				// Playback accounts have no broker history, so the list comes back unchanged.
				if (acc == null || acc.Provider == Provider.Playback) return local;
				if (acc.Connection == null || acc.Connection.Adapter == null) return local;
				object adapter = acc.Connection.Adapter;
				// The adapter's public QueryPastExecutionsAsync is found by name; an adapter
				// without it leaves the list unchanged.
				MethodInfo mi = adapter.GetType().GetMethod("QueryPastExecutionsAsync");
				if (mi == null) return local;
				TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
				DateTime start = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(fromMs), tz), DateTimeKind.Unspecified);
				DateTime end = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddMilliseconds(toMs), tz), DateTimeKind.Unspecified);
				// Executions of the last two minutes may not be in the local list yet.
				DateTime cutoff = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMinutes(-2), tz);
				List<Execution> remote = null;
				// The walk below covers whole days, so the first and last asked day name its rows.
				string cacheKey = acc.Name + "|" + start.ToString("yyyyMMdd") + "|" + end.ToString("yyyyMMdd");
				lock (remoteCache)
				{
					KeyValuePair<DateTime, List<Execution>> hit;
					// A cached result younger than 60 seconds is reused for the same days, without
					// a new query.
					if (remoteCache.TryGetValue(cacheKey, out hit) && (DateTime.UtcNow - hit.Key).TotalSeconds < 60) remote = hit.Value;
				}
				if (remote == null)
				{
					remote = new List<Execution>();
					// The walk covers one extra day at each end: from the day after end back to
					// the day before start.
					DateTime since = start.Date.AddDays(-1), until = end.Date.AddDays(1);
					int width = 30;
					int stalled = 0;
					// Windows walk back from until toward since; the loop also stops after three
					// windows in a row add nothing, or two once something was found.
					while (until > since && stalled < (remote.Count > 0 ? 2 : 3))
					{
						// The last window is clamped to since, so no day before it is asked for.
						DateTime winStart = until.AddDays(-width) < since ? since : until.AddDays(-width);
						System.Collections.IEnumerable rows;
						try
						{
							// The third parameter's type is created with its default constructor
							// and passed as the request object.
							object request = Activator.CreateInstance(mi.GetParameters()[2].ParameterType);
							Task task = mi.Invoke(adapter, new object[] { winStart, until, request }) as Task;
							// A timeout or a failed task returns the local list at once, dropping
							// broker rows gathered from earlier windows of this walk.
							if (task == null || !task.Wait(TimeSpan.FromSeconds(20)) || task.Status != TaskStatus.RanToCompletion) return local;
							rows = task.GetType().GetProperty("Result").GetValue(task, null) as System.Collections.IEnumerable;
						}
						catch (Exception failure)
						{
							// The broker refuses a too long range: the window is halved and asked again.
							string message = (failure.InnerException ?? failure).Message ?? "";
							// The message of the innermost exception is appended, since the range
							// refusal may sit two levels down.
							if (failure is AggregateException && failure.InnerException != null && failure.InnerException.InnerException != null)
								message += " " + failure.InnerException.InnerException.Message;
							// Example: 30, 15, 7, 3, 1 days; at width 1 the error is rethrown and
							// the outer catch returns the local list.
							if (message.IndexOf("Too long range", StringComparison.OrdinalIgnoreCase) >= 0 && width > 1)
							{
								width = Math.Max(1, width / 2);
								// continue keeps until where it was, so the same end is asked
								// again with the smaller window.
								continue;
							}
							throw;
						}
						int before = remote.Count;
						// Only rows of this account are kept; rows of other accounts on the same
						// connection are skipped.
						if (rows != null) foreach (object item in rows) { Execution ex = item as Execution; if (ex != null && ex.Account != null && ex.Account.Name == acc.Name) remote.Add(ex); }
						// The stall counter resets whenever a window adds something.
						stalled = remote.Count > before ? 0 : stalled + 1;
						until = winStart;
					}
					// The rows are cached even when empty, so the next minute of requests does not
					// query the broker again.
					lock (remoteCache) remoteCache[cacheKey] = new KeyValuePair<DateTime, List<Execution>>(DateTime.UtcNow, remote);
					MT5TVLog.Write("trading: " + acc.Name + ": " + remote.Count + " executions at the broker (" + since.ToString("yyyy-MM-dd") + " .. " + end.ToString("yyyy-MM-dd") + ", " + width + " days per request)");
				}
				// Match key of a fill: local time to the second, price rounded to four decimals,
				// and b or s for the side.
				var key = new Func<Execution, string>(e => e.Time.ToString("yyyyMMddHHmmss") + "|" + Math.Round(e.Price, 4).ToString(CultureInfo.InvariantCulture) + "|" + (IsBuyExecution(e) ? "b" : "s"));
				// Local quantities per time, price and side: a broker row is matched against
				// them before it counts as missing locally.
				var stored = new Dictionary<string, int>();
				var storedWhen = new HashSet<string>();
				foreach (Execution ex in local)
				{
					if (ex == null) continue;
					storedWhen.Add(ex.Time.ToString("yyyyMMddHHmmss"));
					// Quantities at the same key add up, so two local fills of 1 match one broker
					// row of 2.
					int qty0; stored.TryGetValue(key(ex), out qty0); stored[key(ex)] = qty0 + ex.Quantity;
				}
				var extra = new List<Execution>();
				int skipped = 0;
				// MemberwiseClone is called by reflection to make shallow copies, so the cached
				// broker rows themselves are never handed out.
				var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
				foreach (Execution e in remote.OrderBy(r => r.Time))
				{
					// Rows outside the asked range, newer than two minutes ago, or with no
					// quantity are skipped.
					if (e.Time < start || e.Time > end || e.Time > cutoff || e.Quantity <= 0) continue;
					string k = key(e);
					int localQty;
					stored.TryGetValue(k, out localQty);
					// A broker row fully covered by local quantity uses it up; e.g. local quantity
					// 2 at a key matches two broker rows of 1, and a third row of 1 is not
					// covered.
					if (localQty >= e.Quantity) { stored[k] = localQty - e.Quantity; continue; }
					// A shortfall at a second where local executions exist means the two sides
					// disagree, and then nothing from the broker is merged at all.
					if (storedWhen.Contains(e.Time.ToString("yyyyMMddHHmmss")))
					{
						MT5TVLog.Write("trading: " + acc.Name + ": broker execution " + e.ExecutionId + " at " + e.Time.ToString("yyyy-MM-dd HH:mm:ss") + " does not match the local ones; broker history not merged");
						return local;
					}
					// No instrument object: a client reading the raw response would throw on it.
					if (e.Instrument == null) { skipped++; continue; }
					// The response rows are the cached objects: each gets a copy to present.
					var copy = (Execution)clone.Invoke(e, null);
					copy.ExecutionId = e.ExecutionId;
					extra.Add(copy);
				}
				// With nothing to add, the local array is returned as it was.
				if (extra.Count == 0 && skipped == 0) return local;
				MT5TVLog.Write("trading: " + acc.Name + ": " + extra.Count + " executions only at the broker added to the history" + (skipped > 0 ? " (" + skipped + " without instrument skipped)" : ""));
				return local.Concat(extra).OrderBy(e => e.Time).ToArray();
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading: executions at the broker for " + (acc != null ? acc.Name : "?") + ": " + (ex.InnerException ?? ex).ToString().Replace(Environment.NewLine, " | "));
				return local;
			}
		}

		// The broker's own fee and commission ledger per execution, completing what the
		// execution rows themselves report. One query (QueryPastExecutionFeesAsync over the
		// executions' range, ids handed over without the part after '_') per account for a
		// while; a failure gets the same cache window so a day without fee rows does not ask
		// on every poll.
		private static readonly Dictionary<string, double> feeCache = new Dictionary<string, double>();
		private static readonly Dictionary<string, DateTime> feeQueriedAt = new Dictionary<string, DateTime>();
		private static readonly HashSet<string> feeQueryRunning = new HashSet<string>();

		private static void BrokerFees(Account acc, Execution[] list, bool wait)
		{
			try
			{
				List<Execution> need;
				// Only executions with no cached fee are worth asking about; a cached 0 also
				// counts as known.
				lock (feeCache) need = list.Where(e => e != null && !feeCache.ContainsKey(e.ExecutionId)).ToList();
				if (need.Count == 0 || acc == null || acc.Connection == null || acc.Connection.Adapter == null) return;
				lock (feeQueriedAt)
				{
					// One running query per account: a second call returns at once instead of
					// waiting for it.
					if (feeQueryRunning.Contains(acc.Name)) return;
					DateTime at;
					// Without wait, an account is asked at most once per 60 seconds; a history
					// request, which waits, skips that check.
					if (!wait && feeQueriedAt.TryGetValue(acc.Name, out at) && (DateTime.UtcNow - at).TotalSeconds < 60) return;
					// The time is recorded before the query, so a failing query also holds back
					// background queries for the next minute.
					feeQueriedAt[acc.Name] = DateTime.UtcNow;
					feeQueryRunning.Add(acc.Name);
				}
				object adapter = acc.Connection.Adapter;
				var mi = adapter.GetType().GetMethod("QueryPastExecutionFeesAsync");
				if (mi == null) { lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name); return; }
				// From the day before the earliest to two days after the latest uncached
				// execution.
				DateTime start = need.Min(e => e.Time).Date.AddDays(-1), end = need.Max(e => e.Time).Date.AddDays(2);
				var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
				var sent = new List<Execution>();
				var original = new Dictionary<Execution, Execution>();
				foreach (Execution e in need)
				{
					// The broker id is the part before the first underscore, and only numeric ids
					// are sent; e.g. 98765_2 is sent as 98765.
					string native = e.ExecutionId ?? "";
					int sep = native.IndexOf('_');
					string numeric = sep > 0 ? native.Substring(0, sep) : native;
					long n;
					if (!long.TryParse(numeric, out n)) continue;
					// A shallow copy carries the numeric id, so the original execution keeps its
					// own id.
					var copy = (Execution)clone.Invoke(e, null);
					copy.ExecutionId = numeric;
					sent.Add(copy);
					// The copy carries the numeric id; the original is remembered so the fee
					// is filed under its own id.
					original[copy] = e;
				}
				// Each early return clears the running flag itself, since the finally block of
				// collect does not run on these paths.
				if (sent.Count == 0) { lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name); return; }
				var task = mi.Invoke(adapter, new object[] { start, end, sent }) as Task;
				if (task == null) { lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name); return; }
				var collect = new Action(() =>
				{
					try
					{
						if (task.Status != TaskStatus.RanToCompletion) return;
						var result = task.GetType().GetProperty("Result").GetValue(task, null) as System.Collections.IDictionary;
						var keys = new Dictionary<long, Execution>();
						// Result keys are matched either against the execution's own Id or against
						// the numeric id that was sent.
						foreach (var kv in original) { keys[kv.Value.Id] = kv.Value; long n; if (long.TryParse(kv.Key.ExecutionId, out n)) keys[n] = kv.Value; }
						int charged = 0;
						lock (feeCache)
						{
							if (result != null) foreach (System.Collections.DictionaryEntry row in result)
							{
								Execution owner;
								// Rows whose key is not a long or matches no sent execution are
								// ignored.
								if (row.Key is long && keys.TryGetValue((long)row.Key, out owner))
								{
									double fee = 0;
									var items = row.Value as System.Collections.IEnumerable;
									if (items != null) foreach (object it in items)
									{
										// A negative Delta is the charge; otherwise the original fee counts.
										Type itType = it.GetType();
										double delta = Convert.ToDouble(itType.GetProperty("Delta").GetValue(it, null));
										double originalFee = Convert.ToDouble(itType.GetProperty("OriginalFee").GetValue(it, null));
										// Example: one item with Delta −1.10 and one with Delta 0
										// and OriginalFee 0.25 sum to a fee of 1.35.
										fee += delta < 0 ? -delta : Math.Abs(originalFee);
									}
									// Stored under the original ExecutionId even when 0, so that
									// execution is not asked about again.
									feeCache[owner.ExecutionId] = fee;
									if (fee > 0) charged++;
								}
							}
						}
						// Commission the broker reports on its past executions, matched by account,
						// time and quantity to the execution it belongs to.
						int commissioned = 0;
						try
						{
							// A second query, for the broker's past executions over the same
							// range, adds the commission they report.
							MethodInfo qe = adapter.GetType().GetMethod("QueryPastExecutionsAsync");
							if (qe != null)
							{
								object req = Activator.CreateInstance(qe.GetParameters()[2].ParameterType);
								Task te = qe.Invoke(adapter, new object[] { start, end, req }) as Task;
								if (te != null && te.Wait(TimeSpan.FromSeconds(20)) && te.Status == TaskStatus.RanToCompletion)
								{
									var rows = te.GetType().GetProperty("Result").GetValue(te, null) as System.Collections.IEnumerable;
									// Match key of account, time to the second and quantity;
									// executions with equal keys are handed out in order through a
									// queue.
									Func<string, DateTime, int, string> when = (name, time, qty) => name + "|" + time.ToString("yyyyMMddHHmmss") + "|" + qty;
									var byWhen = new Dictionary<string, Queue<Execution>>();
									foreach (Execution o in original.Values)
									{
										string w = when(acc.Name, o.Time, o.Quantity);
										Queue<Execution> q;
										if (!byWhen.TryGetValue(w, out q)) byWhen[w] = q = new Queue<Execution>();
										q.Enqueue(o);
									}
									if (rows != null) foreach (object raw in rows)
									{
										Execution e = raw as Execution;
										if (e == null || e.Account == null || e.Account.Name != acc.Name) continue;
										double commission = Math.Abs(e.Commission);
										if (commission <= 0) continue;
										Queue<Execution> q;
										if (!byWhen.TryGetValue(when(acc.Name, e.Time, e.Quantity), out q) || q.Count == 0) continue;
										Execution o = q.Dequeue();
										// Added to any fee already cached for that execution, so
										// fee and commission count together.
										lock (feeCache) { double prev; feeCache.TryGetValue(o.ExecutionId, out prev); feeCache[o.ExecutionId] = prev + commission; }
										commissioned++;
									}
								}
							}
						}
						catch (Exception cx) { MT5TVLog.Write("trading: Tradovate commission " + acc.Name + ": " + (cx.InnerException ?? cx).Message); }
						MT5TVLog.Write("trading: broker fees " + acc.Name + ": " + charged + "/" + sent.Count + " executions (" + (result != null ? result.Count : 0) + " keys), commission on " + commissioned);
					}
					catch (Exception ex)
					{
						MT5TVLog.Write("trading: broker fees " + acc.Name + ": " + ex.ToString().Replace(Environment.NewLine, " | "));
					}
					finally { lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name); }
				});
				// When waiting, collect runs after at most 20 seconds and stores nothing if the
				// task has not completed by then; otherwise ContinueWith runs collect once the
				// task finishes.
				if (wait) { task.Wait(TimeSpan.FromSeconds(20)); collect(); }
				else task.ContinueWith(_ => collect());
			}
			catch (Exception ex)
			{
				// The running flag is cleared on any failure before collect was set up.
				lock (feeQueriedAt) feeQueryRunning.Remove(acc.Name);
				MT5TVLog.Write("trading: broker fees " + (acc != null ? acc.Name : "?") + ": " + (ex.InnerException ?? ex).ToString().Replace(Environment.NewLine, " | "));
			}
		}

		private static void Add(Dictionary<string, double> map, string key, double value)
		{
			// Empty keys are ignored and repeated keys accumulate.
			if (string.IsNullOrEmpty(key)) return;
			double prev;
			map[key] = map.TryGetValue(key, out prev) ? prev + value : value;
		}

		private static double CostOf(Account acc, Execution e, Dictionary<string, double> tradeCosts)
		{
			// The sources are tried in order: the execution's own commission and fee, the broker
			// fee cache, the round-turn share, and last the commission template; the first
			// positive value wins.
			double fee = 0;
			try { fee = Math.Abs(e.Commission) + Math.Abs(e.Fee); }
			catch { }
			// Example: own figures 0 and a cached broker fee 1.35 give 1.35, even when a
			// round-turn share exists.
			if (fee > 0) return fee;
			double charged;
			lock (feeCache) if (feeCache.TryGetValue(e.ExecutionId, out charged) && charged > 0) return charged;
			double share;
			if (tradeCosts != null && tradeCosts.TryGetValue(e.ExecutionId, out share) && share > 0) return share;
			// Last resort: the account's commission template.
			return SafeCost(acc, e);
		}

		private static double SafeCost(Account acc, Execution e)
		{
			double fee = 0;
			try { fee = Math.Abs(e.Commission) + Math.Abs(e.Fee); }
			catch { }
			if (fee > 0) return fee;
			try
			{
				// The commission template's charge for this quantity with its minimum applied, as
				// a positive number.
				if (acc != null && acc.Commission != null && e.Instrument != null)
					return Math.Abs(acc.Commission.GetWithMinimum(e.Instrument, e.Quantity));
			}
			catch { }
			return 0;
		}

		// ------------------------------------------------------------------ positions

		private static Position[] PositionsOf(Account acc)
		{
			// Copied under the collection's own lock so events that change positions do not
			// disturb the loop.
			lock (acc.Positions) return acc.Positions.ToArray();
		}

		private static string PositionsJson(Account acc)
		{
			var sb = new StringBuilder("[");
			bool first = true;
			foreach (Position p in PositionsOf(acc))
			{
				// Flat or empty positions are left out of the response.
				if (p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) continue;
				// Signed quantity: long 3 is sent as 3, short 3 as −3.
				int qty = p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity;
				if (!first) sb.Append(',');
				first = false;
				// The position id is the instrument FullName, the same string ClosePosition and
				// SetPositionBrackets accept and exit tags store.
				sb.Append("{\"id\":\"").Append(Esc(p.Instrument.FullName)).Append("\"")
				  .Append(",\"accountId\":\"").Append(Esc(acc.Name)).Append("\"")
				  .Append(",\"symbol\":\"").Append(Esc(p.Instrument.MasterInstrument.Name)).Append("\"")
				  .Append(",\"contract\":\"").Append(Esc(ContractOf(p.Instrument))).Append("\"")
				  .Append(",\"qty\":").Append(qty)
				  .Append(",\"avgPrice\":").Append(Num(p.AveragePrice));
				// last is omitted when no last trade is known, since LastPrice gives 0 then.
				double last = LastPrice(p.Instrument);
				if (last > 0) sb.Append(",\"last\":").Append(Num(last));
				double pnl;
				// Open P&L in currency; a failure or a non-finite value leaves unrealized out.
				try { pnl = p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue); }
				catch { pnl = double.NaN; }
				if (!double.IsNaN(pnl) && !double.IsInfinity(pnl)) sb.Append(",\"unrealized\":").Append(Num(pnl));
				// Only exits tagged by this code show up as stopLoss and takeProfit; exits placed
				// outside the bridge are not found by ExitOf.
				Order sl = ExitOf(acc, p.Instrument, "sl");
				Order tp = ExitOf(acc, p.Instrument, "tp");
				if (sl != null) sb.Append(",\"stopLoss\":").Append(Num(sl.StopPrice));
				if (tp != null) sb.Append(",\"takeProfit\":").Append(Num(tp.LimitPrice));
				sb.Append('}');
			}
			return sb.Append(']').ToString();
		}

		// A futures contract as "name MM-yy" from its expiry; anything else by its full name.
		private static string ContractOf(Instrument instrument)
		{
			try
			{
				if (instrument.MasterInstrument.InstrumentType == InstrumentType.Future)
				{
					DateTime exp = instrument.Expiry;
					// Example: MNQ expiring in December of '26 reads MNQ 12-26; an expiry in the
					// year 2000 or earlier counts as none and the full name is used.
					if (exp.Year > 2000) return instrument.MasterInstrument.Name + " " + exp.ToString("MM-yy", CultureInfo.InvariantCulture);
				}
			}
			catch { }
			return instrument.FullName;
		}

		private static double LastPrice(Instrument instrument)
		{
			try
			{
				MarketData md = instrument.MarketData;
				// Reads the instrument's own market data snapshot; no last trade or any failure
				// gives 0.
				if (md != null && md.Last != null) return md.Last.Price;
			}
			catch { }
			return 0;
		}

		// Everything one account screen needs in one response.
		private static string SnapshotJson()
		{
			// Account list for the per-account data; AccountsJson below builds the account array
			// from its own call.
			List<Account> accounts = TradableAccounts();
			var sb = new StringBuilder("{\"s\":\"ok\"");
			sb.Append(",\"connections\":").Append(ConnectionsJson());
			sb.Append(",\"accounts\":").Append(AccountsJson());
			sb.Append(",\"data\":[");
			bool first = true;
			foreach (Account a in accounts)
			{
				if (!first) sb.Append(',');
				first = false;
				// Executions are requested without symbol or range, so only memory is read and the
				// fee query runs in the background.
				sb.Append("{\"accountId\":\"").Append(Esc(a.Name)).Append("\"")
				  .Append(",\"summary\":").Append(SummaryJson(a))
				  .Append(",\"orders\":").Append(OrdersJson(a))
				  .Append(",\"positions\":").Append(PositionsJson(a))
				  .Append(",\"executions\":").Append(ExecutionsJson(a, null))
				  .Append('}');
			}
			return sb.Append("]}").ToString();
		}

		// ------------------------------------------------------------------ place / cancel

		private static string Place(Account acc, string body)
		{
			// A bare futures symbol ("MNQ") resolves to a contract with an expiry (TradableInstrument).
			string symbolName = JStr(body, "symbol");
			// The contract field is tried before the symbol; TradingError is thrown when nothing
			// tradable is found.
			Instrument instrument = TradableInstrument(JStr(body, "contract"), symbolName);

			string side = JStr(body, "side");
			// Only the exact lowercase strings buy and sell are accepted.
			if (side != "buy" && side != "sell") throw new TradingError("invalid side: " + side);
			OrderAction action = side == "buy" ? OrderAction.Buy : OrderAction.Sell;

			double q = JNum(body, "qty");
			// Rounded to the nearest whole contract, e.g. 1.6 becomes 2; a missing, zero or
			// negative quantity is refused.
			int qty = double.IsNaN(q) ? 0 : (int)Math.Round(q);
			if (qty <= 0) throw new TradingError("invalid quantity");

			// A missing type defaults to market.
			string kind = JStr(body, "type") ?? "market";
			double limit = JNum(body, "price");
			double stop = JNum(body, "stopPrice");
			OrderType type;
			switch (kind)
			{
				// Prices the chosen type does not use are zeroed, so they are not passed to
				// CreateOrder.
				case "market": type = OrderType.Market; limit = 0; stop = 0; break;
				case "limit":
					type = OrderType.Limit; stop = 0;
					if (double.IsNaN(limit)) throw new TradingError("limit order without a price");
					break;
				case "stop":
					type = OrderType.StopMarket; limit = 0;
					if (double.IsNaN(stop)) throw new TradingError("stop order without a trigger price");
					break;
				case "stopLimit":
					// Stop-limit keeps both prices and needs both.
					type = OrderType.StopLimit;
					if (double.IsNaN(limit) || double.IsNaN(stop)) throw new TradingError("stop-limit order without a price");
					break;
				default: throw new TradingError("unknown order type: " + kind);
			}
			// Anything but GTC in any letter case, including a missing duration, becomes DAY.
			TimeInForce tif = string.Equals(JStr(body, "duration"), "GTC", StringComparison.OrdinalIgnoreCase)
				? TimeInForce.Gtc : TimeInForce.Day;

			// Created but not yet submitted, so the bracket below is filed under the order's id
			// before any order event can arrive.
			Order order = acc.CreateOrder(instrument, action, type, OrderEntry.Manual, tif, qty,
				double.IsNaN(limit) ? 0 : limit, double.IsNaN(stop) ? 0 : stop, "", "TV", Globals.MaxDate, null);
			if (order == null) throw new TradingError("NinjaTrader did not create the order");
			OrderTag tag = TagOf(order);

			double sl = JNum(body, "stopLoss");
			double tp = JNum(body, "takeProfit");
			// SL/TP in ticks. Absolute prices win over ticks when both arrive.
			double slTicks = JNum(body, "stopLossTicks");
			double tpTicks = JNum(body, "takeProfitTicks");
			// Non-positive tick distances are ignored; NaN compares false and stays NaN.
			if (slTicks <= 0) slTicks = double.NaN;
			if (tpTicks <= 0) tpTicks = double.NaN;
			// Break-even settings wait with the bracket: they are applied together once
			// the entry fills and the SL/TP exits are placed.
			double beTrigger = JNum(body, "breakEvenTicks");
			double beOver = JNum(body, "breakEvenPlusTicks");
			// A missing or non-positive trigger disables break-even and clears the plus ticks; a
			// missing or negative plus makes the stop move exactly to the average.
			if (beTrigger <= 0) beTrigger = double.NaN;
			if (double.IsNaN(beOver) || beOver < 0) beOver = 0;
			if (double.IsNaN(beTrigger)) beOver = double.NaN;
			// Market entries keep their ticks for SendExits; pending entries turn them into prices
			// now.
			if ((!double.IsNaN(slTicks) || !double.IsNaN(tpTicks)) && type != OrderType.Market)
			{
				// A pending order counts the ticks from its own price; a market order keeps
				// them for its fill average.
				double reference = type == OrderType.StopMarket ? stop : limit;
				// The reference is the stop price for stop entries and the limit price for limit
				// and stop-limit entries.
				double tick = instrument.MasterInstrument.TickSize;
				int dir = action == OrderAction.Buy ? 1 : -1;
				// Example: buy limit at 100.00, tick 0.25, 8 SL ticks and 16 TP ticks give SL
				// 98.00 and TP 104.00; for a sell the signs flip.
				if (!double.IsNaN(slTicks) && double.IsNaN(sl)) sl = instrument.MasterInstrument.RoundToTickSize(reference - dir * slTicks * tick);
				if (!double.IsNaN(tpTicks) && double.IsNaN(tp)) tp = instrument.MasterInstrument.RoundToTickSize(reference + dir * tpTicks * tick);
				// Cleared so SendExits uses these fixed prices rather than counting again from the
				// fill average.
				slTicks = double.NaN;
				tpTicks = double.NaN;
			}
			// A bracket is filed only when some level or a break-even trigger was given.
			if (!double.IsNaN(sl) || !double.IsNaN(tp) || !double.IsNaN(slTicks) || !double.IsNaN(tpTicks) || !double.IsNaN(beTrigger))
			{
				lock (gate)
					brackets[tag.Id] = new Bracket { Account = acc, EntryId = tag.Id, Entry = order, StopLoss = sl, TakeProfit = tp, SlTicks = slTicks, TpTicks = tpTicks, BeTriggerTicks = beTrigger, BePlusTicks = beOver };
			}

			// Submitted after the bracket is filed, so a fill event arriving during submission
			// already finds it.
			acc.Submit(new[] { order });
			// The order id can change with the submission: the bracket follows it.
			string settled = IdOf(order);
			if (settled != tag.Id)
			{
				lock (gate)
				{
					Bracket b;
					// Only an unsent bracket moves; one already sent because of a quick fill is
					// left alone.
					if (brackets.TryGetValue(tag.Id, out b) && !b.Sent)
					{
						brackets.Remove(tag.Id);
						b.EntryId = settled;
						brackets[settled] = b;
					}
				}
				// The tag is looked up again under the new id, so the log line and the response
				// carry the current id.
				tag = TagOf(order);
			}
			MT5TVLog.Write("trading: " + acc.Name + " " + side + " " + qty + " " + instrument.FullName + " " + kind + " -> " + tag.Id);
			// The entry order's own response, after its bracket is recorded so SL/TP show up in it.
			return OrderJson(acc, order);
		}

		// Candidates: the contract as sent, the symbol's active contract and the symbol itself.
		// The first future with an expiry wins; without any future among them, a plain
		// instrument name with a live price is traded.
		private static Instrument TradableInstrument(string contract, string symbol)
		{
			var candidates = new List<Instrument>();
			// Each resolver may return null; null candidates are skipped below.
			if (!string.IsNullOrEmpty(contract)) candidates.Add(MT5TVBridgeServer.ResolveInstrument(contract));
			if (!string.IsNullOrEmpty(symbol))
			{
				candidates.Add(MT5TVBridgeServer.ActiveContract(symbol));
				candidates.Add(MT5TVBridgeServer.ResolveInstrument(symbol));
			}
			MT5TVLog.Write("trading: contract=" + contract + " symbol=" + symbol + " candidates: "
				+ string.Join(", ", candidates.Select(i => i != null ? i.FullName + "/" + i.MasterInstrument.InstrumentType + "/" + i.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-")));
			// Example: contract MNQ 12-26 resolves to a future with an expiry and wins; with only
			// MNQ, its active contract is tried before the bare name.
			foreach (Instrument i in candidates)
				if (i != null && i.MasterInstrument.InstrumentType == InstrumentType.Future && i.Expiry.Year > 2000)
					return i;
			// The non-future fallback applies only when no candidate is a future at all; a name
			// containing a space is passed over, and a live last price is required.
			if (!candidates.Any(i => i != null && i.MasterInstrument.InstrumentType == InstrumentType.Future))
				foreach (Instrument i in candidates)
					if (i != null && !i.FullName.Contains(" ") && i.MasterInstrument.InstrumentType != InstrumentType.Future && LastPrice(i) > 0)
						return i;
			throw new TradingError("cannot find the futures contract for " + (contract ?? symbol) + " in NinjaTrader (open the chart on the contract with an expiry, e.g. MNQ 12-26)");
		}

		private static string Modify(Account acc, string body)
		{
			string id = JStr(body, "id");
			double q = JNum(body, "qty");
			double limit = JNum(body, "price");
			double stop = JNum(body, "stopPrice");

			// An id ending in -sl or -tp of an unsent bracket only changes the stored level: the
			// stop leg takes stopPrice and the take-profit leg price.
			Bracket pending = FindBracket(acc, id);
			if (pending != null)
			{
				lock (gate)
				{
					if (id.EndsWith("-sl") && !double.IsNaN(stop)) pending.StopLoss = stop;
					if (id.EndsWith("-tp") && !double.IsNaN(limit)) pending.TakeProfit = limit;
				}
				// Answers with the leg's JSON after the change, or null when that leg has no
				// level.
				return VirtualChildren(pending.Entry, pending).FirstOrDefault(j => j.Contains("\"id\":\"" + id + "\""));
			}

			Order order = FindOrder(acc, id);
			if (order == null) throw new TradingError("order " + id + " does not exist");
			// Filled, cancelled and rejected orders cannot be modified.
			if (IsFinal(order.OrderState)) throw new TradingError("order " + id + " is no longer active");

			OrderTag tag = TagOf(order);
			// SL/TP on an entry order are kept in its bracket and placed when it fills;
			// exit orders of a position have no bracket.
			if (tag.PositionId == null && (HasKey(body, "stopLoss") || HasKey(body, "takeProfit")))
			{
				lock (gate)
				{
					Bracket b;
					// A bracket is created when the entry had none. HasKey is used so an explicit
					// null or empty value clears a level, since JNum gives NaN for it; clearing
					// both drops the bracket.
					if (!brackets.TryGetValue(tag.Id, out b)) b = new Bracket { Account = acc, EntryId = tag.Id, Entry = order };
					if (HasKey(body, "stopLoss")) b.StopLoss = JNum(body, "stopLoss");
					if (HasKey(body, "takeProfit")) b.TakeProfit = JNum(body, "takeProfit");
					if (double.IsNaN(b.StopLoss) && double.IsNaN(b.TakeProfit)) brackets.Remove(tag.Id);
					else brackets[tag.Id] = b;
				}
			}
			bool changed = false;
			// The quantity changes only for a positive value that differs from the current one.
			int qty = double.IsNaN(q) ? 0 : (int)Math.Round(q);
			if (qty > 0 && qty != order.Quantity)
			{
				order.QuantityChanged = qty;
				changed = true;
			}
			// Price fields apply only to order types that have them; e.g. a new price on a
			// stop-market order is ignored.
			bool priced = order.OrderType == OrderType.Limit || order.OrderType == OrderType.StopLimit || order.OrderType == OrderType.MIT;
			bool stopped = order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit;
			if (!double.IsNaN(limit) && priced && limit != order.LimitPrice) { order.LimitPriceChanged = limit; changed = true; }
			if (!double.IsNaN(stop) && stopped && stop != order.StopPrice) { order.StopPriceChanged = stop; changed = true; }
			// One Change call covers every modified field, and none is made when nothing differs.
			if (changed) acc.Change(new[] { order });
			return OrderJson(acc, order);
		}

		private static string Cancel(Account acc, string id)
		{
			Bracket pending = FindBracket(acc, id);
			if (pending != null)
			{
				// The JSON is built before the level is cleared, because VirtualChildren yields
				// nothing for a NaN level.
				string json = VirtualChildren(pending.Entry, pending).FirstOrDefault(j => j.Contains("\"id\":\"" + id + "\""));
				lock (gate)
				{
					if (id.EndsWith("-sl")) pending.StopLoss = double.NaN;
					if (id.EndsWith("-tp")) pending.TakeProfit = double.NaN;
					// The bracket is dropped once neither leg has a level left.
					if (double.IsNaN(pending.StopLoss) && double.IsNaN(pending.TakeProfit)) brackets.Remove(pending.EntryId);
				}
				// Answered as cancelled.
				return json == null ? null : json.Replace("\"status\":\"inactive\"", "\"status\":\"cancelled\"");
			}

			Order order = FindOrder(acc, id);
			if (order == null) throw new TradingError("order " + id + " does not exist");
			// Final orders are not cancelled again but are still answered with their current
			// state.
			if (!IsFinal(order.OrderState)) acc.Cancel(new[] { order });
			// Cancelling an entry also drops its bracket under the id the client sent.
			lock (gate) brackets.Remove(id);
			return OrderJson(acc, order);
		}

		// The pending SL/TP leg ("<entry id>-sl" / "-tp") of a bracket not sent yet.
		private static Bracket FindBracket(Account acc, string id)
		{
			if (string.IsNullOrEmpty(id) || (!id.EndsWith("-sl") && !id.EndsWith("-tp"))) return null;
			// Strips the three-character suffix, e.g. nt123-sl becomes nt123.
			string entryId = id.Substring(0, id.Length - 3);
			lock (gate)
			{
				Bracket b;
				// A bracket of another account, or one already sent, counts as not found.
				return brackets.TryGetValue(entryId, out b) && b.Account == acc && !b.Sent ? b : null;
			}
		}

		// ------------------------------------------------------------------ flatten

		// Cancels what is working and closes every open position at market, in one request and
		// one log line. When the copy trading plugin is loaded and copying, the flatten is
		// delegated to it (all connected accounts); otherwise only this account.
		// Returns how many orders were asked to be cancelled and how many positions closed.
		private static string Flatten(Account acc)
		{
			Func<bool> flatten = null;
			// The copy trading plugin's delegate is read from the AppDomain data slot by name; any
			// failure reading it leaves flatten null.
			try { flatten = AppDomain.CurrentDomain.GetData("CopyTradingNT.FlattenAllIfActive") as Func<bool>; }
			catch { }
			if (flatten != null)
			{
				try
				{
					// true means the plugin flattened every account; false or an exception falls
					// back to this account only.
					if (flatten())
					{
						MT5TVLog.Write("trading: FLATTEN delegated to the copy trading plugin (copying is on: all connected accounts)");
						return "{\"s\":\"ok\",\"scope\":\"all\"}";
					}
					MT5TVLog.Write("trading: FLATTEN " + acc.Name + ": copy trading is loaded but not running, closing only this account");
				}
				catch (Exception ex) { MT5TVLog.Write("trading: flatten through copy trading failed, closing only this account: " + ex.Message); }
			}
			int cancelled = 0;
			int closed = 0;
			try
			{
				// Every non-final order of the account is cancelled, not only those placed through
				// the bridge.
				Order[] working = OrdersOf(acc).Where(o => !IsFinal(o.OrderState)).ToArray();
				if (working.Length > 0) { acc.Cancel(working); cancelled = working.Length; }
			}
			catch (Exception ex) { MT5TVLog.Write("trading: flatten order cancellation: " + ex.Message); }
			// Positions in parallel, one market order each; a close that fails is not counted.
			Position[] open = PositionsOf(acc).Where(p => p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat).ToArray();
			// Each close runs on its own parallel task, and Interlocked keeps the count right
			// across them.
			Parallel.ForEach(open, p => {
				try
				{
					OrderAction action = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
					// Market order for the full quantity on the opposite side, DAY, with no OCO.
					var close = acc.CreateOrder(p.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", "TV close", Globals.MaxDate, null);
					acc.Submit(new[] { close });
					Interlocked.Increment(ref closed);
				}
				catch (Exception ex) { MT5TVLog.Write("trading: flatten " + p.Instrument.FullName + ": " + ex.Message); }
			});
			MT5TVLog.Write("trading: FLATTEN " + acc.Name + ": " + cancelled + " orders cancelled, " + closed + " positions closed");
			return "{\"s\":\"ok\",\"scope\":\"account\",\"cancelled\":" + cancelled + ",\"closed\":" + closed + "}";
		}

		// Closes the position at market; reverse sends twice the quantity.
		private static string ClosePosition(Account acc, string id, bool reverse)
		{
			if (string.IsNullOrEmpty(id)) throw new TradingError("missing position");
			// Matched by full instrument name or root name, ignoring case; with several contracts
			// of one root open, the first match is taken.
			Position target = PositionsOf(acc)
				.FirstOrDefault(x => x.Quantity != 0 && x.MarketPosition != MarketPosition.Flat &&
					(string.Equals(x.Instrument.FullName, id, StringComparison.OrdinalIgnoreCase) ||
					 string.Equals(x.Instrument.MasterInstrument.Name, id, StringComparison.OrdinalIgnoreCase)));
			if (target == null) throw new TradingError("no position on " + id);

			// Only exits tagged for this position are cancelled before the closing order goes out.
			Order[] open = OrdersOf(acc)
				.Where(o => !IsFinal(o.OrderState) && TagOf(o).PositionId == target.Instrument.FullName).ToArray();
			if (open.Length > 0) acc.Cancel(open);

			OrderAction action = target.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
			// Example: long 2 with reverse sends a sell of 4, leaving short 2.
			int qty = reverse ? target.Quantity * 2 : target.Quantity;
			Order order = acc.CreateOrder(target.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, qty, 0, 0, "", reverse ? "TV reverse" : "TV close", Globals.MaxDate, null);
			acc.Submit(new[] { order });
			MT5TVLog.Write("trading: " + acc.Name + (reverse ? " reverse " : " close ") + target.Instrument.FullName + " -> " + TagOf(order).Id);
			return OrderJson(acc, order);
		}

		// ------------------------------------------------------------------ position SL/TP

		private static Position PositionFor(Account acc, Instrument instrument)
		{
			// Matched by object or by FullName, so another Instrument instance of the same
			// contract is found; a flat position may be returned, and callers check its quantity.
			return PositionsOf(acc).FirstOrDefault(x => x.Instrument == instrument || x.Instrument.FullName == instrument.FullName);
		}

		// The exit order of one position, found by its position id and kind tags.
		private static Order ExitOf(Account acc, Instrument instrument, string kind)
		{
			// The first non-final order whose tag names this instrument and kind; exits not tagged
			// by MarkExit or MarkOco are not found.
			return OrdersOf(acc).FirstOrDefault(o => !IsFinal(o.OrderState)
				&& TagOf(o).PositionId == instrument.FullName && TagOf(o).Kind == kind);
		}

		// Position SL/TP: empty values remove the exit; a pair becomes one OCO, a single
		// level a single order.
		private static string SetPositionBrackets(Account acc, string id, double stopLoss, double takeProfit)
		{
			if (string.IsNullOrEmpty(id)) throw new TradingError("missing position");
			Position p = PositionsOf(acc).FirstOrDefault(x =>
				x.Quantity != 0 && x.MarketPosition != MarketPosition.Flat &&
				(string.Equals(x.Instrument.FullName, id, StringComparison.OrdinalIgnoreCase) ||
				 string.Equals(x.Instrument.MasterInstrument.Name, id, StringComparison.OrdinalIgnoreCase)));
			if (p == null) throw new TradingError("no position on " + id);
			// removeIfNaN is true here: a missing or non-positive level cancels that exit.
			ApplyBrackets(acc, p, stopLoss, takeProfit, true);
			MT5TVLog.Write("trading: " + acc.Name + " SL/TP " + p.Instrument.FullName + " sl=" + Num(stopLoss) + " tp=" + Num(takeProfit));
			// Returns null, so the route answers order:null.
			return null;
		}

		private static string NextOco(Position p)
		{
			// A fresh GUID-based group name for each new pair: TVOCO- followed by 32 hex digits.
			return "TVOCO-" + Guid.NewGuid().ToString("N");
		}

		// A linked SL/TP pair on the position's side is changed in place; otherwise the old
		// exits are cancelled and the pair goes out as one new OCO. Single levels are changed
		// or replaced on their own. With `removeIfNaN` an exit whose level is missing is cancelled.
		private static void ApplyBrackets(Account acc, Position p, double slPrice, double tpPrice, bool removeIfNaN)
		{
			// Levels that are NaN, zero or negative count as absent.
			bool hasSL = !double.IsNaN(slPrice) && slPrice > 0;
			bool hasTP = !double.IsNaN(tpPrice) && tpPrice > 0;
			// Exits take the side that closes the position: sell for long, buy for short.
			OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
			Order sl = ExitOf(acc, p.Instrument, "sl");
			Order tp = ExitOf(acc, p.Instrument, "tp");

			// Only one level left for a linked pair: the pair is cancelled and that level goes out alone.
			if (removeIfNaN && hasSL != hasTP && sl != null && tp != null
				&& !string.IsNullOrEmpty(TagOf(sl).Oco) && TagOf(sl).Oco == TagOf(tp).Oco)
			{
				// Both members of the pair are cancelled, and the remaining level goes out on its
				// own without an OCO.
				acc.Cancel(new[] { sl, tp });
				if (hasSL) SubmitSingle(acc, p, exit, "sl", slPrice);
				else SubmitSingle(acc, p, exit, "tp", tpPrice);
				return;
			}

			// Removal only happens with removeIfNaN; break-even and fill paths pass false and keep
			// exits they do not mention.
			if (!hasSL && sl != null && removeIfNaN)
			{
				acc.Cancel(new[] { sl });
				sl = null;
			}
			if (!hasTP && tp != null && removeIfNaN)
			{
				acc.Cancel(new[] { tp });
				tp = null;
			}
			// Without removeIfNaN a missing level is taken from the exit already working,
			// so both stay one OCO.
			if (!removeIfNaN)
			{
				// Example with removeIfNaN false: a new SL of 99.00 with a working TP at 104.00
				// becomes the pair 99.00 and 104.00.
				if (hasSL && !hasTP && tp != null && tp.OrderAction == exit && !IsFinal(tp.OrderState))
				{ tpPrice = tp.LimitPrice; hasTP = true; }
				if (hasTP && !hasSL && sl != null && sl.OrderAction == exit && !IsFinal(sl.OrderState))
				{ slPrice = sl.StopPrice; hasSL = true; }
			}

			if (hasSL && hasTP)
			{
				// Changed in place only when both exits are on the exit side and share a non-empty
				// OCO; quantities follow the position as well.
				if (sl != null && tp != null && sl.OrderAction == exit && tp.OrderAction == exit && !string.IsNullOrEmpty(TagOf(sl).Oco) && TagOf(sl).Oco == TagOf(tp).Oco)
				{
					ChangeExit(acc, sl, "sl", slPrice, p.Quantity);
					ChangeExit(acc, tp, "tp", tpPrice, p.Quantity);
					return;
				}
				var old = new List<Order>();
				if (sl != null) old.Add(sl);
				if (tp != null) old.Add(tp);
				// Old exits are cancelled before the new pair is submitted, so the two pairs do
				// not overlap on purpose.
				if (old.Count > 0) acc.Cancel(old.ToArray());
				string oco = NextOco(p);
				Order newSl = acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, 0, slPrice, oco, "TV SL", Globals.MaxDate, null);
				Order newTp = acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, tpPrice, 0, oco, "TV TP", Globals.MaxDate, null);
				// Tagged before submission so events during submission already see the tags, and
				// again after, because the order's id can change with submission.
				MarkOco(newSl, p.Instrument.FullName, "sl", oco);
				MarkOco(newTp, p.Instrument.FullName, "tp", oco);
				acc.Submit(new[] { newSl, newTp });
				MarkOco(newSl, p.Instrument.FullName, "sl", oco);
				MarkOco(newTp, p.Instrument.FullName, "tp", oco);
				return;
			}

			// Single exits: edit ours in place, else replace (other side) or submit.
			if (hasSL) UpsertSingle(acc, p, exit, "sl", slPrice);
			if (hasTP) UpsertSingle(acc, p, exit, "tp", tpPrice);
		}

		private static void UpsertSingle(Account acc, Position p, OrderAction exit, string kind, double price)
		{
			Order mine = ExitOf(acc, p.Instrument, kind);
			// An exit on the closing side is edited in place; one on the other side is cancelled
			// and a new one submitted.
			if (mine != null && mine.OrderAction == exit) { ChangeExit(acc, mine, kind, price, p.Quantity); return; }
			if (mine != null) acc.Cancel(new[] { mine });
			SubmitSingle(acc, p, exit, kind, price);
		}

		// One exit order, tagged before and after the submission so the tags hold whatever
		// id it ends up with.
		private static void SubmitSingle(Account acc, Position p, OrderAction exit, string kind, double price)
		{
			// Stop-market for sl and limit for tp, GTC, for the full position quantity and without
			// an OCO.
			Order o = kind == "sl"
				? acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, 0, price, "", "TV SL", Globals.MaxDate, null)
				: acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, price, 0, "", "TV TP", Globals.MaxDate, null);
			MarkExit(o, p.Instrument.FullName, kind);
			acc.Submit(new[] { o });
			MarkExit(o, p.Instrument.FullName, kind);
		}

		// Changes only what differs from the working order.
		private static void ChangeExit(Account acc, Order o, string kind, double price, int qty)
		{
			bool any = false;
			// The stop price only matters for an sl and the limit price only for a tp.
			if (kind == "sl" && o.StopPrice != price) { o.StopPriceChanged = price; any = true; }
			if (kind == "tp" && o.LimitPrice != price) { o.LimitPriceChanged = price; any = true; }
			// An exit that already started filling stays at its quantity.
			if (o.Quantity != qty && o.Filled == 0) { o.QuantityChanged = qty; any = true; }
			if (any) acc.Change(new[] { o });
		}

		private static void MarkExit(Order o, string positionId, string kind)
		{
			OrderTag t = TagOf(o);
			// ParentId and PositionId both get the instrument FullName.
			t.ParentId = positionId;
			t.PositionId = positionId;
			t.Kind = kind;
		}

		private static void MarkOco(Order o, string positionId, string kind, string oco)
		{
			OrderTag t = TagOf(o);
			t.ParentId = positionId;
			t.PositionId = positionId;
			t.Kind = kind;
			t.Oco = oco;
		}

		// After any fill: when the position left the instrument its exits are
		// cancelled; when the quantity changed the exit quantities follow.
		private static void SyncExits(Account acc, Instrument instrument)
		{
			try
			{
				// Only exits tagged for this instrument are handled; other working orders are
				// never touched here.
				Order[] exits = OrdersOf(acc).Where(o => !IsFinal(o.OrderState) && TagOf(o).PositionId == instrument.FullName).ToArray();
				if (exits.Length == 0) return;
				Position p = PositionFor(acc, instrument);
				// A missing or flat position cancels every tagged exit it had.
				if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat)
				{
					acc.Cancel(exits);
					MT5TVLog.Write("trading: position closed on " + instrument.FullName + ", cancelling " + exits.Length + " protective orders");
					return;
				}
				OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
				// Wrong side after a reversal: cancelled.
				Order[] wrongSide = exits.Where(o => o.OrderAction != exit && !(exit == OrderAction.Sell && o.OrderAction == OrderAction.SellShort) && !(exit == OrderAction.Buy && o.OrderAction == OrderAction.BuyToCover)).ToArray();
				// Exits on the side that would add to the position are cancelled; SellShort counts
				// as a sell exit and BuyToCover as a buy exit.
				if (wrongSide.Length > 0) acc.Cancel(wrongSide);
				// Example: long 3 drops to 2 after a partial exit, and unfilled SL and TP go from
				// 3 to 2; exits that already filled partly keep their quantity.
				Order[] fit = exits.Except(wrongSide).Where(o => o.Quantity != p.Quantity && o.Filled == 0).ToArray();
				foreach (Order o in fit) o.QuantityChanged = p.Quantity;
				if (fit.Length > 0) acc.Change(fit);
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading SyncExits: " + ex.Message);
			}
		}

		// Every position event nudges the bridge; a flat position disarms its break-even watch.
		private static void OnPositionUpdate(object sender, PositionEventArgs e)
		{
			// A failing nudge is ignored, so the flat check below still runs.
			try { MT5TVBridgeServer.NudgeTrading(); } catch { }
			try
			{
				Position p = e.Position;
				// Either a flat market position or a zero quantity in the event disarms the watch.
				if (p != null && (e.MarketPosition == MarketPosition.Flat || e.Quantity == 0))
					DisarmBreakEven(p.Account, p.Instrument, "the position was closed");
			}
			catch (Exception ex) { MT5TVLog.Write("trading OnPositionUpdate: " + ex.Message); }
		}

		// ------------------------------------------------------------------ execution handling

		private static void OnOrderUpdate(object sender, OrderEventArgs e)
		{
			// The nudge is sent for every order event, before anything else.
			try { MT5TVBridgeServer.NudgeTrading(); } catch { }
			try
			{
				Order o = e.Order;
				if (o == null) return;
				OrderTag tag = TagOf(o);
				// Local time, matching how Ms treats order times whose kind is not UTC.
				tag.Updated = DateTime.Now;
				// The comment is kept only for rejections and errors, so ordinary event comments
				// do not appear as text.
				if (!string.IsNullOrEmpty(e.Comment) && (e.OrderState == OrderState.Rejected || e.Error != ErrorCode.NoError)) tag.Text = e.Comment;

				// The order's own account is preferred; the sender covers an order without one.
				Account acc = o.Account ?? sender as Account;
				// Partial fills count too, so exit quantities follow the position while it
				// changes.
				if (acc != null && (e.OrderState == OrderState.Filled || e.OrderState == OrderState.PartFilled))
				{
					// The delayed resync runs on a pool thread, off NinjaTrader's event thread.
					Instrument ins = o.Instrument;
					// NinjaTrader writes the resulting Position a few ms after the fill notice.
					ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(250); SyncExits(acc, ins); });
				}

				Bracket bracket;
				lock (gate)
				{
					// A bracket filed under an earlier id of the same order moves to its current id.
					if (!brackets.TryGetValue(tag.Id, out bracket))
					{
						// Searched by object when the order's id changed after Place filed the
						// bracket.
						bracket = brackets.Values.FirstOrDefault(x => x.Entry == o && !x.Sent);
						// Orders with no pending bracket stop here.
						if (bracket == null) return;
						brackets.Remove(bracket.EntryId);
						bracket.EntryId = tag.Id;
						brackets[tag.Id] = bracket;
					}
					// The latest Order object replaces the stored one, so later lookups by
					// reference match.
					bracket.Entry = o;
					// A rejection, or a cancel with nothing filled, discards the bracket without
					// placing exits.
					if (e.OrderState == OrderState.Rejected || (e.OrderState == OrderState.Cancelled && o.Filled == 0))
					{
						brackets.Remove(tag.Id);
						return;
					}
					// Only a full fill, or a cancel after a partial fill, releases the exits;
					// PartFilled keeps waiting.
					if (e.OrderState != OrderState.Filled && !(e.OrderState == OrderState.Cancelled && o.Filled > 0)) return;
					if (bracket.Sent) return;
					// Sent is set and the bracket removed in the same lock, so duplicate fill
					// events send the exits only once.
					bracket.Sent = true;
					brackets.Remove(tag.Id);
				}
				// Exits are placed on a pool thread, away from the order event.
				ThreadPool.QueueUserWorkItem(_ => SendExits(bracket, o));
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading OnOrderUpdate: " + ex.Message);
			}
		}

		private static void SendExits(Bracket b, Order entry)
		{
			try
			{
				Thread.Sleep(250); // let NinjaTrader write the resulting position
				Account acc = b.Account;
				// The position is looked up after the wait; if the entry was closed already,
				// nothing is placed.
				Position p = PositionFor(acc, entry.Instrument);
				if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat)
				{
					MT5TVLog.Write("trading: bracket " + b.EntryId + " has no open position, not placing SL/TP");
					return;
				}
				double sl = b.StopLoss;
				double tp = b.TakeProfit;
				// Example: long average 100.10, tick 0.25, 8 SL ticks gives RoundToTickSize(98.10)
				// = 98.00, and 16 TP ticks give 104.10, rounded to 104.00.
				if (!double.IsNaN(b.SlTicks) || !double.IsNaN(b.TpTicks))
				{
					// Ticks counted from the position's average price.
					MasterInstrument mi = p.Instrument.MasterInstrument;
					int dir = p.MarketPosition == MarketPosition.Long ? 1 : -1;
					if (!double.IsNaN(b.SlTicks) && double.IsNaN(sl)) sl = mi.RoundToTickSize(p.AveragePrice - dir * b.SlTicks * mi.TickSize);
					if (!double.IsNaN(b.TpTicks) && double.IsNaN(tp)) tp = mi.RoundToTickSize(p.AveragePrice + dir * b.TpTicks * mi.TickSize);
					MT5TVLog.Write("trading: bracket " + b.EntryId + " from template: average " + p.AveragePrice + ", SL " + (double.IsNaN(b.SlTicks) ? "-" : b.SlTicks + " ticks -> " + sl) + ", TP " + (double.IsNaN(b.TpTicks) ? "-" : b.TpTicks + " ticks -> " + tp));
				}
				// removeIfNaN is false, so a missing level keeps an exit already working and pairs
				// with it.
				if (!double.IsNaN(sl) || !double.IsNaN(tp)) ApplyBrackets(acc, p, sl, tp, false);
				MT5TVLog.Write("trading: bracket " + b.EntryId + " placed on the position (" + p.Quantity + " contracts)");
				// Break-even is armed only after the exits are placed, from the same position
				// average.
				if (!double.IsNaN(b.BeTriggerTicks)) ArmBreakEven(acc, p, b.BeTriggerTicks, b.BePlusTicks, b.EntryId);
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading SendExits: " + ex.Message);
			}
		}

		// ------------------------------------------------------------------ break-even

		private static string BeKey(Account acc, Instrument instrument)
		{
			// One watch per account and contract; arming again replaces the previous watch.
			return acc.Name + "|" + instrument.FullName;
		}

		// Arms the stop move for one position: thresholds are computed from the fill
		// average and the instrument tick, a live feed watches the last trade.
		private static void ArmBreakEven(Account acc, Position p, double triggerTicks, double plusTicks, string entryId)
		{
			MasterInstrument mi = p.Instrument.MasterInstrument;
			int dir = p.MarketPosition == MarketPosition.Long ? 1 : -1;
			// Example: short average 100.00, tick 0.25, trigger 20 ticks and plus 2 give a trigger
			// of 95.00 and a new stop of 99.50.
			double trigger = mi.RoundToTickSize(p.AveragePrice + dir * triggerTicks * mi.TickSize);
			double newStop = mi.RoundToTickSize(p.AveragePrice + dir * plusTicks * mi.TickSize);
			string key = BeKey(acc, p.Instrument);
			var watch = new BreakEvenWatch { Account = acc, Instrument = p.Instrument, Dir = dir, Trigger = trigger, NewStop = newStop, EntryId = entryId };
			BreakEvenWatch old = null;
			lock (gate)
			{
				// The older watch is marked done under gate and unsubscribed after the lock is
				// released.
				if (breakEvens.TryGetValue(key, out old)) old.Done = true;
				breakEvens[key] = watch;
			}
			if (old != null) Unsubscribe(old);
			try
			{
				// Each watch has a MarketData instance of its own, whose Update events drive
				// OnBreakEvenTick.
				watch.Feed = new MarketData(p.Instrument);
				// The handler is stored on the watch so Unsubscribe removes exactly this delegate.
				watch.Handler = (s, e) => OnBreakEvenTick(watch, e);
				watch.Feed.Update += watch.Handler;
			}
			catch (Exception ex)
			{
				MT5TVLog.Write("trading: break-even " + key + " has no market data: " + ex.Message);
				// On failure the watch is removed from the table only if it is still the current
				// one.
				lock (gate) { watch.Done = true; if (breakEvens.ContainsKey(key) && breakEvens[key] == watch) breakEvens.Remove(key); }
				Unsubscribe(watch);
			}
			if (watch.Feed != null) MT5TVLog.Write("trading: break-even armed " + key + ": average " + p.AveragePrice + ", trigger at " + trigger + " (" + triggerTicks + " ticks), SL -> " + newStop + " (+" + plusTicks + " ticks)");
		}

		private static void Unsubscribe(BreakEvenWatch w)
		{
			// A failure to detach is ignored; the references are dropped either way.
			try { if (w.Feed != null && w.Handler != null) w.Feed.Update -= w.Handler; }
			catch { }
			w.Handler = null;
			w.Feed = null;
		}

		// Removes a watch (position closed elsewhere).
		private static void DisarmBreakEven(Account acc, Instrument instrument, string reason)
		{
			if (acc == null || instrument == null) return;
			string key = BeKey(acc, instrument);
			BreakEvenWatch w;
			lock (gate)
			{
				// Nothing happens when no watch is armed for this account and contract.
				if (!breakEvens.TryGetValue(key, out w)) return;
				w.Done = true;
				breakEvens.Remove(key);
			}
			// Unsubscribing runs on a pool thread, away from the position event.
			ThreadPool.QueueUserWorkItem(_ => Unsubscribe(w));
			MT5TVLog.Write("trading: break-even disarmed " + key + " (" + reason + ")");
		}

		private static void OnBreakEvenTick(BreakEvenWatch w, MarketDataEventArgs e)
		{
			try
			{
				// Only last-trade updates count; bid and ask updates are ignored.
				if (w.Done || e.MarketDataType != MarketDataType.Last) return;
				double last = e.Price;
				// A long watch fires when the last trade is at or above the trigger, a short one
				// at or below it.
				if (w.Dir > 0 ? last < w.Trigger : last > w.Trigger) return;
				lock (gate)
				{
					// Done is checked again under gate, so two ticks racing past the trigger move
					// the stop only once.
					if (w.Done) return;
					w.Done = true;
					string key = BeKey(w.Account, w.Instrument);
					if (breakEvens.ContainsKey(key) && breakEvens[key] == w) breakEvens.Remove(key);
				}
				// The move goes out on its own thread, like the bracket placement: never
				// on NinjaTrader's market data thread.
				ThreadPool.QueueUserWorkItem(_ => { Unsubscribe(w); MoveStopToBreakEven(w, last); });
			}
			catch (Exception ex) { MT5TVLog.Write("trading break-even tick: " + ex.Message); }
		}

		// Moves the position stop to the break-even price through the same path as the
		// position SL/TP.
		private static void MoveStopToBreakEven(BreakEvenWatch w, double last)
		{
			string key = BeKey(w.Account, w.Instrument);
			try
			{
				Position p = PositionFor(w.Account, w.Instrument);
				// Nothing is moved when the position is gone or has turned to the other direction
				// since arming.
				if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat || (p.MarketPosition == MarketPosition.Long ? 1 : -1) != w.Dir)
				{
					MT5TVLog.Write("trading: break-even " + key + ": the position no longer exists, nothing to move");
					return;
				}
				Order sl = ExitOf(w.Account, w.Instrument, "sl");
				// A stop already at or beyond the new level, higher for long or lower for short,
				// is left as it is.
				if (sl != null && (w.Dir > 0 ? sl.StopPrice >= w.NewStop : sl.StopPrice <= w.NewStop))
				{
					MT5TVLog.Write("trading: break-even " + key + ": SL is already at " + sl.StopPrice + ", leaving it");
					return;
				}
				// removeIfNaN is false, so a working TP pairs with the moved stop at its own
				// price.
				ApplyBrackets(w.Account, p, w.NewStop, double.NaN, false);
				MT5TVLog.Write("trading: break-even " + key + ": price " + last + " reached " + w.Trigger + ", SL moved to " + w.NewStop);
			}
			catch (Exception ex) { MT5TVLog.Write("trading break-even " + key + ": " + ex.Message); }
		}

		// ------------------------------------------------------------------ json helpers

		private static bool HasKey(string json, string key)
		{
			// A plain substring search for the quoted key anywhere in the body, including inside
			// string values.
			return !string.IsNullOrEmpty(json) && json.IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0;
		}

		private static long Ms(DateTime dt)
		{
			// Years before 2000, such as a default DateTime, are sent as 0.
			if (dt.Year < 2000) return 0;
			// Times whose kind is not UTC are taken as local.
			DateTime u = dt.Kind == DateTimeKind.Utc ? dt : DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();
			return (long)(u - Epoch).TotalMilliseconds;
		}

		private static string Num(double d)
		{
			if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
			// Invariant culture with up to nine decimals and no trailing zeros: 1.5 gives 1.5 and
			// 2.0 gives 2; NaN and infinities give 0.
			return d.ToString("0.#########", CultureInfo.InvariantCulture);
		}

		private static string Esc(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			// Backslashes are escaped first so the added quote escapes are not doubled; line
			// breaks become spaces.
			return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
		}

		// Reads a JSON string field, expecting simple keys with scalar values.
		private static string JStr(string json, string key)
		{
			int i = ValueStart(json, key);
			// Null unless the value starts with a quote; the first occurrence of the key in the
			// body is used.
			if (i < 0 || json[i] != '"') return null;
			StringBuilder sb = new StringBuilder();
			for (int k = i + 1; k < json.Length; k++)
			{
				char c = json[k];
				// A backslash copies the following character literally, so an escaped quote does
				// not end the string.
				if (c == '\\' && k + 1 < json.Length) { sb.Append(json[++k]); continue; }
				if (c == '"') return sb.ToString();
				sb.Append(c);
			}
			// A string with no closing quote gives null.
			return null;
		}

		private static double JNum(string json, string key)
		{
			int i = ValueStart(json, key);
			if (i < 0) return double.NaN;
			// Collects number characters: "qty": 2 reads 2, "qty": "2" reads 2 through JStr, and
			// "qty": null reads NaN.
			int end = i;
			while (end < json.Length && "+-0123456789.eE".IndexOf(json[end]) >= 0) end++;
			if (end == i && json[i] == '"')
			{
				string s = JStr(json, key);
				double dq;
				return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dq) ? dq : double.NaN;
			}
			double d;
			// Text that only looks numeric, such as 1-2, fails to parse and gives NaN.
			if (!double.TryParse(json.Substring(i, end - i), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return double.NaN;
			return d;
		}

		private static int ValueStart(string json, string key)
		{
			if (string.IsNullOrEmpty(json)) return -1;
			int p = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
			if (p < 0) return -1;
			// Finds the first colon after the quoted key and skips whitespace; -1 when the body
			// ends there.
			int c = json.IndexOf(':', p + key.Length + 2);
			if (c < 0) return -1;
			int i = c + 1;
			while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
			return i < json.Length ? i : -1;
		}
	}
}
