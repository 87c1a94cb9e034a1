/*
 * Static helpers for calling an HTTP API with parameters given as flat key/value pairs. Three
 * senders build a query string, a URL-encoded form or a multipart form from the pairs and return
 * the response body. Each sender has a generic wrapper that deserializes the body into a
 * BaseMetadata subtype. On any failure the wrapper returns a fresh instance carrying the exception
 * instead of throwing. The other helpers parse the API's creation-time text, build a status link,
 * percent-encode text, and turn a file into a string that the multipart sender converts back to
 * the original bytes.
 */
using SeldeBex.Metadata;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SeldeBex
{
    public class Swap
    {
        /// <summary>
        /// 传入参数进行Http Get异步请求
        /// </summary>
        /// <param name="api">api url</param>
        /// <param name="paras">paras 如 "key1","value1","key2","value2"</param>
        /// <returns></returns>
        public static async Task<string> HttpGetWeiboJsonAsync(string api, params object[] paras)
        {
            // Pairs are read with even indexes as keys and odd indexes as values, so an odd count
            // would leave a key without a value.
            if (paras.Count() % 2 != 0) throw new Exception("paras error");
            string url = string.Empty;
            for (int i = 0; i < paras.Count() / 2; i++)
            {
                // A pair is dropped when its value is null, renders as empty text, or renders as
                // the literal text "null"; the key is never checked.
                if (paras[i * 2 + 1] == null || string.IsNullOrEmpty(paras[i * 2 + 1].ToString()) || paras[i * 2 + 1].ToString() == "null")
                {
                    continue;
                }
                // The first kept pair starts with '?' and later ones with '&', because the
                // separator depends on whether url is still empty: ("a",1,"b",null,"c","z") gives
                // "?a=1&c=z". Keys and values go in exactly as ToString renders them.
                url += string.Format("{2}{0}={1}", paras[i * 2], paras[i * 2 + 1], url.Length > 0 ? "&" : "?");
            }
            using (var http = new HttpClient())
            {
                // GetStringAsync throws on a non-success status code, and the metadata wrapper
                // turns that into the Exception field.
                return await http.GetStringAsync(api + url);
            }
        }
        /// <summary>
        /// 传入参数进行Http Get异步请求 并且返回衍生自BaseMetadata的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="api"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static async Task<T> GetMetadataViaHttpGetAsync<T>(string api,params object[] paras) where T: BaseMetadata, new()
        {
            try
            {
                string str = await HttpGetWeiboJsonAsync(api, paras);
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch(Exception exc)
            {
                // Every failure lands here as a new T with Exception set, so callers test
                // Exception rather than catch. This covers an odd pair count, a network error, a
                // non-success status or unreadable JSON. The odd-count throw is caught too,
                // because it surfaces through the awaited task.
                var t = new T();
                t.Exception = exc;
                return t;
            }
        }
        /// <summary>
        /// 传入参数进行Http Post异步请求
        /// </summary>
        /// <param name="api"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static async Task<string> HttpPostWeiboJsonAsync(string api, params object[] paras)
        {
            if (paras.Count() % 2 != 0) throw new Exception("paras error");
            List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < paras.Count() / 2; i++)
            {
                // The same skip rule as the GET path applies, so an empty or "null" value never
                // reaches the form.
                if (paras[i * 2 + 1] == null || string.IsNullOrEmpty(paras[i * 2 + 1].ToString()) || paras[i * 2 + 1].ToString() == "null")
                {
                    continue;
                }
                paramList.Add(new KeyValuePair<string, string>(paras[i * 2].ToString(), paras[i * 2 + 1].ToString()));
            }
            using (var http = new HttpClient())
            {
                // Unlike the GET path, the status code is not checked, so an error response's body
                // is returned and handed to the deserializer.
                var ret = await http.PostAsync(api, new FormUrlEncodedContent(paramList));
                return await ret.Content.ReadAsStringAsync();
            }
        }
        /// <summary>
        /// 传入参数进行Http Post异步请求 并且返回衍生自BaseMetadata的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="api"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static async Task<T> GetMetadataViaHttpPostAsync<T>(string api, params object[] paras) where T : BaseMetadata, new()
        {
            try
            {
                string str = await HttpPostWeiboJsonAsync(api, paras);
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception exc)
            {
                // Failure handling matches the GET wrapper, but an HTTP error status only ends up
                // here if its body cannot be deserialized into T.
                var t = new T();
                t.Exception = exc;
                return t;
            }
        }
        /// <summary>
        /// 传入参数进行Http Post(带表单的复杂Post)异步请求
        /// </summary>
        /// <param name="api"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static async Task<string> PostWeiboJsonComplexAsync(string api, params object[] paras)
        {
            if (paras.Count() % 2 != 0) throw new Exception("paras error");
            var frament = new MultipartFormDataContent();
            for (int i = 0; i < paras.Count() / 2; i++)
            {
                // Only null values are skipped here; empty text and the text "null" are still sent
                // as parts.
                if (paras[i * 2 + 1] == null)
                {
                    continue;
                }
                // 值按ISO-8859-1还原成字节(FileEncodeAsync得到的图片串即文件本身)，pic作为文件部分
                var name = paras[i * 2].ToString();
                var content = new ByteArrayContent(Encoding.GetEncoding("iso-8859-1").GetBytes(paras[i * 2 + 1].ToString()));
                if (name == "pic") frament.Add(content, name, name);
                else frament.Add(content, name);
            }
            using (var http = new HttpClient())
            {
                // As with the form POST, an error status does not throw, and its body is returned
                // as is.
                var response = await http.PostAsync(api, frament);
                return await response.Content.ReadAsStringAsync();
            }
        }
        /// <summary>
        /// 传入参数进行Http Post(带表单的复杂Post)异步请求 并且返回衍生自BaseMetadata的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="api"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static async Task<T> GetMetadataViaHttpPostComplexAsync<T>(string api, params object[] paras) where T : BaseMetadata, new()
        {
            try
            {
                string str = await PostWeiboJsonComplexAsync(api, paras);
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception exc)
            {
                var t = new T();
                t.Exception = exc;
                return t;
            }
        }
        /// <summary>
        /// 从Weibo给定格式的创建时间来获取System.DateTime类型的时间,如"Mon Apr 01 21:00:05 +0800 2013"
        /// </summary>
        /// <param name="dateString">微博的时间</param>
        /// <returns>DateTime</returns>
        public static DateTime GetTimeFromCreatAt(string dateString)
        {
            //Fri Apr 26 18:09:12 +0800 2013
            return DateTime.ParseExact(dateString, "ddd MMM dd HH:mm:ss zzz yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// 由微博本身的id和用户id来获取其URL
        /// </summary>
        /// <param name="weiboid">weibo微博的id</param>
        /// <param name="userid">weibo用户的id</param>
        /// <returns></returns>
        public static string GetUrlFromId(string weiboid, string userid)
        {
            // userid fills uid and weiboid fills id, the reverse of the parameter order.
            return string.Format("http://api.weibo.com/2/statuses/go?uid={0}&id={1}", userid, weiboid);
        }
        /// <summary>
        /// Url化字符串
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string UrlEncode(string str)
        {
            StringBuilder sb = new StringBuilder();

            byte[] byStr = Encoding.UTF8.GetBytes(str);

            foreach (byte b in byStr)
            {
                // Every UTF-8 byte is escaped, including letters and digits, in lowercase hex
                // padded to two digits. For example, "a" becomes "%61", "é" becomes "%c3%a9", and
                // byte 0x0A becomes "%0a".
                sb.Append("%" + Convert.ToString(b, 16).PadLeft(2, '0'));
            }
            return (sb.ToString());
        }
        /// <summary>
        /// 将文件转换成指定的字符串
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static async Task<string> FileEncodeAsync(string path)
        {
            // A missing file yields null, which PostWeiboJsonComplexAsync treats as a pair to
            // skip.
            if (!System.IO.File.Exists(path)) return null;
            // The blocking read runs on the thread pool, so the caller's thread is not held while
            // the file loads.
            return await Task.Run(() => {
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // ISO-8859-1 maps each byte 0–255 to the char with the same code, so the string
                // has exactly as many chars as the file has bytes. For example, bytes 0xFF 0xD8
                // become U+00FF U+00D8.
                return Encoding.GetEncoding("iso-8859-1").GetString(bytes);
            });
        }
    }
}
