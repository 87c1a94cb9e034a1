/*
 * Runs the popup that pages through the receiver's queue of posts, one post at a time. A 2-second
 * timer checks whether the current post has been shown for the configured flow time and the mouse
 * is not over the popup; if so it takes the head of the queue, shows it and removes it. The close
 * button forces this step at once. An empty queue plays the hide animation unless the settings
 * window is open, and the next post plays the popup animation again. The favourite button calls
 * the client for the post on show.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WeiboPopup.Classes;

namespace WeiboPopup.Wpf
{
    /// <summary>
    /// PopupWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PopupWindow
    {
        private readonly DispatcherTimer _displayTimer;
        /// <summary>
        /// Set by the close button so the next step ignores both the flow-time wait and the hover
        /// check; cleared on every step that runs.
        /// </summary>
        private bool _closeButtonClicked;
        /// <summary>
        /// Records whether PopupStoryboard was last begun; it starts true and becomes false on the
        /// first step that finds the queue empty.
        /// </summary>
        private bool _isShow = true;
        /// <summary>
        /// Earliest time the current post may be replaced; it starts at construction so the first
        /// tick is not held back.
        /// </summary>
        private DateTime _updateTimePoint = DateTime.Now;
        private SeldeBex.Metadata.StatusMetadata _shownPost;

        public PopupWindow()
        {
            // Created before InitializeComponent so the readonly timer exists before any handler
            // can run.
            _displayTimer = new DispatcherTimer();
            InitializeComponent();
            // Bindings in the window's XAML resolve against the shared settings object.
            DataContext = App.Settings;
            PopupCloseButton.Click += PopupCloseButtonOnClick;
            _displayTimer.Interval = new TimeSpan(0, 0, 0, 2);
            _displayTimer.Tick += DisplayTimerOnTick;
            _displayTimer.Start();
            Loaded += (sender, args) =>
            {
                // The window starts hidden through the animation and shows only when a post
                // arrives.
                HideStoryboard.Begin();
                Settings.UpdatePopupWindowPosition(App.Settings.PopupWindowPosition); //载入时调整窗口位置
            };
            FavorateButton.Click += FavorateButtonOnClick;
        }

        private async void FavorateButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            var result = await App.WeiboReceiver.Client.FavouriteAddAsync(_shownPost.Id);
            // The icon is switched on only after the client reports success; failures leave it
            // unchanged.
            if (result.IsSuccess) ChangeFavIconState(true);
        }

        public void ChangeFavIconState(bool isFav)
        {
            if (isFav)
            {
                FavorateOffImage.Visibility = Visibility.Hidden;
                FavorateOnImage.Visibility = Visibility.Visible;
            }
            else
            {
                FavorateOffImage.Visibility = Visibility.Visible;
                FavorateOnImage.Visibility = Visibility.Hidden;
            }
        }

        public System.Windows.Media.Animation.Storyboard HideStoryboard
        {
            get
            {
                // FindResource throws if the key is missing; the storyboard is looked up on every
                // access.
                return (System.Windows.Media.Animation.Storyboard)FindResource("HideStoryboard");
            }
        }

        public System.Windows.Media.Animation.Storyboard PopupStoryboard
        {
            get
            {
                return (System.Windows.Media.Animation.Storyboard)FindResource("PopupStoryboard");
            }
        }

        private void PopupCloseButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            _closeButtonClicked = true;
            // Runs the step immediately instead of waiting up to 2 seconds for the timer.
            DisplayTimerOnTick(null, null);
        }

        private void DisplayTimerOnTick(object sender, EventArgs eventArgs)
        {
            if (!_closeButtonClicked)
            {
                // Both checks hold the current post on screen, either until its flow time has
                // passed or while the pointer is over the popup.
                if (DateTime.Now < _updateTimePoint) return;
                if (PopupMainGrid.IsMouseOver) return;
            }
            var posts = App.WeiboReceiver.WeiboPosts;
            _closeButtonClicked = false;
            if (posts.Count == 0) 
            {
                // While the settings window is open the popup is not hidden, but it is still
                // marked as not shown.
                if (App.SettingWindow == null) HideStoryboard.Begin();
                _isShow = false;
            }
            else
            {
                // The queue is first-in first-out: the head is shown, then removed. With a flow
                // time of 5 seconds, the next post appears on the first tick at or after that
                // point, so within 2 seconds of it.
                var post = posts[0];
                if (!_isShow)
                {
                    PopupStoryboard.Begin();
                    _isShow = true;
                }
                ShowAPost(post);
                posts.Remove(post);
                _updateTimePoint = DateTime.Now + TimeSpan.FromSeconds(App.Settings.PopupFlowTime);
            }
        }

        public void ShowAPost(SeldeBex.Metadata.StatusMetadata post)
        {
            // Each new post starts with the favourite icon off, since _shownPost now refers to a
            // different post.
            ChangeFavIconState(false);
            _shownPost = post;
            UserNameTextBlock.Text = post.User.ScreenName;
            if (!string.IsNullOrEmpty(post.User.ProfileImageUrl))
                UserHeadImage.Source = new BitmapImage(new Uri(post.User.ProfileImageUrl, UriKind.RelativeOrAbsolute));
            GotoWeiboAction.Path =
                $"http://api.weibo.com/2/statuses/go?uid={post.User.Id}&id={post.Id}";

            // The profile page button is shown only when a profile path exists; otherwise it is
            // hidden.
            if (!string.IsNullOrEmpty(post.User.ProfileUrl))
            {
                UserWeiboPageButton.Visibility = Visibility.Visible;
                GotoUserWeiboPageAction.Path = $"http://www.weibo.com/{post.User.ProfileUrl}";
            }
            else
            {
                UserWeiboPageButton.Visibility = Visibility.Hidden;
            }
            OriginPostControl.DisplayNewPost(post);
            // Only an exactly empty URL hides the blog button.
            if (post.User.Url != string.Empty)
            {
                GotoBlogAction.Path = post.User.Url;
                UserBlogButton.Visibility = Visibility.Visible;
            }
            else
            {
                UserBlogButton.Visibility = Visibility.Hidden;
            }
            // The repost area needs both the retweeted status and its author; the early return
            // leaves RepostControl showing nothing new.
            if ((post.RetweetedStatus == null) || (post.RetweetedStatus.User == null))
            {
                RepostBorder.Visibility = Visibility.Hidden;
                return;
            }
            RepostBorder.Visibility = Visibility.Visible;
            RepostUserNameTextBlock.Text = post.RetweetedStatus.User.ScreenName;
            RepostControl.DisplayNewPost(post.RetweetedStatus);
        }
    }
}
