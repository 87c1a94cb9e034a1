/*
 * Hosts a browser for Weibo OAuth: once loaded it navigates to the client's authorize URL and
 * inspects every navigation. When /authok.php is reached with a code parameter, the code is
 * exchanged for an access token. On success the token is stored in App.Settings and the dialog
 * closes with true; on failure it closes with false after a message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using SeldeBex;
using WeiboPopup.Aid;

namespace WeiboPopup.Wpf
{
    public partial class WeiboAuthWindow : Window
    {
        private readonly WeiboApp _client;

        public WeiboAuthWindow(WeiboApp client)
        {
            InitializeComponent();
            Loaded += OnLoaded;
            WeiboAuthBrowser.Navigated += WeboAuthBrowserOnNavigated;
            _client = client;
        }

        private async void WeboAuthBrowserOnNavigated(object sender, NavigationEventArgs navigationEventArgs)
        {
            if (!string.IsNullOrWhiteSpace(navigationEventArgs.Uri.Query))
            {
                // Strips the leading '?', splits on '&' and then '='. For example,
                // "?code=abc&state=x" yields ["code","abc"] and ["state","x"]. The code value is
                // masked in the log.
                var queries = navigationEventArgs.Uri.Query.Remove(0, 1).Split('&').Select(s1 => s1.Split('='));
                foreach (var kv in queries)
                {
                    DebugAid.Log("Query: " + kv[0] + " = " + (kv[0].ToLower() == "code" ? "***" : kv[1]));

                    // Only a "code" key on the path /authok.php triggers the exchange; both checks
                    // ignore case. All other pairs are skipped.
                    if (kv[0].ToLower() != "code" || navigationEventArgs.Uri.LocalPath.ToLower() != "/authok.php")
                        continue;
                    var token =
                     await
                      _client.ReadAccessTokenByAuthorizationCodeAsync(kv[1]);
                    if (!token.IsSuccess)
                    {
                        MessageBox.Show("登录失败\r\n" + (token.ErrorMessage ?? token.Exception.Message));
                        // Setting DialogResult on a window shown as a dialog also closes it.
                        DialogResult = false;
                        return;
                    }
                    App.Settings.WeiboAccessToken = token.Token;
                    DebugAid.Log(string.Format("{0} {1}", token.Uid, token.ExpiresIn));
                    DialogResult = true;
                    App.Settings.IsShareAfterLogon = ShareCheckBox.IsChecked == true;
                    Close();
                    return;
                }
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            WeiboAuthBrowser.Navigate(_client.GetAuthorizeUrl());
        }
    }
}
