/*
 * Holds the application-wide objects in static properties and wires up startup, exit and UI-thread
 * exception handling. OnStartup builds them in order: settings first, then the tray icon, the
 * receiver and the shown popup window. Logon then starts and is not awaited. On exit the tray icon
 * is disposed. Unhandled dispatcher exceptions go to a modal report window unless a debugger is
 * attached.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WeiboPopup.Aid;
using WeiboPopup.Classes;
using WeiboPopup.Wpf;

namespace WeiboPopup
{
    public partial class App
    {
        public static Settings Settings { get; set; }
        internal static WeiboReceiver WeiboReceiver { get; set; }
        public static TrayIcon TrayIcon { get; set; }
        public static PopupWindow PopupWindow { get; set; }
        public static SettingWindow SettingWindow { get; set; }
        public static LargeImageWindow LargeImageWindow { get; set; }
        
        public App()
        {
            Exit += OnExit;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // With a debugger attached nothing is done, so the exception reaches the debugger;
            // args.Handled is not set in either branch.
            if(Debugger.IsAttached) { }
            else
            {
                try
                {
                    DebugAid.Log(args.Exception);
                    new ReportErrorWindow(args.Exception).ShowDialog();
                }
                catch
                {
                    // If logging or showing the report throws, a generic replacement exception is
                    // reported instead.
                    var exception = new System.Exception("不可恢复的WPF窗体线程异常，应用程序将退出！");
                    DebugAid.Log(exception);
                    new ReportErrorWindow(exception).ShowDialog();
                }
            }
        }

        private void OnExit(object sender, ExitEventArgs exitEventArgs)
        {
            TrayIcon.Dispose();
        }
        
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DebugAid.StartUpInfomation();
            Settings = new Settings();
            // TryLoad runs while App.PopupWindow is still null, so the position setter's
            // UpdatePopupWindowPosition returns early and the loaded corner is not applied here.
            Settings.TryLoad();
            TrayIcon = new TrayIcon();

            WeiboReceiver = new WeiboReceiver();
            PopupWindow = new PopupWindow();
            PopupWindow.Show();
            Task weiboLogon = WeiboReceiver.Logon();
        }
    }
}
