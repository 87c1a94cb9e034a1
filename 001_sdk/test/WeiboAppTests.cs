/*
 * Exercises WeiboApp end to end against a local HTTP server that WeiboApiServer builds from
 * data.json. Each test gets its own server and client through IAsyncLifetime. Signing in follows
 * the browser flow: the authorize address redirects to the callback with a code, and the code is
 * exchanged for the token that later calls carry. Outcomes are judged through IsSuccess,
 * ErrorMessage and Exception on the returned metadata, not through thrown exceptions.
 */
using Microsoft.AspNetCore.Builder;
using SeldeBex;
using WeiboApi;
using Xunit;

namespace SeldeBex.Tests
{
    /// <summary>
    /// WeiboApp 对本机上的微博 API 替身(stubs/WeiboApi，数据为其 data.json)
    /// </summary>
    public class WeiboAppTests : IAsyncLifetime
    {
        private WebApplication _server;
        private WeiboApp _app;

        public async Task InitializeAsync()
        {
            _server = WeiboApiServer.Create(Path.Combine(AppContext.BaseDirectory, "data.json"));
            await _server.StartAsync();
            // Read after StartAsync, once the server is listening, so the address it bound is
            // known.
            var url = _server.Urls.First();
            // Both API base addresses and the callback point at the local server, so the authorize
            // redirect can be caught without leaving the machine.
            _app = new WeiboApp("key", "secret", url + "/authok.php") { ApiBaseUrl = url, UploadApiBaseUrl = url };
        }

        /// <summary>
        /// Shuts the server down after each test.
        /// </summary>
        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>
        /// 如 WeiboAuthWindow：打开授权网址，从回调页的跳转里取 code 换 Access Token
        /// </summary>
        private async Task<string> AuthorizationCodeAsync()
        {
            // Redirects are turned off so the redirect response itself comes back and its Location
            // header can be read instead of being followed.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var response = await http.GetAsync(_app.GetAuthorizeUrl());
            var callback = response.Headers.Location;
            Assert.Equal("/authok.php", callback.LocalPath);
            // Splitting on '=' takes whatever follows the first one, so the callback query must
            // carry the code as its only parameter.
            return callback.Query.Split('=')[1];
        }

        /// <summary>
        /// Signs in through the code exchange and puts the token on the client for the calls that
        /// follow.
        /// </summary>
        private async Task LogonAsync()
        {
            var token = await _app.ReadAccessTokenByAuthorizationCodeAsync(await AuthorizationCodeAsync());
            _app.AccessToken = token.Token;
        }

        [Fact]
        public async Task LogonGivesATokenOfTheSignedInUser()
        {
            var token = await _app.ReadAccessTokenByAuthorizationCodeAsync(await AuthorizationCodeAsync());
            Assert.True(token.IsSuccess);
            _app.AccessToken = token.Token;
            var info = await _app.VerifyAccessTokenValidAsync();
            Assert.True(info.IsSuccess);
            // The token belongs to uid 1001, the signed-in user, not to 1002, whose profile other
            // tests read.
            Assert.Equal("1001", info.Uid);
        }

        [Fact]
        public async Task ReadsAUser()
        {
            await LogonAsync();
            var user = await _app.UserReadInfoByUid("1002");
            Assert.Equal("小明", user.ScreenName);
            Assert.Equal("http://blog.example/xiaoming", user.Url);
        }

        [Fact]
        public async Task FriendsTimelineHoldsTheFolloweesNewestFirstSinceAnId()
        {
            await LogonAsync();
            var timeline = await _app.StatusReadTimelineAsync();
            // The friends timeline comes newest first and leaves out 3003, which the public
            // timeline includes; its first entry is a repost whose nested status carries its own
            // author.
            Assert.Equal(new[] { "3004", "3002", "3001" }, timeline.Statuses.Select(s => s.Id));
            Assert.Equal("小明", timeline.Statuses[0].RetweetedStatus.User.ScreenName);

            // sinceId 3001 keeps only the newer 3004 and 3002, and count 1 then keeps the newest
            // of them, 3004.
            var newer = await _app.StatusReadTimelineAsync(sinceId: 3001, count: 1);
            Assert.Equal("3004", Assert.Single(newer.Statuses).Id);
            // Filtering to originals drops 3004, the repost.
            var original = await _app.StatusReadTimelineAsync(feature: Metadata.StatusType.Original);
            Assert.Equal(new[] { "3002", "3001" }, original.Statuses.Select(s => s.Id));
        }

        [Fact]
        public async Task PublicTimelineHoldsEveryoneAndIgnoresPaging()
        {
            await LogonAsync();
            // All four statuses come back despite sinceId 3003 and page 2, so those arguments have
            // no effect on the public timeline here.
            var timeline = await _app.StatusReadTimelineAsync(WeiboApp.TimelineType.Public, sinceId: 3003, page: 2);
            Assert.Equal(new[] { "3004", "3003", "3002", "3001" }, timeline.Statuses.Select(s => s.Id));
        }

        [Fact]
        public async Task PostsText()
        {
            await LogonAsync();
            // An '&' would split a naively built form body, so getting the text back intact shows
            // it was encoded.
            var status = await _app.StatusWriteAsync("今天天气不错 & 心情好");
            Assert.Equal("今天天气不错 & 心情好", status.Text);
            var timeline = await _app.StatusReadTimelineAsync();
            // The new status heads the author's own friends timeline.
            Assert.Equal(status.Id, timeline.Statuses[0].Id);
        }

        [Fact]
        public async Task PostsAPictureWhoseBytesComeBack()
        {
            await LogonAsync();
            // i * 7 wraps at 256 when cast to byte, giving varied non-text content; for example i
            // = 37 gives 259, stored as 3.
            var bytes = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
            var path = Path.GetTempFileName();
            await File.WriteAllBytesAsync(path, bytes);

            var status = await _app.StatusWriteAsync("图片 & 文字", path);
            File.Delete(path);
            Assert.True(status.IsSuccess);
            Assert.Equal("图片 & 文字", status.Text);
            // The original address must equal the thumbnail address with /thumbnail/ replaced by
            // /large/, matching PictureUrlMetadata.LargePic.
            Assert.Equal(status.OriginalPictureUrl, Assert.Single(status.PicUrls).LargePic);
            using var http = new HttpClient();
            // Downloading the original picture must return exactly the uploaded bytes.
            Assert.Equal(bytes, await http.GetByteArrayAsync(status.OriginalPictureUrl));
        }

        [Fact]
        public async Task ReadsAStatusComments()
        {
            await LogonAsync();
            var comments = await _app.CommentsReadById(3002, null, null, null, null);
            Assert.True(comments.IsSuccess);
            // Comments come back in the server's order, and each author is read through the nested
            // user.
            Assert.Equal(new[] { "收藏了", "写得好" }, comments.Comments.Select(c => c.Text));
            Assert.Equal("小红", comments.Comments[1].User.ScreenName);
        }

        [Fact]
        public async Task AddsAndRemovesAFavouriteOnce()
        {
            await LogonAsync();
            Assert.True((await _app.FavouriteAddAsync("3002")).IsSuccess);
            // A second add of the same status is refused.
            Assert.False((await _app.FavouriteAddAsync("3002")).IsSuccess);
            var removed = await _app.FavouriteDeleteAsync("3002");
            // Deleting returns the status that was unfavourited.
            Assert.Equal("3002", removed.Id);
            // Deleting again fails with an error message, since the favourite is already gone.
            Assert.NotNull((await _app.FavouriteDeleteAsync("3002")).ErrorMessage);
        }

        [Fact]
        public async Task ReadsEmotionsByType()
        {
            await LogonAsync();
            // Without a type argument two phrases come back, while the ani type yields one
            // different emotion.
            Assert.Equal(new[] { "[哈哈]", "[心]" }, (await _app.EmotionReadAsync()).Select(e => e.Phrase));
            var ani = await _app.EmotionReadAsync(WeiboApp.EmotionsType.ani);
            Assert.Equal("http://img.example/ani/rabbit.gif", Assert.Single(ani).Url);
        }

        [Fact]
        public async Task AnEmptyTokenIsNotSent()
        {
            // No LogonAsync here, so AccessToken is unset and the call reports "Token is null"
            // rather than a server error.
            var info = await _app.VerifyAccessTokenValidAsync();
            Assert.Equal("Token is null", info.ErrorMessage);
            Assert.False(info.IsSuccess);
        }

        [Fact]
        public async Task ARefusedTokenFailsEveryKindOfCall()
        {
            _app.AccessToken = "refused";
            // The server rejects the token "refused", and each call kind shows it differently:
            // verification gives the server's error text, the timeline carries an
            // HttpRequestException, and EmotionReadAsync returns null.
            Assert.Equal("invalid_access_token", (await _app.VerifyAccessTokenValidAsync()).ErrorMessage);
            var timeline = await _app.StatusReadTimelineAsync();
            Assert.IsType<HttpRequestException>(timeline.Exception);
            Assert.False(timeline.IsSuccess);
            Assert.Null(await _app.EmotionReadAsync());
        }

        [Fact]
        public async Task AnUnknownOrUsedCodeGivesNoToken()
        {
            // An unknown code gives invalid_grant; a real code works once and fails when reused.
            Assert.Equal("invalid_grant", (await _app.ReadAccessTokenByAuthorizationCodeAsync("unknown")).ErrorMessage);
            var code = await AuthorizationCodeAsync();
            Assert.True((await _app.ReadAccessTokenByAuthorizationCodeAsync(code)).IsSuccess);
            Assert.False((await _app.ReadAccessTokenByAuthorizationCodeAsync(code)).IsSuccess);
        }

        [Fact]
        public async Task APictureThatIsMissingOrTooLargeIsNotSent()
        {
            await LogonAsync();
            // A fresh GUID name in the temp folder gives a path that does not exist.
            var missing = await _app.StatusWriteAsync("无图", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.Equal("Photo file does not exist.", missing.ErrorMessage);

            var path = Path.GetTempFileName();
            // A file of this size must be refused as too large.
            await File.WriteAllBytesAsync(path, new byte[5227521]);
            var large = await _app.StatusWriteAsync("大图", path);
            File.Delete(path);
            Assert.Equal("Photo is too large.", large.ErrorMessage);
            // Still the four public statuses the data starts with, so neither refused post reached
            // the server.
            Assert.Equal(4, (await _app.StatusReadTimelineAsync(WeiboApp.TimelineType.Public)).Statuses.Count);
        }
    }
}
