/*
 * Builds a storyboard that grows an element's Height from zero to a target value; the caller must
 * begin it.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace WeiboPopup.Classes
{
    public class Anime
    {
        public static Storyboard EasyHeightAnime(FrameworkElement element, double toValue)
        {
            var sb = new Storyboard();
            var animation =
                new DoubleAnimationUsingKeyFrames
                {
                    KeyFrames =
                    {
                        new EasingDoubleKeyFrame
                        {
                            // Height is set to 0 at the start, then eases along a cubic curve to
                            // toValue at 200 ms.
                            KeyTime = TimeSpan.FromMilliseconds(0),
                            Value = 0
                        },
                        new EasingDoubleKeyFrame
                        {
                            KeyTime = TimeSpan.FromMilliseconds(200),
                            Value = toValue,
                            EasingFunction = new CubicEase()
                        }
                    }
                };
            Storyboard.SetTargetProperty(animation, new PropertyPath(FrameworkElement.HeightProperty));
            // FillBehavior.Stop makes Height fall back to its non-animated value when the 200 ms
            // end, so the element's own Height or layout decides the final size.
            sb.FillBehavior = FillBehavior.Stop;
            Storyboard.SetTarget(animation, element);

            sb.Children.Add(animation);
            return sb;
        }
    }
}
