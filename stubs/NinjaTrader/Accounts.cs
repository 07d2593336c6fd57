// Stand-in for NinjaTrader: a plain simulated account. Orders are submitted, changed, cancelled
// and filled (market at once at the last price, the others when a live trade reaches them),
// each step raising OrderUpdate; fills make executions and positions, cancel the rest of an OCO
// group and raise PositionUpdate. Events are raised after the stand-in's lock is released.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum ErrorCode { NoError, OrderRejected }
    public enum Currency { UsDollar }
    public enum PerformanceUnit { Currency }
    public enum MarketPosition { Flat, Long, Short }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Market, Limit, StopMarket, StopLimit, MIT }
    public enum OrderState { Initialized, Submitted, Accepted, Working, ChangeSubmitted, CancelSubmitted, PartFilled, Filled, Cancelled, Rejected, Unknown }
    public enum OrderEntry { Manual, Automated }
    public enum TimeInForce { Day, Gtc }
    public enum AccountItem { CashValue, ExcessIntradayMargin, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss, TrailingMaxDrawdown, DailyLossLimit, WeeklyLossLimit, WeeklyProfitLoss }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public ErrorCode Error { get; internal set; }
        public string Comment { get; internal set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
    }

    /// A commission template: a fixed amount a contract.
    public class Commission
    {
        private readonly double perContract;
        public Commission(double perContract) { this.perContract = perContract; }
        /// <summary>
        /// The charge is perContract times quantity: the instrument argument is ignored and no
        /// minimum applies, though a NinjaTrader commission template can set its own rates and a
        /// minimum.
        /// </summary>
        public double GetWithMinimum(Instrument instrument, int quantity) { return perContract * quantity; }
    }

    public class Order
    {
        public long Id { get; internal set; }
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public TimeInForce TimeInForce { get; internal set; }
        public int Quantity { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPrice { get; internal set; }
        public string Oco { get; internal set; }
        public DateTime Time { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public int Filled { get; internal set; }
        public double AverageFillPrice { get; internal set; }
        public int QuantityChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }
        internal bool Triggered;   // a stop-limit whose stop was reached
        internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
    }

    public class Position
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }

        /// Open P&L in currency at `price`, or at the last price when `price` is double.MinValue.
        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            if (price == double.MinValue) price = Instrument.MarketData.Last?.Price ?? AveragePrice;
            int dir = MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0;
            return (price - AveragePrice) * Quantity * dir * Instrument.MasterInstrument.PointValue;
        }
    }

    public class Execution
    {
        private static readonly List<Execution> database = new List<Execution>();

        public string ExecutionId { get; set; }
        public long Id { get; set; }
        public Order Order { get; set; }
        public string OrderId { get; set; }
        public Instrument Instrument { get; set; }
        public Account Account { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public double Commission { get; set; }
        public double Fee { get; set; }

        /// NinjaTrader's database: the account's executions in [from, to].
        public static List<Execution> DbGet(Account account, DateTime from, DateTime to)
        {
            lock (database) return database.Where(e => e.Account == account && e.Time >= from && e.Time <= to).ToList();
        }

        internal static void Store(Execution e) { lock (database) database.Add(e); }
    }

    public class Account
    {
        public static readonly List<Account> All = new List<Account>();
        private static readonly object engine = new object();
        private static long lastOrderId, lastExecutionId;

        private readonly double cash;
        private readonly Dictionary<AccountItem, double> configured = new Dictionary<AccountItem, double>();
        private double realized, charged;

        public string Name { get; }
        public Connection Connection { get; }
        public Provider Provider { get { return Connection != null ? Connection.Options.Provider : Provider.Simulator; } }
        public Commission Commission { get; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Position> Positions { get; } = new List<Position>();
        public List<Execution> Executions { get; } = new List<Execution>();
        /// The highest net liquidation reached, as the broker keeps it.
        public double MaxNetLiquidation { get; private set; }
        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        public Account(string name, Connection connection, double cash, Commission commission = null)
        {
            Name = name; Connection = connection; this.cash = cash; Commission = commission;
            MaxNetLiquidation = cash;
            lock (All) All.Add(this);
            (connection?.Adapter as TradovateAdapter)?.Register(this);
        }

        /// Sets an item that Get reports as is (the risk limits, or any item the account reports
        /// in its own way).
        public void Configure(AccountItem item, double value) { lock (engine) configured[item] = value; }

        public double Get(AccountItem item, Currency currency)
        {
            lock (engine)
            {
                if (configured.TryGetValue(item, out double value)) return value;
                double unrealized;
                lock (Positions) unrealized = Positions.Sum(p => p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue));
                switch (item)
                {
                    case AccountItem.CashValue: return cash + realized - charged;
                    case AccountItem.RealizedProfitLoss:
                    // The weekly figure is all realized profit since the account was made, with no
                    // weekly reset.
                    case AccountItem.WeeklyProfitLoss: return realized;
                    case AccountItem.UnrealizedProfitLoss: return unrealized;
                    case AccountItem.NetLiquidation:
                    // Excess intraday margin equals net liquidation here, with nothing held back
                    // as margin for open positions, unlike NinjaTrader.
                    case AccountItem.ExcessIntradayMargin: return cash + realized - charged + unrealized;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// The entry kind, name, good-till date and custom order arguments are ignored, so the
        /// order carries no name, while NinjaTrader keeps it as the order's Name.
        /// </summary>
        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry, TimeInForce timeInForce, int quantity,
            double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order
            {
                Account = this, Instrument = instrument, OrderAction = action, OrderType = type, TimeInForce = timeInForce, Quantity = quantity,
                LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? "", Time = DateTime.Now, OrderState = OrderState.Initialized
            };
        }

        /// Gives each order its id and takes it to Working; a market order fills at the last price,
        /// or is rejected when there is none.
        public void Submit(IEnumerable<Order> orders)
        {
            var events = new List<Action>();
            lock (engine)
                foreach (Order o in orders)
                {
                    o.Id = ++lastOrderId;
                    lock (Orders) Orders.Add(o);
                    foreach (OrderState s in new[] { OrderState.Submitted, OrderState.Accepted, OrderState.Working }) Post(events, o, s);
                    if (o.OrderType != OrderType.Market) continue;
                    double last = o.Instrument.MarketData.Last?.Price ?? 0;
                    if (last > 0) Fill(events, o, last);
                    else Post(events, o, OrderState.Rejected, ErrorCode.OrderRejected, "no last price for " + o.Instrument.FullName);
                }
            Raise(events);
        }

        public void Change(IEnumerable<Order> orders)
        {
            var events = new List<Action>();
            lock (engine)
                foreach (Order o in orders.Where(x => x.OrderState == OrderState.Working))
                {
                    Post(events, o, OrderState.ChangeSubmitted);
                    if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
                    if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
                    if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
                    o.QuantityChanged = 0; o.LimitPriceChanged = 0; o.StopPriceChanged = 0;
                    Post(events, o, OrderState.Working);
                }
            Raise(events);
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            var events = new List<Action>();
            lock (engine)
                foreach (Order o in orders) CancelOne(events, o);
            Raise(events);
        }

        private void CancelOne(List<Action> events, Order o)
        {
            if (o.OrderState == OrderState.Filled || o.OrderState == OrderState.Cancelled || o.OrderState == OrderState.Rejected) return;
            Post(events, o, OrderState.CancelSubmitted);
            Post(events, o, OrderState.Cancelled);
        }

        /// A past execution of this account: in NinjaTrader's database, at the broker, or both.
        public Execution AddHistory(Instrument instrument, bool buy, int quantity, double price, DateTime time, bool database, bool broker)
        {
            lock (engine)
            {
                long id = ++lastExecutionId;
                var e = new Execution
                {
                    ExecutionId = id + "_1", Id = id, OrderId = "", Instrument = instrument, Account = this, Quantity = quantity, Price = price,
                    Time = time, MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short
                };
                if (database) Execution.Store(e);
                if (broker) (Connection?.Adapter as TradovateAdapter)?.Record(e);
                return e;
            }
        }

        private void Post(List<Action> events, Order o, OrderState state, ErrorCode error = ErrorCode.NoError, string comment = "")
        {
            o.OrderState = state;
            var args = new OrderEventArgs { Order = o, OrderState = state, Error = error, Comment = comment };
            events.Add(() => OrderUpdate?.Invoke(this, args));
        }

        private static void Raise(List<Action> events)
        {
            foreach (Action a in events) a();
        }

        /// Fills the whole order at `price`: an execution, the position, the OCO group.
        private void Fill(List<Action> events, Order o, double price)
        {
            o.Filled = o.Quantity;
            o.AverageFillPrice = price;
            Post(events, o, OrderState.Filled);
            long id = ++lastExecutionId;
            var e = new Execution
            {
                ExecutionId = id + "_1", Id = id, Order = o, OrderId = o.Id.ToString(CultureInfo.InvariantCulture), Instrument = o.Instrument, Account = this,
                Quantity = o.Quantity, Price = price, Time = DateTime.Now, MarketPosition = o.IsBuy ? MarketPosition.Long : MarketPosition.Short,
                Commission = Commission?.GetWithMinimum(o.Instrument, o.Quantity) ?? 0
            };
            charged += e.Commission;
            lock (Executions) Executions.Add(e);
            Execution.Store(e);
            (Connection?.Adapter as TradovateAdapter)?.Record(e);

            Position p;
            lock (Positions) p = Positions.FirstOrDefault(x => x.Instrument == o.Instrument);
            int held = p == null ? 0 : p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity;
            int delta = o.IsBuy ? o.Quantity : -o.Quantity;
            int next = held + delta;
            double avg = p?.AveragePrice ?? 0;
            if (held != 0 && Math.Sign(delta) != Math.Sign(held))
                realized += (price - avg) * Math.Min(Math.Abs(delta), Math.Abs(held)) * Math.Sign(held) * o.Instrument.MasterInstrument.PointValue;
            if (held == 0 || Math.Sign(next) != Math.Sign(held)) avg = price;
            else if (Math.Sign(delta) == Math.Sign(held)) avg = (avg * Math.Abs(held) + price * o.Quantity) / Math.Abs(next);
            if (p == null) lock (Positions) Positions.Add(p = new Position { Account = this, Instrument = o.Instrument });
            p.Quantity = Math.Abs(next);
            p.MarketPosition = next > 0 ? MarketPosition.Long : next < 0 ? MarketPosition.Short : MarketPosition.Flat;
            p.AveragePrice = next == 0 ? 0 : avg;
            if (next == 0) lock (Positions) Positions.Remove(p);
            var args = new PositionEventArgs { Position = p, MarketPosition = p.MarketPosition, Quantity = p.Quantity };
            events.Add(() => PositionUpdate?.Invoke(this, args));

            Order[] group;
            lock (Orders) group = Orders.Where(x => x != o && !string.IsNullOrEmpty(o.Oco) && x.Oco == o.Oco).ToArray();
            foreach (Order other in group) CancelOne(events, other);
            TrackPeak();
        }

        private void TrackPeak()
        {
            MaxNetLiquidation = Math.Max(MaxNetLiquidation, Get(AccountItem.NetLiquidation, Currency.UsDollar));
        }

        /// A live trade: working orders of every account on the instrument that it reaches fill.
        internal static void OnTrade(Instrument instrument, double price)
        {
            var events = new List<Action>();
            Account[] accounts;
            lock (All) accounts = All.ToArray();
            lock (engine)
                foreach (Account a in accounts)
                {
                    Order[] working;
                    lock (a.Orders) working = a.Orders.Where(o => o.Instrument == instrument).ToArray();
                    foreach (Order o in working)
                    {
                        if (o.OrderState != OrderState.Working) continue;   // an OCO partner may have just been cancelled
                        bool limitReached = o.IsBuy ? price <= o.LimitPrice : price >= o.LimitPrice;
                        bool stopReached = o.IsBuy ? price >= o.StopPrice : price <= o.StopPrice;
                        // Only Limit, StopMarket and StopLimit orders are checked, so an MIT order
                        // never fills in this stub, while NinjaTrader fills an MIT order once a
                        // trade touches its price.
                        if (o.OrderType == OrderType.Limit && limitReached) a.Fill(events, o, o.LimitPrice);
                        else if (o.OrderType == OrderType.StopMarket && stopReached) a.Fill(events, o, price);
                        else if (o.OrderType == OrderType.StopLimit && (o.Triggered |= stopReached) && limitReached) a.Fill(events, o, o.LimitPrice);
                    }
                    a.TrackPeak();
                }
            Raise(events);
        }
    }

    public class Trade
    {
        public Execution Entry { get; internal set; }
        public Execution Exit { get; internal set; }
        public int Quantity { get; internal set; }
        public double Commission { get; internal set; }
        public double Fee { get; internal set; }
    }

    public class SystemPerformance
    {
        public List<Trade> AllTrades { get; } = new List<Trade>();

        /// Pairs entries and exits first-in-first-out per account and contract. A side's cost is
        /// its execution's own share, or the account's commission template when it has none.
        public static SystemPerformance Calculate(IEnumerable<Execution> executions)
        {
            var perf = new SystemPerformance();
            var open = new Dictionary<string, List<KeyValuePair<Execution, int>>>();
            foreach (Execution e in executions.OrderBy(x => x.Time))
            {
                string key = e.Account?.Name + "|" + e.Instrument.FullName;
                if (!open.TryGetValue(key, out var queue)) open[key] = queue = new List<KeyValuePair<Execution, int>>();
                int left = e.Quantity;
                while (left > 0 && queue.Count > 0 && queue[0].Key.MarketPosition != e.MarketPosition)
                {
                    Execution entry = queue[0].Key;
                    int take = Math.Min(left, queue[0].Value);
                    perf.AllTrades.Add(new Trade
                    {
                        Entry = entry, Exit = e, Quantity = take,
                        Commission = SideCost(entry, take) + SideCost(e, take),
                        Fee = (entry.Fee * take / entry.Quantity) + (e.Fee * take / e.Quantity)
                    });
                    left -= take;
                    if (take == queue[0].Value) queue.RemoveAt(0);
                    else queue[0] = new KeyValuePair<Execution, int>(entry, queue[0].Value - take);
                }
                if (left > 0) queue.Add(new KeyValuePair<Execution, int>(e, left));
            }
            return perf;
        }

        private static double SideCost(Execution e, int quantity)
        {
            if (e.Commission != 0) return e.Commission * quantity / e.Quantity;
            return e.Account?.Commission?.GetWithMinimum(e.Instrument, quantity) ?? 0;
        }
    }
}
