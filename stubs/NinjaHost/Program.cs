// Stand-in host: the small program that starts the add-on as NinjaTrader does when its Control
// Center opens (MT5TVAddOn itself is WPF, which Mono lacks), over the NinjaTrader stand-in, and
// takes live lines on its console until `quit` or the end of its input closes it.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Platform.Create();
            if (args.Length > 0) Console.WriteLine("loaded " + TickStore.Load(args[0]) + " ticks from " + args[0]);
            TradovateApi api = TradovateApi.Start(Platform.Tradovate);
            CopyTrading.Install();
            // The bridge only logs a failed Start; say it here too rather than take lines for another program's port.
            try { var probe = new TcpListener(IPAddress.Loopback, MT5TVBridgeServer.Port); probe.Start(); probe.Stop(); }
            catch (SocketException) { Console.WriteLine("port " + MT5TVBridgeServer.Port + " is taken: the bridge can't start"); api.Stop(); return 1; }
            MT5TVBridgeServer.Start();
            Console.WriteLine("bridge started on 127.0.0.1:" + MT5TVBridgeServer.Port + "; type trades (<instrument>;<last>;<bid>;<ask>;<volume>), commands, or quit");
            string line;
            // NinjaTrader takes its trades from a data connection; here each typed line stands in
            // for one trade, and the other words typed are host commands with no NinjaTrader
            // counterpart.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try { Console.WriteLine(Run(line.Trim())); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            MT5TVBridgeServer.Stop();
            api.Stop();
            Console.WriteLine("bridge stopped");
            return 0;
        }

        internal static string Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            if (words.Length == 2 && (words[0] == "connect" || words[0] == "disconnect"))
            {
                Connection c;
                lock (Connection.Connections) c = Connection.Connections.FirstOrDefault(x => x.Options.Name == words[1]);
                if (c == null) return "no connection " + words[1];
                if (words[0] == "connect") c.Connect(); else c.Disconnect();
                return c.Options.Name + ": " + c.Status;
            }
            if (words.Length == 2 && words[0] == "copytrading")
            {
                CopyTrading.Copying = words[1] == "on";
                return "copy trading " + (CopyTrading.Copying ? "on" : "off");
            }
            if (words.Length == 2 && words[0] == "history")
            {
                // <account>;<instrument>;<buy|sell>;<qty>;<price>;<yyyyMMdd HHmmss>;<db|broker|both>
                string[] f = words[1].Split(';');
                Account account;
                lock (Account.All) account = Account.All.FirstOrDefault(a => a.Name == f[0]);
                Instrument contract = Instrument.GetInstrument(f[1], true);
                if (account == null || contract == null) return "unknown account or instrument: " + words[1];
                if (f[6] != "db" && !(account.Connection?.Adapter is TradovateAdapter)) return account.Name + " has no broker history";
                Execution e = account.AddHistory(contract, f[2] == "buy", int.Parse(f[3], CultureInfo.InvariantCulture),
                    double.Parse(f[4], CultureInfo.InvariantCulture), DateTime.ParseExact(f[5], "yyyyMMdd HHmmss", CultureInfo.InvariantCulture), f[6] != "broker", f[6] != "db");
                return "execution " + e.ExecutionId + " added (" + f[6] + ")";
            }
            string[] t = line.Split(';');
            Instrument instrument = t.Length == 5 ? Instrument.GetInstrument(t[0], true) : null;
            if (instrument == null) return "unknown command or instrument: " + line;
            TickStore.Trade(instrument, Num(t[1]), Num(t[2]), Num(t[3]), long.Parse(t[4], CultureInfo.InvariantCulture));
            return "trade " + instrument.FullName + " " + t[1] + " x " + t[4];
        }

        private static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
    }
}
