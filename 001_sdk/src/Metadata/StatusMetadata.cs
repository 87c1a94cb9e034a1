/*
 * Maps one status from JSON, with its author, an optional nested status of the same type for a
 * repost, and its picture addresses. PictureUrlMetadata keeps one thumbnail address per picture
 * and derives the large address from it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class StatusMetadata : BaseMetadata
    {
        [JsonProperty("id")]
        public string Id { get; internal set; }

        [JsonProperty("text")]
        public string Text { get; internal set; }

        [JsonProperty("user")]
        public UserMetadata User { get; internal set; }

        /// <summary>
        /// Holds the reposted status, nested with its own user and picture fields.
        /// </summary>
        [JsonProperty("retweeted_status")]
        public StatusMetadata RetweetedStatus { get; internal set; }

        [JsonProperty("thumbnail_pic")]
        public string ThumbnailPictureUrl { get; internal set; }

        [JsonProperty("original_pic")]
        public string OriginalPictureUrl { get; internal set; }

        /// <summary>
        /// One entry per attached picture; the upload test expects OriginalPictureUrl to equal the
        /// LargePic of the only entry when one picture is posted.
        /// </summary>
        [JsonProperty("pic_urls")]
        public List<PictureUrlMetadata> PicUrls { get; internal set; }
    }

    public class PictureUrlMetadata
    {
        [JsonProperty("thumbnail_pic")]
        public string ThumbnailPic { get; internal set; }

        /// <summary>
        /// 微博只列出每张图的缩略图地址，大图地址把其中的 /thumbnail/ 换成 /large/
        /// </summary>
        public string LargePic => ThumbnailPic?.Replace("/thumbnail/", "/large/");
    }
}
