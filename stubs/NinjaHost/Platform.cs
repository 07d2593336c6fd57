// Stand-in host: the platform state NinjaTrader would hold, made through the NinjaTrader stand-in.
using NinjaTrader.Cbi;

namespace NinjaHost
{
    internal static class Platform
    {
        internal static TradovateAdapter Tradovate;

        /// The curated futures, a few more, one stock; a simulated connection with Sim101, a
        /// Tradovate connection with one account and its risk limits, Playback and Backtest.
        internal static void Create()
        {
            // Only these twelve master instruments exist, each made once with its tick size and
            // point value, while NinjaTrader ships with a far larger instrument list.
            new MasterInstrument("MNQ", "Micro E-mini Nasdaq-100", InstrumentType.Future, 0.25, 2, Exchange.Cme);
            new MasterInstrument("MES", "Micro E-mini S&P 500", InstrumentType.Future, 0.25, 5, Exchange.Cme);
            new MasterInstrument("M2K", "Micro E-mini Russell 2000", InstrumentType.Future, 0.1, 5, Exchange.Cme);
            new MasterInstrument("MYM", "Micro E-mini Dow", InstrumentType.Future, 1, 0.5, Exchange.Cbot);
            new MasterInstrument("MGC", "Micro Gold", InstrumentType.Future, 0.1, 10, Exchange.Comex);
            new MasterInstrument("MCL", "Micro Crude Oil", InstrumentType.Future, 0.01, 100, Exchange.Nymex);
            new MasterInstrument("NQ", "E-mini Nasdaq-100", InstrumentType.Future, 0.25, 20, Exchange.Cme);
            new MasterInstrument("ES", "E-mini S&P 500", InstrumentType.Future, 0.25, 50, Exchange.Cme);
            new MasterInstrument("CL", "Crude Oil", InstrumentType.Future, 0.01, 1000, Exchange.Nymex);
            new MasterInstrument("GC", "Gold", InstrumentType.Future, 0.1, 100, Exchange.Comex);
            new MasterInstrument("ZN", "10-Year T-Note", InstrumentType.Future, 0.015625, 1000, Exchange.Cbot);
            new MasterInstrument("AAPL", "Apple Inc.", InstrumentType.Stock, 0.01, 1, Exchange.Nasdaq);

            new Account("Sim101", new Connection("Simulated Data Feed", Provider.Simulator, new SimulatorAdapter()), 50000, new Commission(0.50));
            Tradovate = new TradovateAdapter();
            var tradovate = new Connection("Tradovate", Provider.Tradovate, Tradovate);
            NewTradovateAccount("DEMO1001", tradovate);
            new Account("Playback101", new Connection("Playback Connection", Provider.Playback, new SimulatorAdapter()), 100000);
            new Account("Backtest", null, 100000);
        }

        /// A Tradovate account with 50,000 and its risk limits set.
        internal static Account NewTradovateAccount(string name, Connection connection)
        {
            var account = new Account(name, connection, 50000);
            account.Configure(AccountItem.TrailingMaxDrawdown, 2000);
            account.Configure(AccountItem.DailyLossLimit, 1000);
            account.Configure(AccountItem.WeeklyLossLimit, 2500);
            return account;
        }
    }
}
