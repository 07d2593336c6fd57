/*
 * Registers a NinjaTrader add-on that calls MT5TVBridgeServer.Start when the Control Center window
 * is created and MT5TVBridgeServer.Stop when it is destroyed. Before the first instance exists, it
 * hooks the AppDomain assembly resolver so Microsoft.Web.WebView2 assemblies can be loaded from
 * NinjaTrader's install folder or the user's bin\Custom folder. A small static logger appends
 * timestamped lines to a file under local application data.
 */
using System;
using System.IO;
using System.Windows;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    public class MT5TVAddOn : AddOnBase
    {
        // Hook the AppDomain's assembly resolver so Microsoft.Web.WebView2 is found even when it lives outside the AddOns folder.
        private static readonly bool webView2ResolverInstalled = InstallWebView2Resolver();

        // Nothing reads the field, so the type must not be beforefieldinit: the explicit static
        // constructor makes the initializer above run before the first instance is created.
        static MT5TVAddOn() { }

        /// <summary>
        /// Returns true once the handler is attached and false if attaching throws; the result only
        /// gives the static field something to hold.
        /// </summary>
        private static bool InstallWebView2Resolver()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    try
                    {
                        var name = new System.Reflection.AssemblyName(e.Name);
                        // The handler sees every failed resolve in the domain; returning null for
                        // any other name lets resolution carry on as if this handler were absent.
                        if (!name.Name.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                            return null;

                        // Already loaded?
                        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                            if (string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase))
                                return a;

                        // Probe NinjaTrader folders where the nuget assembly may have been placed.
                        var ninjaDir = Path.GetDirectoryName(typeof(NinjaTrader.Core.Globals).Assembly.Location);
                        // Probed in order, and the first existing DLL wins, so a copy in the
                        // install folder shadows one in bin\Custom.
                        var probes = new[]
                        {
                            ninjaDir,
                            NinjaTrader.Core.Globals.UserDataDir + @"bin\Custom",
                        };
                        foreach (var dir in probes)
                        {
                            // A null directory becomes an empty string, which makes the check
                            // relative to the current directory.
                            var file = Path.Combine(dir ?? "", name.Name + ".dll");
                            if (File.Exists(file))
                                return System.Reflection.Assembly.LoadFrom(file);
                        }
                    }
                    catch { }
                    // Any exception while probing also lands here, so a failure reports the
                    // assembly as unresolved instead of throwing out of the resolver.
                    return null;
                };
                return true;
            }
            catch { return false; }
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name        = "MT5TV Charts";
                Description = "NinjaBridge: data and trading bridge for Trading Platform.";
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            // Every other window type is ignored, so Start runs each time a Control Center window
            // is created.
            if (!(window is NinjaTrader.Gui.ControlCenter)) return;
            MT5TVBridgeServer.Start();
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (window is NinjaTrader.Gui.ControlCenter)
                MT5TVBridgeServer.Stop();
        }
    }

    internal static class MT5TVLog
    {
        private static readonly object gate = new object();
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MT5TV_Ninja", "ninja-bridge.log");

        internal static void Write(string line)
        {
            try
            {
                // The lock keeps lines from threads calling Write at the same time from
                // interleaving in the file.
                lock (gate)
                {
                    // This does nothing when the folder exists; running it on every write
                    // recreates the folder if it is removed while the program runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    // Each line is a millisecond-precision local timestamp, two spaces, then the
                    // text; any I/O failure drops the line silently.
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
