// Stand-in for NinjaTrader: connections and their adapters. The Tradovate-like adapter keeps the
// member names the add-on looks up by reflection (accountBalances, AuthenticatedUser,
// idAccountMap, QueryPastExecutionsAsync, QueryPastExecutionFeesAsync) and the broker's side of
// the account: its executions and its fee schedule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected }

    public enum Provider { Simulator, Tradovate, Playback }

    public class ConnectionOptions
    {
        public string Name { get; internal set; }
        public Provider Provider { get; internal set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public Connection Connection { get; internal set; }
        public ConnectionStatus Status { get; internal set; }
        public ConnectionStatus PreviousStatus { get; internal set; }
        public ConnectionStatus PriceStatus { get; internal set; }
        public ConnectionStatus PreviousPriceStatus { get; internal set; }
        public string NativeError { get; internal set; }
    }

    public class Connection
    {
        public static readonly List<Connection> Connections = new List<Connection>();
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

        public ConnectionOptions Options { get; }
        /// <summary>
        /// A connection starts Connected here, while a NinjaTrader connection is Disconnected until
        /// it is connected.
        /// </summary>
        public ConnectionStatus Status { get; private set; } = ConnectionStatus.Connected;
        public ConnectionStatus PriceStatus { get; private set; } = ConnectionStatus.Connected;
        public object Adapter { get; }

        public Connection(string name, Provider provider, object adapter)
        {
            Options = new ConnectionOptions { Name = name, Provider = provider };
            Adapter = adapter;
            lock (Connections) Connections.Add(this);
        }

        /// <summary>
        /// Connect goes straight to Connected, with no Connecting step and no chance of failing,
        /// unlike a NinjaTrader connection.
        /// </summary>
        public void Connect() { SetStatus(ConnectionStatus.Connected, ""); }
        public void Disconnect() { SetStatus(ConnectionStatus.Disconnected, "disconnected by the user"); }

        private void SetStatus(ConnectionStatus status, string error)
        {
            var e = new ConnectionStatusEventArgs
            {
                Connection = this, PreviousStatus = Status, PreviousPriceStatus = PriceStatus, Status = status, PriceStatus = status, NativeError = error
            };
            Status = PriceStatus = status;
            ConnectionStatusUpdate?.Invoke(this, e);
        }
    }

    /// The adapter of a connection without broker extras (the simulated data feed).
    public class SimulatorAdapter { }

    public class TradovateAdapter
    {
        public class Session
        {
            public string AccessToken { get; } = Guid.NewGuid().ToString("N");
            public Hosts ApiHosts { get; } = new Hosts();
        }

        public class Hosts
        {
            public string Live { get; set; }
            public string Demo { get; set; }
        }

        /// The account as the broker sent it when it connected: its peak then, and its trailing drawdown.
        public class AccountBalance
        {
            internal Account Account;
            public double MaxNetLiq { get; internal set; }
            public double TrailingMaxDrawdown { get { return Account.Get(AccountItem.TrailingMaxDrawdown, Currency.UsDollar); } }
            public bool TrailingMaxDrawdownEnabled { get { return TrailingMaxDrawdown > 0; } }
            public string TrailingMaxDrawdownMode { get { return "Intraday"; } }
        }

        public class PastExecutionsRequest { }

        public class FeeItem
        {
            public double Delta { get; internal set; }
            public double OriginalFee { get; internal set; }
        }

        public readonly Dictionary<Account, AccountBalance> accountBalances = new Dictionary<Account, AccountBalance>();
        public readonly Dictionary<long, Account> idAccountMap = new Dictionary<long, Account>();
        public Session AuthenticatedUser { get; } = new Session();
        /// The broker's fee a contract and its commission a contract.
        public double FeePerContract { get; set; } = 0.35;
        public double CommissionPerContract { get; set; } = 0.50;
        private readonly List<Execution> ledger = new List<Execution>();

        internal void Register(Account account)
        {
            lock (idAccountMap) idAccountMap[idAccountMap.Count + 1001L] = account;
            lock (accountBalances) accountBalances[account] = new AccountBalance { Account = account, MaxNetLiq = account.MaxNetLiquidation };
        }

        /// A fill as the broker keeps it: its own copy, with the broker's commission.
        internal void Record(Execution e)
        {
            var copy = new Execution
            {
                ExecutionId = e.ExecutionId, Id = e.Id, OrderId = e.OrderId, Instrument = e.Instrument, Account = e.Account, Quantity = e.Quantity,
                Price = e.Price, Time = e.Time, MarketPosition = e.MarketPosition, Commission = CommissionPerContract * e.Quantity
            };
            lock (ledger) ledger.Add(copy);
        }

        public Task<List<Execution>> QueryPastExecutionsAsync(DateTime from, DateTime to, PastExecutionsRequest request)
        {
            lock (ledger) return Task.FromResult(ledger.Where(e => e.Time >= from && e.Time <= to).ToList());
        }

        /// The fee schedule's charge for each execution the broker knows, by its numeric id.
        public Task<Dictionary<long, List<FeeItem>>> QueryPastExecutionFeesAsync(DateTime from, DateTime to, List<Execution> executions)
        {
            var fees = new Dictionary<long, List<FeeItem>>();
            lock (ledger)
                foreach (Execution e in executions)
                    if (long.TryParse(e.ExecutionId, out long id) && ledger.Any(x => x.Id == id))
                        fees[id] = new List<FeeItem> { new FeeItem { Delta = -FeePerContract * e.Quantity, OriginalFee = FeePerContract * e.Quantity } };
            return Task.FromResult(fees);
        }
    }
}
