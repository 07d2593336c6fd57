#region Using declarations
using System;
using System.Text;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// Who may use the bridge: programs on this machine (no Origin header), the allowed origins and loopback pages.
    /// Origins only: no licence or key is checked.
    internal static class MT5TVPlatformAuth
    {
        internal static bool Allow(BridgeRequest request, string path, string[] allowedOrigins)
        {
            // Browsers always send Origin on cross-origin requests and WebSocket upgrades; a local program
            // (curl, a script) sends none.
            string origin = request.Headers["Origin"];
            if (origin == null)
                return true;
            if (Array.IndexOf(allowedOrigins, origin) >= 0 || IsLoopbackOrigin(origin))
                return true;
            MT5TVLog.Write($"refused origin \"{origin}\" for {path}");
            return false;
        }

        /// 403 with a JSON reason; the caller has already set the CORS headers.
        internal static void Reject(BridgeContext ctx)
        {
            var bytes = Encoding.UTF8.GetBytes("{\"s\":\"error\",\"reason\":\"forbidden-origin\"}");
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
            ctx.Response.Close();
        }

        // Same rule as MT5TVBridgeServer.IsLoopbackOrigin: http(s) on localhost, 127.0.0.1 or [::1], any port.
        private static bool IsLoopbackOrigin(string origin)
        {
            try { var u = new Uri(origin); return (u.Scheme == "http" || u.Scheme == "https") && (u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host == "::1" || u.Host == "[::1]"); }
            catch { return false; }
        }
    }
}
