// Stand-in for the copy trading plug-in: publishes its flatten entry point where the add-on
// looks for it. While copying is off it does nothing; while on it flattens every connected account.
using System;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaHost
{
    internal static class CopyTrading
    {
        internal static volatile bool Copying;

        internal static void Install()
        {
            AppDomain.CurrentDomain.SetData("CopyTradingNT.FlattenAllIfActive", new Func<bool>(FlattenAllIfActive));
        }

        private static bool FlattenAllIfActive()
        {
            if (!Copying) return false;
            Account[] accounts;
            lock (Account.All) accounts = Account.All.Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected).ToArray();
            foreach (Account a in accounts)
            {
                Order[] working;
                lock (a.Orders) working = a.Orders.Where(o => o.OrderState == OrderState.Working).ToArray();
                a.Cancel(working);
                Position[] open;
                lock (a.Positions) open = a.Positions.ToArray();
                foreach (Position p in open)
                    a.Submit(new[] { a.CreateOrder(p.Instrument, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy, OrderType.Market,
                        OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", "copy trading flatten", Globals.MaxDate, null) });
            }
            return true;
        }
    }
}
