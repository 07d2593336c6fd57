/*
 * Hosts a web page inside a NinjaTrader window through a WebView2 control. On Loaded, it starts
 * the WebView2 runtime with a per-user data folder, then registers a bootstrap script and the
 * message and navigation handlers, and only then opens the page. Messages the page posts back are
 * logged, and closing the window disposes the control.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace NinjaTrader.NinjaScript.AddOns
{
    public class MT5TVChartWindow : NTWindow
    {
        WebView2 webView;

        public MT5TVChartWindow()
        {
            Caption = "MT5TV Charts";
            Width = 1280; Height = 800;

            var root = new Grid();
            webView = new WebView2();
            root.Children.Add(webView);
            Content = root;

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MT5TV_Ninja", "WebView2");
                Directory.CreateDirectory(dataDir);

                // Passing null selects the installed WebView2 runtime, and dataDir holds the
                // browser's user data.
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
                await webView.EnsureCoreWebView2Async(env);

                // This is registered before Navigate so that it runs ahead of the page's own
                // scripts in every new document.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildBootstrap());

                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                webView.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs args) {
                    MT5TVLog.Write("NavigationCompleted success=" + args.IsSuccess + " status=" + args.WebErrorStatus);
                };

                MT5TVLog.Write("navigating to https://mt5tvui.renlalor.com");
                webView.CoreWebView2.Navigate("https://mt5tvui.renlalor.com");
            }
            catch (Exception ex)
            {
                MT5TVLog.Write("WebView2 init FAIL: " + ex);
                MessageBox.Show("Could not initialize WebView2:\n" + ex.Message,
                                "MT5TV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Teardown errors are swallowed so that closing the window never throws.
            try { if (webView != null) { webView.Dispose(); webView = null; } } catch { }
        }

        static string BuildBootstrap()
        {
            // Any existing window.NINJA is kept and only post is added or replaced; where
            // chrome.webview is absent, post silently does nothing.
            return "(function(){try{window.NINJA = window.NINJA || { embedded:true, engine:'ninjatrader', version:'0.1' };window.NINJA.post = function(m){ try{ window.chrome.webview.postMessage(m); }catch(e){} };}catch(e){}})();";
        }

        void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A non-string message makes this call throw, and the catch below logs it.
                string json = e.TryGetWebMessageAsString();
                MT5TVLog.Write("message from page: " + json);
            }
            catch (Exception ex) { MT5TVLog.Write("OnWebMessageReceived FAIL: " + ex); }
        }
    }
}
