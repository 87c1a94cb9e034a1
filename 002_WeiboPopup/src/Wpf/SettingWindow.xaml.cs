/*
 * Shows the shared App.Settings and mirrors its stored margin and popup position into sliders and
 * radio buttons. Any change the user makes is written straight back to the settings. The logon
 * area follows App.WeiboReceiver's logon state. While open, the window registers itself in
 * App.SettingWindow; on close it saves the settings and clears that reference. Once loaded, it
 * checks for a newer release and, if one exists, points the update button at it.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using WeiboPopup.Classes;
using PopupWindowPositionEnum = WeiboPopup.Classes.Settings.PopupWindowPositionEnum;

namespace WeiboPopup.Wpf
{
    /// <summary>
    /// SettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingWindow : Window
    {
        public SettingWindow()
        {
            InitializeComponent();
            App.SettingWindow = this;
            DataContext = App.Settings;
            InitializeVisual();
            AttachEvents();
            // Called once with the current state, so the logon area is correct before any
            // LogonStateChanged event fires. The sender is null because no event source is
            // involved.
            WeiboReceiverOnLogonStateChanged(null, new LogonEventArgs(App.WeiboReceiver.LogonState));
        }

        private void InitializeVisual()
        {
            // These controls are set before AttachEvents runs, so the assignments do not trigger
            // the slider or radio handlers and do not write back to settings.
            var margin = App.Settings.PopupWindowMargin;
            MarginLeftSlider.Value = margin.Left;
            MarginTopSlider.Value = margin.Top;
            MarginRightSlider.Value = margin.Right;
            MarginBottonSlider.Value = margin.Bottom;
            // A value outside the four listed cases leaves every radio unchecked.
            switch (App.Settings.PopupWindowPosition)
            {
                case PopupWindowPositionEnum.LeftBottom:
                    LeftBottonRadio.IsChecked = true;
                    break;
                case PopupWindowPositionEnum.LeftTop:
                    LeftTopRadio.IsChecked = true;
                    break;
                case PopupWindowPositionEnum.RightTop:
                    RightTopRadio.IsChecked = true;
                    break;
                case PopupWindowPositionEnum.RightBottom:
                    RightBottonRadio.IsChecked = true;
                    break;
            }
            // ToString(3) keeps major, minor and build, for example 1.2.3.
            VersionText.Text = Classes.Paths.ApppVersion.ToString(3);
        }

        private void AttachEvents()
        {
            LoginButton.Click += async (sender, args) => await App.WeiboReceiver.Logon();
            UserLogoutButton.Click += (sender, args) => App.WeiboReceiver.Logout();
            // Settings are persisted only here, when the window closes. The handlers below change
            // App.Settings in memory.
            Closed += (sender, args) =>
                           {
                               App.Settings.Save();
                               App.SettingWindow = null;
                           };
            App.WeiboReceiver.LogonStateChanged += WeiboReceiverOnLogonStateChanged;
            MarginLeftSlider.ValueChanged += MarginSliderOnValueChanged;
            MarginRightSlider.ValueChanged += MarginSliderOnValueChanged;
            MarginTopSlider.ValueChanged += MarginSliderOnValueChanged;
            MarginBottonSlider.ValueChanged += MarginSliderOnValueChanged;
            LeftBottonRadio.Checked += (sender, args) => App.Settings.PopupWindowPosition = PopupWindowPositionEnum.LeftBottom;
            LeftTopRadio.Checked += (sender, args) => App.Settings.PopupWindowPosition = PopupWindowPositionEnum.LeftTop;
            RightTopRadio.Checked += (sender, args) => App.Settings.PopupWindowPosition = PopupWindowPositionEnum.RightTop;
            RightBottonRadio.Checked += (sender, args) => App.Settings.PopupWindowPosition = PopupWindowPositionEnum.RightBottom;
            // If the check returns nothing, has no NetVersion, or is not newer than the running
            // version, the button keeps its default text and target. For example, running 1.2.3
            // with 1.2.4 available shows "更新到 1.2.4".
            Loaded += async (sender, args) =>
                           {
                               var release = await new Updater().CheckAsync();
                               if (release?.NetVersion == null || release.NetVersion <= Classes.Paths.ApppVersion) return;
                               UpdateButtonText.Text = $"更新到 {release.NetVersion}";
                               UpdateButtonUriAction.Path = release.UpdateUrl;
                           };
        }

        /// <summary>
        /// Shared by the event subscription and the constructor. When logged on, it loads the
        /// avatar from the absolute URL, shows the screen name and hides the login button;
        /// otherwise it resets to "未登录".
        /// </summary>
        private void WeiboReceiverOnLogonStateChanged(object o, LogonEventArgs args)
        {
            var state = args.State;
            if (state.IsLogon)
            {
                LogonUserHeadImage.Source = new BitmapImage(new Uri(state.User.ProfileImageUrl, UriKind.Absolute));
                LogonUserNameTextBlock.Text = state.User.ScreenName;
                LoginButton.Visibility = Visibility.Hidden;
                UserLogonInfoGrid.Visibility = Visibility.Visible;
            }
            else
            {
                LogonUserHeadImage.Source = null;
                LogonUserNameTextBlock.Text = "未登录";
                LoginButton.Visibility = Visibility.Visible;
                UserLogonInfoGrid.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shared by all four sliders. Each change rebuilds the whole Thickness from all four
        /// current values, in left, top, right, bottom order.
        /// </summary>
        private void MarginSliderOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> routedPropertyChangedEventArgs)
        {
            App.Settings.PopupWindowMargin = new Thickness(MarginLeftSlider.Value,
                                                           MarginTopSlider.Value,
                                                           MarginRightSlider.Value,
                                                           MarginBottonSlider.Value);
        }
    }
}
