/*
 * Shows a status's pictures full size, with wheel zoom and wrap-around left/right paging through
 * the status's picture list. The window registers itself as the app-wide instance when it is built
 * and clears that registration when it closes. Setting Status resets the view, loads the original
 * picture and shows the navigation only for multi-picture statuses. Images load asynchronously,
 * with a percentage shown while they download.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SeldeBex.Metadata;
using WpfAnimatedGif;

namespace WeiboPopup.Wpf
{
    /// <summary>
    /// LargeImageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LargeImageWindow
    {
        /// <summary>
        /// Cumulative scale factor, multiplied on every wheel step; it is not reset when the status
        /// changes.
        /// </summary>
        private double _zoom = 1;
        /// <summary>
        /// Index into PicUrls for paging; the first picture shown comes from OriginalPictureUrl, so
        /// the first Right press goes to index 1.
        /// </summary>
        private int _picIndex;
        private StatusMetadata _status;
        public LargeImageWindow()
        {
            InitializeComponent();
            App.LargeImageWindow = this;
            LargeImage.PreviewMouseWheel += LargeImageOnMouseWheel;
            Closed += (sender, args) => App.LargeImageWindow = null;
            LeftButton.Click += (sender, args) =>
            {
                --_picIndex;
                // Wraps to the last picture: with 3 pictures, going left from 0 gives -1, which
                // becomes 2.
                if (_picIndex < 0) _picIndex = _status.PicUrls.Count - 1;
                SetImage(_status.PicUrls[_picIndex].LargePic);
            };
            RightButton.Click += (sender, args) =>
            {
                ++_picIndex;
                if (_picIndex >= _status.PicUrls.Count) _picIndex = 0;
                SetImage(_status.PicUrls[_picIndex].LargePic);
            };
            InitializeDisplay();
        }

        private void LargeImageOnMouseWheel(object sender, MouseWheelEventArgs mouseWheelEventArgs)
        {
            // A notch of +120 multiplies the zoom by 1.12 and -120 by 0.88, so zoom changes
            // geometrically and never reaches zero.
            _zoom *= 1 + (mouseWheelEventArgs.Delta / 1000.0);
            var position = mouseWheelEventArgs.GetPosition(LargeImage);
            // Centering the transform on the pointer keeps the spot under the mouse roughly fixed
            // while scaling.
            LargeImageScaleTransform.CenterX = position.X;
            LargeImageScaleTransform.CenterY = position.Y;
            LargeImageScaleTransform.ScaleX = _zoom;
            LargeImageScaleTransform.ScaleY = _zoom;
        }

        public void InitializeDisplay()
        {
            ProgessTextBlock.Visibility = Visibility.Hidden;
            NavigationGrid.Visibility = Visibility.Hidden;
            LargeImage.Source = null;
            _picIndex = 0;
        }

        public StatusMetadata Status
        {
            get { return _status; }
            set
            {
                InitializeDisplay();
                _status = value;
                // Without a full-size picture the window stays blank, with the navigation hidden
                // by InitializeDisplay.
                if (string.IsNullOrEmpty(_status.OriginalPictureUrl)) return;
                SetImage(_status.OriginalPictureUrl);
                if (_status.PicUrls!=null && _status.PicUrls.Count > 1)
                {
                    NavigationGrid.Visibility = Visibility.Visible;
                }
            }
        }

        public void SetImage(string url)
        {
            // The URI must be absolute; Source is assigned at once, and the handlers below update
            // the view as the download proceeds.
            var image = new BitmapImage(new Uri(url, UriKind.Absolute));
            LargeImage.Source = image;
            image.DownloadCompleted += (sender, args) =>
            {
                // Reassigning through WpfAnimatedGif after the download lets GIFs animate, and the
                // progress text is hidden once loading ends.
                ImageBehavior.SetAnimatedSource(LargeImage, image);
                ProgessTextBlock.Visibility = Visibility.Hidden;
            };
            image.DownloadProgress += (sender, args) =>
            {
                ProgessTextBlock.Visibility = Visibility.Visible;
                // Progress is reported as a whole percentage from 0 to 100.
                ProgessTextBlock.Text = $"{args.Progress}%";
            };
        }
    }
}
