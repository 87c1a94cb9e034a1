/*
 * Renders one post into the PostText rich text box as a document with an optional floating
 * thumbnail followed by the post text. The text is XML-escaped, then links and emotion phrases are
 * rewritten as XAML Hyperlink and animated Image elements, and the result is parsed back into a
 * Paragraph. If parsing fails, the plain original text is shown instead. Clicking the thumbnail
 * opens or reuses the shared large image window, and clicking a link opens it through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SeldeBex.Metadata;
using WpfAnimatedGif;

namespace WeiboPopup.Controls
{
    /// <summary>
    /// WeiboTextControl.xaml 的交互逻辑
    /// </summary>
    public partial class WeiboTextControl
    {
        public WeiboTextControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing first makes each call replace the previous post rather than append to it; the
        /// thumbnail paragraph goes in ahead of the text so its floater sits beside the text.
        /// </summary>
        public void DisplayNewPost(StatusMetadata status)
        {
            PostText.Document.Blocks.Clear();
            if (!string.IsNullOrEmpty(status.ThumbnailPictureUrl)) PostText.Document.Blocks.Add(FloatImageParagraph(status));
            PostText.Document.Blocks.Add(FormatPostText(status.Text));
        }

        private Paragraph FormatPostText(string origin)
        {
            var text = origin;
            // Escaping must come before any markup is inserted, so that angle brackets or quotes
            // in the post cannot break the generated XAML; "&" is replaced first so the later
            // entities are not escaped twice.
            text = text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            var regex = new Regex(@"(((f|ht){1}tp://)(&amp;|[-a-zA-Z0-9@:%_\+.~#?//=])+)", RegexOptions.IgnoreCase);
            var text2 = text;
            var matchlist = new List<string>();
            foreach (var item in regex.Matches(text).Cast<Match>().Where(match => !matchlist.Contains(match.Value)))
                matchlist.Add(item.Value);
            foreach (var item in matchlist)
                text2 = text2.Replace(item, $"<Hyperlink NavigateUri=\"{item}\"  TargetName=\"_blank\">{item}</Hyperlink>");
            text = text2;
            if (App.WeiboReceiver.Emotions != null)
            {
                // Aggregate threads the text through every emotion in list order, turning each
                // phrase into a 22×22 animated image whose URL is escaped for use in an attribute.
                text = App.WeiboReceiver.Emotions.Aggregate(text,
                    (current, emotion) =>
                        current.Replace(emotion.Phrase,
                            $"<Image gif:ImageBehavior.AnimatedSource=\"{XamlAttributeValue(emotion.Url)}\" Height=\"22\" Width=\"22\" />"));
            }
            // The root declares the WPF presentation namespace and the gif prefix so XamlReader
            // can resolve Hyperlink, Image and the animated-source attached property.
            text =
                $"<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:gif=\"clr-namespace:WpfAnimatedGif;assembly=WpfAnimatedGif\" xmlns:i=\"http://schemas.microsoft.com/expression/2010/interactivity\" xmlns:ei=\"http://schemas.microsoft.com/expression/2010/interactions\">{text}</Paragraph>";
            Paragraph paragraph = null;
            try
            {
                paragraph = XamlReader.Parse(text) as Paragraph;
                if (paragraph != null)
                {
                    // Only direct inlines of the paragraph are scanned, which is where the
                    // generated Hyperlink elements sit.
                    foreach (var hyperlink in paragraph.Inlines.OfType<Hyperlink>())
                    {
                        hyperlink.Click += HyperlinkOnClick;
                    }
                }
            }
            catch (Exception ex)
            {
                Aid.DebugAid.Log(ex);
            }

            // The fallback also applies when the parsed root is not a Paragraph; it shows the
            // unescaped original text.
            return paragraph ?? new Paragraph(new Run(origin));
        }

        /// <summary>
        /// SecurityElement.Escape escapes the XML special characters and turns null into an empty
        /// string. A leading "{" would be read as a markup extension, so "{abc}" becomes "{}{abc}"
        /// and stays literal text.
        /// </summary>
        private static string XamlAttributeValue(string value)
        {
            var escaped = SecurityElement.Escape(value ?? string.Empty);
            return escaped.StartsWith("{", StringComparison.Ordinal) ? "{}" + escaped : escaped;
        }

        private Paragraph FloatImageParagraph(StatusMetadata status)
        {
            var paragraph = new Paragraph();
            var floater = new Floater
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Width = 120,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)),
                Cursor = Cursors.Hand
            };
            // The click handler is attached only when a full-size picture exists; without one the
            // thumbnail is not clickable.
            if (!string.IsNullOrEmpty(status.OriginalPictureUrl))
                floater.MouseLeftButtonDown += (sender, args) =>
                {
                    // App.LargeImageWindow is set by the window's own constructor and cleared when
                    // it closes, so at most one large image window is reused.
                    var window = App.LargeImageWindow;
                    if (window == null)
                    {
                        window = new Wpf.LargeImageWindow();
                        window.Show();
                        window.Status = status;
                    }
                    else
                    {
                        App.LargeImageWindow.Status = status;
                        App.LargeImageWindow.Activate();
                    }
                };
            // The URI must be absolute, otherwise the Uri constructor throws UriFormatException.
            var bmp = new BitmapImage(new Uri(status.ThumbnailPictureUrl, UriKind.Absolute));
            var image = new Image { Source = bmp, MaxHeight = 120, MaxWidth = 120 };
            var container = new BlockUIContainer
            {
                Child = image
            };
            floater.Blocks.Add(container);
            paragraph.Inlines.Add(floater);

            return paragraph;
        }

        private void HyperlinkOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            var hyperlink = sender as Hyperlink;
            if (hyperlink == null) return;
            Aid.DebugAid.Log(hyperlink.NavigateUri.OriginalString);
            // Process.Start passes the URL to the shell, which opens it with the default handler.
            Process.Start(hyperlink.NavigateUri.OriginalString);
        }
    }
}
