// Stand-in for NinjaTrader: the data provider's part. A tick store per contract, bars built from
// it on request, and live trades that reach market data, live 1-tick requests and the
// simulated accounts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day, Week, Month }

    public enum MarketDataType { Last, Bid, Ask }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    internal struct Tick
    {
        public DateTime Time;
        public double Last, Bid, Ask;
        public long Volume;
    }

    public class Bars
    {
        private sealed class Bar { public DateTime Time; public double Open, High, Low, Close, Bid, Ask; public long Volume; }
        private readonly List<Bar> bars = new List<Bar>();

        public int Count { get { lock (bars) return bars.Count; } }
        private Bar At(int i) { lock (bars) return bars[i]; }
        public DateTime GetTime(int i) { return At(i).Time; }
        public double GetOpen(int i) { return At(i).Open; }
        public double GetHigh(int i) { return At(i).High; }
        public double GetLow(int i) { return At(i).Low; }
        public double GetClose(int i) { return At(i).Close; }
        public long GetVolume(int i) { return At(i).Volume; }
        public double GetBid(int i) { return At(i).Bid; }
        public double GetAsk(int i) { return At(i).Ask; }

        /// Adds the tick to the last bar, or to a new one when `open`; the bar takes `time` as its stamp.
        internal void Add(DateTime time, Tick t, bool open)
        {
            lock (bars)
            {
                Bar last = bars.Count > 0 ? bars[bars.Count - 1] : null;
                if (last == null || open)
                    bars.Add(last = new Bar { Open = t.Last, High = t.Last, Low = t.Last });
                last.Time = time;
                last.High = Math.Max(last.High, t.Last);
                last.Low = Math.Min(last.Low, t.Last);
                last.Close = t.Last; last.Bid = t.Bid; last.Ask = t.Ask;
                last.Volume += t.Volume;
            }
        }

        internal void KeepLast(int count)
        {
            lock (bars) if (bars.Count > count) bars.RemoveRange(0, bars.Count - count);
        }
    }

    public class BarsUpdateEventArgs : EventArgs
    {
        public Bars BarsSeries { get; internal set; }
        public int MinIndex { get; internal set; }
        public int MaxIndex { get; internal set; }
    }

    public class BarsRequest : IDisposable
    {
        private readonly Instrument instrument;
        private readonly int barsBack;
        private readonly DateTime from, to;

        public BarsPeriod BarsPeriod { get; set; }
        public Bars Bars { get; private set; }
        public event EventHandler<BarsUpdateEventArgs> Update;

        public BarsRequest(Instrument instrument, int barsBack) { this.instrument = instrument; this.barsBack = barsBack; }
        public BarsRequest(Instrument instrument, DateTime from, DateTime to) { this.instrument = instrument; this.from = from; this.to = to; barsBack = -1; }

        private bool OneTick { get { return BarsPeriod.BarsPeriodType == BarsPeriodType.Tick && BarsPeriod.Value == 1; } }

        /// Builds the bars from the store and answers on a pool thread; a 1-tick request with Update
        /// handlers then gets every live trade until Dispose.
        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            var bars = new Bars();
            lock (instrument.Ticks)
            {
                int n = 0;
                foreach (Tick t in instrument.Ticks)
                {
                    if (barsBack < 0 && (t.Time < from || t.Time > to)) continue;
                    DateTime stamp = Stamp(t.Time);
                    bars.Add(stamp, t, BarsPeriod.BarsPeriodType == BarsPeriodType.Tick ? n++ % BarsPeriod.Value == 0 : bars.Count == 0 || bars.GetTime(bars.Count - 1) != stamp);
                }
                if (barsBack >= 0) bars.KeepLast(barsBack);
                Bars = bars;
                if (Update != null && OneTick) lock (instrument.LiveRequests) instrument.LiveRequests.Add(this);
            }
            ThreadPool.QueueUserWorkItem(_ => callback(this, ErrorCode.NoError, ""));
        }

        /// The time a tick's bar is stamped with: minute and second bars their close (a tick on a
        /// boundary closes the bar there), tick bars their last tick's time, day/week/month bars their date.
        private DateTime Stamp(DateTime t)
        {
            long len = BarsPeriod.Value * (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerSecond);
            switch (BarsPeriod.BarsPeriodType)
            {
                case BarsPeriodType.Minute:
                case BarsPeriodType.Second: return new DateTime((t.Ticks + len - 1) / len * len);
                case BarsPeriodType.Tick: return t;
                case BarsPeriodType.Day: return t.Date;
                case BarsPeriodType.Week: return t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7));
                default: return new DateTime(t.Year, t.Month, 1);
            }
        }

        internal void OnTrade(Tick t)
        {
            Bars.Add(t.Time, t, true);
            Update?.Invoke(this, new BarsUpdateEventArgs { BarsSeries = Bars, MinIndex = Bars.Count - 1, MaxIndex = Bars.Count - 1 });
        }

        public void Dispose()
        {
            lock (instrument.LiveRequests) instrument.LiveRequests.Remove(this);
        }
    }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; internal set; }
        public DateTime Time { get; internal set; }
        public double Price { get; internal set; }
    }

    public class MarketData
    {
        public MarketDataEventArgs Last { get; private set; }
        public MarketDataEventArgs Bid { get; private set; }
        public MarketDataEventArgs Ask { get; private set; }
        public event EventHandler<MarketDataEventArgs> Update;

        public MarketData(Instrument instrument)
        {
            lock (instrument.Feeds) instrument.Feeds.Add(this);
        }

        internal void OnTrade(Tick t)
        {
            Last = new MarketDataEventArgs { MarketDataType = MarketDataType.Last, Time = t.Time, Price = t.Last };
            Bid = new MarketDataEventArgs { MarketDataType = MarketDataType.Bid, Time = t.Time, Price = t.Bid };
            Ask = new MarketDataEventArgs { MarketDataType = MarketDataType.Ask, Time = t.Time, Price = t.Ask };
            foreach (MarketDataEventArgs e in new[] { Last, Bid, Ask }) Update?.Invoke(this, e);
        }
    }

    /// The stand-in's data provider: the tick store's loading and the live trades.
    public static class TickStore
    {
        /// Loads every `<instrument full name>.Last.txt` in the folder (lines
        /// `yyyyMMdd HHmmss fffffff;last;bid;ask;volume`); returns the number of ticks read.
        public static int Load(string folder)
        {
            int count = 0;
            foreach (string file in Directory.GetFiles(folder, "*.Last.txt"))
            {
                Instrument instrument = Instrument.GetInstrument(Path.GetFileName(file).Replace(".Last.txt", ""), true);
                if (instrument == null) continue;
                foreach (string line in File.ReadLines(file))
                {
                    string[] f = line.Split(';');
                    if (f.Length < 5) continue;
                    Add(instrument, DateTime.ParseExact(f[0], "yyyyMMdd HHmmss fffffff", CultureInfo.InvariantCulture),
                        Num(f[1]), Num(f[2]), Num(f[3]), long.Parse(f[4], CultureInfo.InvariantCulture));
                    count++;
                }
            }
            return count;
        }

        private static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// A past tick, kept in time order.
        public static void Add(Instrument instrument, DateTime time, double last, double bid, double ask, long volume)
        {
            var t = new Tick { Time = time, Last = last, Bid = bid, Ask = ask, Volume = volume };
            lock (instrument.Ticks)
            {
                int i = instrument.Ticks.Count;
                while (i > 0 && instrument.Ticks[i - 1].Time > time) i--;
                instrument.Ticks.Insert(i, t);
            }
        }

        /// A live trade at the current time: stored, then handed to market data, to the live
        /// 1-tick requests and to the simulated accounts.
        public static void Trade(Instrument instrument, double last, double bid, double ask, long volume)
        {
            var t = new Tick { Time = DateTime.Now, Last = last, Bid = bid, Ask = ask, Volume = volume };
            BarsRequest[] live;
            // Taken with the store's lock, as Request is: a request has this trade in its bars or gets it live, never both.
            lock (instrument.Ticks) { instrument.Ticks.Add(t); lock (instrument.LiveRequests) live = instrument.LiveRequests.ToArray(); }
            _ = instrument.MarketData;   // the instrument's own feed exists before the trade, so its Last is set
            MarketData[] feeds;
            lock (instrument.Feeds) feeds = instrument.Feeds.ToArray();
            foreach (MarketData md in feeds) md.OnTrade(t);
            foreach (BarsRequest r in live) r.OnTrade(t);
            Account.OnTrade(instrument, last);
        }
    }
}
