#region Using declarations
using System;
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
            if (Array.IndexOf(allowedOrigins, origin) >= 0 || MT5TVBridgeServer.IsLoopbackOrigin(origin))
                return true;
            MT5TVLog.Write($"refused origin \"{origin}\" for {path}");
            return false;
        }

        /// 403 with a JSON reason; the caller has already set the CORS headers.
        internal static void Reject(BridgeContext ctx)
        {
            ctx.Response.StatusCode = 403;
            MT5TVBridgeServer.WriteJson(ctx, "{\"s\":\"error\",\"reason\":\"forbidden-origin\"}");
            ctx.Response.Close();
        }
    }
}
