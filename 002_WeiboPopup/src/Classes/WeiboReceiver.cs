/*
 * Connects the popup app to Weibo. Logon tries the saved token, falls back to WeiboAuthWindow for
 * a new one, loads the user and emotions, then polls the friends timeline every minute. Each poll
 * asks only for statuses after _sinceId and appends them oldest first, moving _sinceId forward as
 * it goes. LogonStateChanged fires after a successful logon and after Logout, which stops polling
 * and clears the saved token, the posts and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using SeldeBex;
using SeldeBex.Metadata;
using WeiboPopup.Wpf;

namespace WeiboPopup.Classes
{
    /// <summary>
    /// 登录微博，并定时把好友时间线上的新微博按从旧到新排进 WeiboPosts
    /// </summary>
    class WeiboReceiver
    {
        // 占位值：填入微博开放平台给本应用的 App Key、App Secret 和授权回调页
        const string AppKey = "WEIBO_APP_KEY";
        const string AppSecret = "WEIBO_APP_SECRET";
        const string CallbackUrl = "http://callback.example/authok.php";

        /// <summary>
        /// Ticks on the dispatcher thread and is started only at the end of a successful logon.
        /// </summary>
        readonly DispatcherTimer _receiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Id of the newest status received; null before the first poll, so that poll asks with no
        /// lower bound.
        /// </summary>
        long? _sinceId;

        public WeiboApp Client { get; } = new WeiboApp(AppKey, AppSecret, CallbackUrl);
        public List<StatusMetadata> WeiboPosts { get; } = new List<StatusMetadata>();
        public List<EmotionMetadata> Emotions { get; private set; }
        public LogonState LogonState { get; private set; } = new LogonState();
        public event EventHandler<LogonEventArgs> LogonStateChanged;

        public WeiboReceiver()
        {
            _receiveTimer.Tick += async (sender, args) => await ReceiveAsync();
        }

        public async Task Logon()
        {
            // Tries the token saved from an earlier session first; verification fails when it is
            // empty or refused.
            Client.AccessToken = App.Settings.WeiboAccessToken;
            var tokenInfo = await Client.VerifyAccessTokenValidAsync();
            if (!tokenInfo.IsSuccess)
            {
                // The new token is read back from App.Settings afterwards, so the window must
                // store it there; any result other than true returns with nothing changed.
                if (new WeiboAuthWindow(Client).ShowDialog() != true) return;
                Client.AccessToken = App.Settings.WeiboAccessToken;
                tokenInfo = await Client.VerifyAccessTokenValidAsync();
                if (!tokenInfo.IsSuccess) return;
                // Settings are saved only after the new token verifies.
                App.Settings.Save();
            }
            // The uid comes from token verification; if loading the profile fails, logon stops
            // before any state changes or event.
            var user = await Client.UserReadInfoByUid(tokenInfo.Uid);
            if (!user.IsSuccess) return;
            LogonState = new LogonState { IsLogon = true, User = user };
            LogonStateChanged?.Invoke(this, new LogonEventArgs(LogonState));
            // Emotions can stay null, since EmotionReadAsync returns null when the call fails.
            Emotions = await Client.EmotionReadAsync();
            if (App.Settings.IsShareAfterLogon)
            {
                await Client.StatusWriteAsync("我在用新博速读：好友的新微博在桌面一角一条条弹出来。");
                // Cleared so the announcement is posted once; it is not saved here.
                App.Settings.IsShareAfterLogon = false;
            }
            // An immediate first poll fills WeiboPosts before the timer's first minute passes.
            await ReceiveAsync();
            _receiveTimer.Start();
        }

        public void Logout()
        {
            // Stops polling before the token is cleared.
            _receiveTimer.Stop();
            Client.AccessToken = null;
            App.Settings.WeiboAccessToken = string.Empty;
            App.Settings.Save();
            WeiboPosts.Clear();
            // Resetting the cursor makes the next logon fetch the timeline from its start again.
            _sinceId = null;
            LogonState = new LogonState();
            LogonStateChanged?.Invoke(this, new LogonEventArgs(LogonState));
        }

        async Task ReceiveAsync()
        {
            var timeline = await Client.StatusReadTimelineAsync(sinceId: _sinceId);
            // A failed or empty reply leaves WeiboPosts and _sinceId untouched, so the next tick
            // retries from the same point.
            if (!timeline.IsSuccess || timeline.Statuses == null) return;
            // The timeline comes newest first, so walking backwards appends oldest first and
            // leaves _sinceId at the newest id; a reply of 3004, 3002 appends 3002 then 3004, and
            // the next poll asks for statuses after 3004.
            for (var i = timeline.Statuses.Count - 1; i >= 0; i--)
            {
                WeiboPosts.Add(timeline.Statuses[i]);
                // Ids arrive as strings; long.Parse throws if one is not numeric.
                _sinceId = long.Parse(timeline.Statuses[i].Id);
            }
        }
    }
}
