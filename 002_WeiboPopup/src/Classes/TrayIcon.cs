/*
 * Shows a Windows Forms notification-area icon for the WPF app. Double-clicking it or choosing the
 * settings menu item opens the settings window, and the exit item closes the popup window. Dispose
 * removes the icon; App calls it on exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Windows = System.Windows;
using System.Windows.Forms;
using WeiboPopup.Wpf;

namespace WeiboPopup.Classes
{
    public class TrayIcon : IDisposable
    {
        private NotifyIcon FormIcon { get; set; }

        public TrayIcon()
        {
            // The icon file is found relative to the running executable's folder, not the current
            // directory.
            FormIcon = new NotifyIcon
            {
                Icon = new Icon(Path.Combine(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).ToString(), @"Assets\Icon\TrayIcon.ico")),
                Text = "新博速读",
                Visible = true
            };
            FormIcon.DoubleClick += FormIconOnDoubleClick;
            FormIcon.ContextMenu = new ContextMenu(new[]
            {
                new MenuItem("设置", (sender, args) => FormIconOnDoubleClick(null, null)),
                new MenuItem("退出", (sender, args) => App.PopupWindow.Close())
            });
        }

        private void FormIconOnDoubleClick(object sender, EventArgs eventArgs)
        {
            if (App.SettingWindow == null)
            {
                new SettingWindow().Show();
                // Activate goes through App.SettingWindow, so it relies on that property being set
                // by the time Show returns.
                App.SettingWindow.Activate();
            }
            else
            {
                App.SettingWindow.Activate();
            }
        }

        public void Dispose()
        {
            FormIcon.Dispose();
        }
    }
}
