// SeldeBex 示例：给出微博 API 的地址(如 stubs/WeiboApi 替身的)，若再给一张图片就发图片微博
//     dotnet run --project 001_sdk/example -- http://127.0.0.1:5080 [picture]
using SeldeBex;

var url = args[0];
var app = new WeiboApp("key", "secret", url + "/authok.php") { ApiBaseUrl = url, UploadApiBaseUrl = url };

// 同 WeiboAuthWindow：授权页跳转到回调页时，取其中的 code 换 Access Token
using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
// Redirects are not followed, so the authorize response's Location header, which is the callback
// URL carrying the code, can be read directly.
var callback = (await http.GetAsync(app.GetAuthorizeUrl())).Headers.Location;
// This takes the text after the query's first '='. For "?code=abc" it gives "abc", so it holds
// only while code is the query's sole parameter.
var token = await app.ReadAccessTokenByAuthorizationCodeAsync(callback.Query.Split('=')[1]);
app.AccessToken = token.Token;
var info = await app.VerifyAccessTokenValidAsync();
var user = await app.UserReadInfoByUid(info.Uid);
Console.WriteLine($"logon: {user.ScreenName} (uid {info.Uid}) {info.ErrorMessage}{info.Exception?.Message}");

// The picture path is optional. Without args[1], null is passed in its place.
var posted = await app.StatusWriteAsync("SeldeBex 示例发的微博", args.Length > 1 ? args[1] : null);
Console.WriteLine($"post: {posted.Id} {posted.Text} {posted.OriginalPictureUrl}{posted.ErrorMessage}");

var timeline = await app.StatusReadTimelineAsync();
// A null Statuses list is treated as empty, so nothing is printed.
foreach (var status in timeline.Statuses ?? new())
    Console.WriteLine($"timeline: {status.Id} {status.User.ScreenName}: {status.Text}");

// A null Statuses list passes a null id. Otherwise the last listed status is favourited.
var favourite = await app.FavouriteAddAsync(timeline.Statuses?.Last().Id);
Console.WriteLine($"favourite: {favourite.Id} {(favourite.IsSuccess ? "added" : favourite.ErrorMessage)}");

foreach (var status in timeline.Statuses ?? new())
{
    var comments = await app.CommentsReadById(long.Parse(status.Id), null, null, null, null);
    Console.WriteLine($"comments on {status.Id}: {string.Join(" | ", comments.Comments?.Select(c => $"{c.User.ScreenName}: {c.Text}") ?? [])}");
}

var emotions = await app.EmotionReadAsync();
Console.WriteLine($"emotions: {string.Join(" ", emotions?.Select(e => e.Phrase) ?? [])}");
