/*
 * Wraps Weibo REST endpoints around a stored app key, secret, callback URL and access token,
 * covering the OAuth code exchange, the token check, the authorize URL, user lookup, timelines,
 * posting, comments, favourites and emotions. Each method builds a URL from ApiBaseUrl or
 * UploadApiBaseUrl and passes it, with alternating parameter name and value arguments, to static
 * helpers on Swap that return typed metadata. AccessToken is shared state that the caller must
 * set, through the constructor or the property, before calling the methods that send it. Some
 * failures return a metadata object carrying only ErrorMessage without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SeldeBex.Metadata;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace SeldeBex
{
    public class WeiboApp
    {
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        /// <summary>
        /// Nothing in this class assigns it after construction, so a token obtained from
        /// ReadAccessTokenByAuthorizationCodeAsync has to be copied here by the caller.
        /// </summary>
        public string AccessToken { get; set; }
        public string CallbackUrl { get; set; }
        /// <summary>
        /// API与上传API的基地址，默认为微博自己的
        /// </summary>
        public string ApiBaseUrl { get; set; } = "https://api.weibo.com";
        /// <summary>
        /// Multipart image posts go to this host instead of ApiBaseUrl, so both must be changed
        /// together when pointing at another server.
        /// </summary>
        public string UploadApiBaseUrl { get; set; } = "https://upload.api.weibo.com";

        readonly System.Globalization.CultureInfo _ic = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// 初始化应用实例
        /// </summary>
        /// <param name="appKey"></param>
        /// <param name="appSecret"></param>
        /// <param name="callbackUrl"></param>
        public WeiboApp(string appKey, string appSecret, string callbackUrl, string accessToken = null)
        {
            AppKey = appKey;
            AppSecret = appSecret;
            CallbackUrl = callbackUrl;
            AccessToken = accessToken;
        }

        /// <summary>
        /// 通过授权码获得Access Token
        /// </summary>
        /// <param name="authorizationCode"></param>
        /// <returns></returns>
        public async Task<AccessTokenMetadata> ReadAccessTokenByAuthorizationCodeAsync(string authorizationCode)
        {
            // Arguments after the URL are read in pairs (name, value), so adding a parameter means
            // adding both items in that order.
            return await Swap.GetMetadataViaHttpPostAsync<AccessTokenMetadata>(ApiBaseUrl + "/oauth2/access_token",
                "client_id", AppKey,
                "client_secret", AppSecret,
                "grant_type", "authorization_code",
                "code", authorizationCode,
                "redirect_uri", CallbackUrl);
        }

        /// <summary>
        /// 检查Access Token是否有效
        /// </summary>
        /// <returns></returns>
        public async Task<TokenInfoMetadata> VerifyAccessTokenValidAsync()
        {
            // A null or empty token skips the request entirely and yields a result whose only
            // content is ErrorMessage, so callers should check that field rather than expect a
            // server reply.
            if (string.IsNullOrEmpty(AccessToken))
            {
                return new TokenInfoMetadata { ErrorMessage = "Token is null" };
            }
            return await Swap.GetMetadataViaHttpPostAsync<TokenInfoMetadata>(ApiBaseUrl + "/oauth2/get_token_info",
                "access_token", AccessToken);
        }

        /// <summary>
        /// 字符串形式的授权网址，需要在WebBrowser的Navigating上组织跳转到非授权回调页的操作。
        /// </summary>
        /// <returns></returns>
        public string GetAuthorizeUrl()
        {
            // The key and callback URL are inserted as they are, with no encoding, so they must
            // already be valid in a query string.
            return string.Format("{0}?client_id={1}&redirect_uri={2}&response_type=code", ApiBaseUrl + "/oauth2/authorize", AppKey, CallbackUrl);
        }

        /// <summary>
        /// 通过用户ID获取用户信息
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public async Task<UserMetadata> UserReadInfoByUid(string uid)
        {
            // Sends the current AccessToken as a query parameter, so a stale or missing token
            // surfaces only as whatever the server and Swap return.
            return await Swap.GetMetadataViaHttpGetAsync<UserMetadata>(ApiBaseUrl + "/2/users/show.json",
                "access_token", AccessToken,
                "uid", uid);
        }

        /// <summary>
        /// 按类型获取微博(注意：公共微博类型只能获取前150条！)
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<StatusCollectionMetadata> StatusReadTimelineAsync(TimelineType type = TimelineType.Friends, long? sinceId = null, long? maxId = null, int? count = null, int? page = null, StatusType? feature = null)
        {
            string url;
            // Home and User have no case of their own and reach the default branch, which requests
            // the same friends timeline as Friends.
            switch (type)
            {
                case TimelineType.Friends:
                    url = ApiBaseUrl + "/2/statuses/friends_timeline.json";
                    break;
                case TimelineType.Public:
                    url = ApiBaseUrl + "/2/statuses/public_timeline.json";
                    // For the public timeline the paging and filter arguments are cleared, so only
                    // access_token and count are passed with values; for example, page 3 with
                    // Public still sends page as null.
                    sinceId = null;
                    maxId = null;
                    page = null;
                    feature = null;
                    break;
                default:
                    url = ApiBaseUrl + "/2/statuses/friends_timeline.json";
                    break;
            }
            // Optional values go out as nullable types, and feature is cast to its enum's
            // underlying int, so a StatusType value travels as a number rather than as its name.
            return await Swap.GetMetadataViaHttpGetAsync<StatusCollectionMetadata>(url,
                "access_token", AccessToken,
                "since_id", sinceId,
                "max_id", maxId,
                "count", count,
                "page", page,
                "feature", (feature == null) ? null : (int?)feature);
        }

        /// <summary>
        /// 发布文本或图片微博
        /// </summary>
        /// <param name="postText"></param>
        /// <param name="imgPath"></param>
        /// <returns></returns>
        public async Task<StatusMetadata> StatusWriteAsync(string postText, string imgPath = null)
        {
            // Without an image path, the text is posted as a plain form to ApiBaseUrl; with one,
            // the request goes through the upload host instead.
            if (imgPath == null)
            {
                return await Swap.GetMetadataViaHttpPostAsync<StatusMetadata>(ApiBaseUrl + "/2/statuses/update.json",
                "access_token", AccessToken,
                "status", postText);
            }
            else
            {
                // A missing file is reported through ErrorMessage before any read or request is
                // made.
                if (!File.Exists(imgPath))
                {
                    return new StatusMetadata { ErrorMessage = "Photo file does not exist." };
                }
                var info = new FileInfo(imgPath);
                // Oversized files are rejected by byte length alone, before the content is read or
                // encoded.
                if (info.Length > 5227520L)
                {
                    return new StatusMetadata { ErrorMessage = "Photo is too large." };
                }
                // The whole file is read and converted to Base64 text, which is then sent as the
                // pic field.
                string fileBase64 = await Swap.FileEncodeAsync(imgPath);
                // Only this branch URL-encodes the status text before handing it to the complex
                // POST helper; the text-only branch passes it unchanged.
                var array = new object[] { "access_token", AccessToken,
                                           "status", Swap.UrlEncode(postText),
                                            "pic", fileBase64 };
                return await Swap.GetMetadataViaHttpPostComplexAsync<StatusMetadata>(UploadApiBaseUrl + "/2/statuses/upload.json",
                    array);
            }
        }

        /// <summary>
        /// 按微博ID获取单条微博的评论
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sinceId"></param>
        /// <param name="maxId"></param>
        /// <param name="count"></param>
        /// <param name="page"></param>
        public async Task<CommentCollectionMetadata> CommentsReadById(long id, long? sinceId, long? maxId, int? count, int? page)
        {
            // The status id is required, while sinceId, maxId, count and page are nullable and go
            // out as they are given.
            return await Swap.GetMetadataViaHttpGetAsync<CommentCollectionMetadata>(ApiBaseUrl + "/2/comments/show.json",
                "access_token", AccessToken,
                "id", id,
                "since_id", sinceId,
                "max_id", maxId,
                "count", count,
                "page", page);
        }

        /// <summary>
        /// 添加指定ID的微博到收藏中
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<StatusMetadata> FavouriteAddAsync(string id)
        {
            // Create and destroy take the same arguments and return StatusMetadata; they differ
            // only in the endpoint path.
            return await Swap.GetMetadataViaHttpPostAsync<StatusMetadata>(ApiBaseUrl + "/2/favorites/create.json",
                "access_token", AccessToken,
                "id", id);
        }

        /// <summary>
        /// 脱收藏指定ID的微博
        /// </summary>
        /// <param name="id"></param>
        public async Task<StatusMetadata> FavouriteDeleteAsync(string id)
        {
            return await Swap.GetMetadataViaHttpPostAsync<StatusMetadata>(ApiBaseUrl + "/2/favorites/destroy.json",
                "access_token", AccessToken,
                "id", id);
        }

        /// <summary>
        /// 获取官方表情
        /// 接口文档：http://open.weibo.com/wiki/2/emotions
        /// </summary>
        /// <param name="type">表情类别</param>
        /// <param name="lang">语言类别</param>
        public async Task<List<EmotionMetadata>> EmotionReadAsync(EmotionsType? type = null, EmotionsLanguage? lang = null)
        {
            // Unlike the other calls, this one fetches raw JSON and deserializes it here, so the
            // response must be a JSON array of emotion objects.
            try
            {
                var json = await Swap.HttpGetWeiboJsonAsync(ApiBaseUrl + "/2/emotions.json",
                    "access_token", AccessToken,
                    "type", type,
                    "language", lang);
                return JsonConvert.DeserializeObject<List<EmotionMetadata>>(json);
            }
            catch (Exception ex)
            {
                // Any failure, whether in the request or in parsing, is written to debug output,
                // and the method returns null rather than throwing, so callers must test for null.
                Debug.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// 表情类别
        /// </summary>
        public enum EmotionsType
        {
            /// <summary>
            /// The lowercase member names match the values this class passes as the type parameter.
            /// </summary>
            face, ani, cartoon
        }

        public enum TimelineType
        {
            /// <summary>
            /// Only Friends and Public have their own branch in StatusReadTimelineAsync.
            /// </summary>
            Friends, Home, User, Public
        }

        /// <summary>
        /// 语言类别
        /// </summary>
        public enum EmotionsLanguage
        {
            /// <summary>
            /// The member name is what is passed as the language parameter.
            /// </summary>
            cnname, twname
        }
    }
}
