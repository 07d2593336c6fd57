// Stand-in for NinjaTrader: master instruments, their quarterly rollovers and the instruments
// (undated "ROOT" and dated "ROOT MM-yy") made from them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum InstrumentType { Future, Stock, Forex, Index }

    public enum Exchange { Default, Cbot, Cme, Comex, Nymex, Nasdaq }

    public class Rollover
    {
        public DateTime ContractMonth { get; set; }
        public DateTime Date { get; set; }
    }

    public class RolloverCollection : IEnumerable<Rollover>
    {
        private readonly List<Rollover> items = new List<Rollover>();
        public void Add(Rollover r) { items.Add(r); }
        public IEnumerator<Rollover> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class MasterInstrument
    {
        public static readonly List<MasterInstrument> All = new List<MasterInstrument>();

        public string Name { get; }
        public string Description { get; }
        public InstrumentType InstrumentType { get; }
        public double TickSize { get; }
        public double PointValue { get; }
        public List<Exchange> Exchanges { get; } = new List<Exchange>();
        public RolloverCollection RolloverCollection { get; } = new RolloverCollection();

        /// Adds the master to All; a future gets quarterly contracts (Mar, Jun, Sep, Dec) from a year
        /// back to two years ahead of today, each rolled to eight days before the previous one expires.
        public MasterInstrument(string name, string description, InstrumentType type, double tickSize, double pointValue, Exchange exchange)
        {
            Name = name; Description = description; InstrumentType = type; TickSize = tickSize; PointValue = pointValue;
            Exchanges.Add(exchange);
            if (type == InstrumentType.Future)
                for (DateTime m = new DateTime(DateTime.Today.Year - 1, 3, 1); m.Year <= DateTime.Today.Year + 2; m = m.AddMonths(3))
                    RolloverCollection.Add(new Rollover { ContractMonth = m, Date = Expiry(m.AddMonths(-3)).AddDays(-8) });
            lock (All) All.Add(this);
        }

        /// Expiry of the contract month: its third Friday.
        internal static DateTime Expiry(DateTime month)
        {
            DateTime first = new DateTime(month.Year, month.Month, 1);
            return first.AddDays((12 - (int)first.DayOfWeek) % 7 + 14);
        }

        public DateTime GetNextExpiry(DateTime date)
        {
            foreach (Rollover r in RolloverCollection)
                if (Expiry(r.ContractMonth) >= date.Date) return Expiry(r.ContractMonth);
            return DateTime.MinValue;
        }

        public double RoundToTickSize(double price)
        {
            return Math.Round(Math.Round(price / TickSize) * TickSize, 10);
        }
    }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> made = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);
        private MarketData marketData;

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public DateTime Expiry { get; private set; }
        public MarketData MarketData { get { lock (this) return marketData ?? (marketData = new MarketData(this)); } }

        /// The tick store of this contract, oldest first.
        internal readonly List<Tick> Ticks = new List<Tick>();
        /// Live 1-tick requests fed by each trade until they are disposed.
        internal readonly List<BarsRequest> LiveRequests = new List<BarsRequest>();
        /// Every MarketData made for this instrument; each raises Update on a trade.
        internal readonly List<MarketData> Feeds = new List<MarketData>();

        /// "ROOT" gives the master's undated instrument, "ROOT MM-yy" a dated future; null for an
        /// unknown root or month. Without create only instruments already made are found.
        public static Instrument GetInstrument(string name, bool create)
        {
            name = (name ?? "").Trim();
            lock (made)
            {
                if (made.TryGetValue(name, out Instrument found) || !create) return found;
                string[] parts = name.Split(' ');
                MasterInstrument master;
                lock (MasterInstrument.All) master = MasterInstrument.All.Find(m => string.Equals(m.Name, parts[0], StringComparison.OrdinalIgnoreCase));
                if (master == null || parts.Length > 2) return null;
                var instrument = new Instrument { MasterInstrument = master, FullName = master.Name };
                if (parts.Length == 2)
                {
                    if (master.InstrumentType != InstrumentType.Future
                        || !DateTime.TryParseExact(parts[1], "MM-yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime month))
                        return null;
                    instrument.Expiry = MasterInstrument.Expiry(month);
                    instrument.FullName = master.Name + " " + parts[1];
                }
                return made[name] = instrument;
            }
        }
    }
}
