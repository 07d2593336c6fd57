// Stand-in for NinjaTrader: the NinjaScript and WPF declarations the add-on builds against.
// Plain declarations on the real WPF types; nothing here runs outside NinjaTrader on Windows.
using System;
using System.Windows;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly string UserDataDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\NinjaTrader 8\";
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
        public static readonly GeneralOptions GeneralOptions = new GeneralOptions();
    }

    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, Terminated }

    public abstract class AddOnBase
    {
        public State State { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption { get => Title; set => Title = value; }
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : Tools.NTWindow { }
}
