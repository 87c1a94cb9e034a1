// Stand-in for the WpfAnimatedGif package, which is not served here. ImageBehavior.AnimatedSource shows
// its image in an Image and, where the image is a GIF of several frames, plays the frames in a loop.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty =
            DependencyProperty.RegisterAttached("AnimatedSource", typeof(ImageSource), typeof(ImageBehavior),
                new PropertyMetadata(null, OnAnimatedSourceChanged));

        public static ImageSource GetAnimatedSource(Image image) => (ImageSource)image.GetValue(AnimatedSourceProperty);

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)d;
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = e.NewValue as ImageSource;
            var decoder = (e.NewValue as BitmapFrame)?.Decoder;
            var uri = (e.NewValue as BitmapImage)?.UriSource;
            if (decoder == null && uri != null && uri.IsAbsoluteUri)
                decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder != null) Play(image, decoder);
        }

        private static void Play(Image image, BitmapDecoder decoder)
        {
            if (decoder.IsDownloading)
            {
                decoder.DownloadCompleted += (sender, args) => Play(image, decoder);
                return;
            }
            if (decoder.Frames.Count < 2 || (decoder.Frames[0].Metadata as BitmapMetadata)?.Format != "gif") return;

            // 每一帧画在前一帧之上，按帧的 Delay(百分之一秒) 排成循环播放的关键帧
            var first = decoder.Frames[0];
            // This always loops forever, whereas WpfAnimatedGif by default follows the GIF's own
            // repeat count and offers a RepeatBehavior attached property to set it.
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            ImageSource previous = null;
            foreach (var frame in decoder.Frames)
            {
                var metadata = (BitmapMetadata)frame.Metadata;
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    // Each frame is drawn over the last one whatever its disposal method, whereas
                    // WpfAnimatedGif honours the GIF's disposal methods, such as restoring the
                    // background.
                    if (previous != null) context.DrawImage(previous, new Rect(0, 0, first.PixelWidth, first.PixelHeight));
                    context.DrawImage(frame, new Rect(Query(metadata, "/imgdesc/Left"), Query(metadata, "/imgdesc/Top"), frame.PixelWidth, frame.PixelHeight));
                }
                var bitmap = new RenderTargetBitmap(first.PixelWidth, first.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(bitmap, KeyTime.FromTimeSpan(time)));
                var delay = Query(metadata, "/grctlext/Delay");
                time += TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100);
                previous = bitmap;
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        private static int Query(BitmapMetadata metadata, string query) => metadata.GetQuery(query) is ushort value ? value : 0;
    }
}
