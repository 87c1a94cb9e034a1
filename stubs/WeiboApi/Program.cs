// Stand-in for the Weibo API (api.weibo.com and upload.api.weibo.com), which cannot be reached from here.
// An ASP.NET Core minimal API on 127.0.0.1 that answers the calls SeldeBex's WeiboApp makes, with Weibo's
// JSON field names, from state in memory that a data file fills (users, whom each follows, statuses,
// comments, emotions) and that the calls change. OAuth is a plain sign-in stand-in: /oauth2/authorize
// signs in the data's first user at once. Errors come as Weibo gives them: HTTP 400 with error,
// error_code and request.
//
//     dotnet run --project stubs/WeiboApi [-- DATA_FILE [PORT]]     (by default data.json beside it, port 5080)
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeiboApi;

public static class WeiboApiServer
{
    public static void Main(string[] args)
    {
        var app = Create(args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "data.json"),
            args.Length > 1 ? int.Parse(args[1]) : 5080);
        app.Start();
        Console.WriteLine($"Weibo API stand-in on {app.Urls.First()}");
        app.WaitForShutdown();
    }

    /// <summary>The stand-in on http://127.0.0.1:port (0: any free port), its state read from dataFile.</summary>
    public static WebApplication Create(string dataFile, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var state = JsonSerializer.Deserialize<WeiboState>(File.ReadAllText(dataFile),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

        app.MapGet("/oauth2/authorize", (HttpRequest req) =>
        {
            lock (state) return Results.Redirect($"{req.Query["redirect_uri"]}?code={state.IssueCode()}");
        });
        Api(app, state, "POST", "/oauth2/access_token", call => state.Token(call.Required("code")), false);
        // create_at is the time of this call and expire_in is the fixed ExpiresIn, however old the
        // token is. Weibo reports the token's creation time and its remaining seconds.
        Api(app, state, "POST", "/oauth2/get_token_info", call => new JsonObject
        {
            ["uid"] = state.Uid(call.Get("access_token")),
            ["create_at"] = DateTimeOffset.Now.ToUnixTimeSeconds(),
            ["expire_in"] = WeiboState.ExpiresIn
        }, false);
        // Only uid is read, so a lookup by screen_name, which Weibo also accepts, looks up uid 0
        // and fails with error 20003.
        Api(app, state, "GET", "/2/users/show.json", call => state.UserJson(state.User(call.Long("uid") ?? 0)));
        Api(app, state, "GET", "/2/statuses/friends_timeline.json", call =>
        {
            var follows = state.User(call.Uid).Follows;
            var feature = call.Long("feature") ?? 0;
            // Only feature 0, 1 and 2 filter as Weibo does. Other values, such as Weibo's 3 for
            // video or 4 for music, match no status and give an empty list.
            var statuses = state.Statuses.Where(s => (s.User == call.Uid || follows.Contains(s.User))
                && (feature == 0 || feature == 1 && s.RetweetedStatus == null || feature == 2 && s.Pictures.Count > 0));
            return new JsonObject { ["statuses"] = new JsonArray(call.Page(statuses, s => s.Id).Select(s => state.StatusJson(s, call)).ToArray()) };
        });
        // Only count is read here, so page and Weibo's other parameters for this call are ignored.
        Api(app, state, "GET", "/2/statuses/public_timeline.json", call => new JsonObject
        {
            ["statuses"] = new JsonArray(state.Statuses.OrderByDescending(s => s.Id).Take((int)(call.Long("count") ?? 20))
                .Select(s => state.StatusJson(s, call)).ToArray())
        });
        Api(app, state, "POST", "/2/statuses/update.json", call =>
            state.StatusJson(state.Post(call.Uid, call.Required("status")), call));
        Api(app, state, "POST", "/2/statuses/upload.json", call =>
        {
            var pic = call.Files?.GetFile("pic") ?? throw new WeiboError(10016, "miss required parameter (pic)");
            using var bytes = new MemoryStream();
            pic.CopyTo(bytes);
            var status = state.Post(call.Uid, Uri.UnescapeDataString(call.Required("status")));
            status.Pictures.Add(bytes.ToArray());
            return state.StatusJson(status, call);
        });
        Api(app, state, "GET", "/2/comments/show.json", call =>
        {
            var status = state.Status(call.Long("id"));
            var comments = state.Comments.Where(c => c.Status == status.Id);
            return new JsonObject { ["comments"] = new JsonArray(call.Page(comments, c => c.Id).Select(c => new JsonObject
            {
                ["id"] = c.Id, ["idstr"] = c.Id.ToString(), ["created_at"] = c.CreatedAt, ["text"] = c.Text,
                ["user"] = state.UserJson(state.User(c.User))
            }).ToArray()) };
        });
        Api(app, state, "POST", "/2/favorites/create.json", call =>
        {
            var status = state.Status(call.Long("id"));
            if (!state.Favourites.Add((call.Uid, status.Id))) throw new WeiboError(20704, "this status has been collected!");
            return state.StatusJson(status, call);
        });
        Api(app, state, "POST", "/2/favorites/destroy.json", call =>
        {
            var status = state.Status(call.Long("id"));
            if (!state.Favourites.Remove((call.Uid, status.Id))) throw new WeiboError(20705, "this status has not been collected!");
            return state.StatusJson(status, call);
        });
        Api(app, state, "GET", "/2/emotions.json", call =>
        {
            var type = call.Get("type") ?? "face";
            return new JsonArray(state.Emotions.Where(e => e.Type == type)
                .Select(e => new JsonObject { ["phrase"] = e.Phrase, ["type"] = e.Type, ["url"] = e.Url }).ToArray());
        });
        // 上传的图片：thumbnail、large 两种尺寸都给原图
        app.MapGet("/{size}/{name}", (string size, string name) =>
        {
            var picture = name.Split('-');
            lock (state)
            {
                var status = state.Statuses.FirstOrDefault(s => s.Id.ToString() == picture[0]);
                return size is "thumbnail" or "large" && status != null && picture.Length == 2
                    && int.TryParse(picture[1], out var i) && i >= 0 && i < status.Pictures.Count
                    ? Results.Bytes(status.Pictures[i], "image/jpeg")
                    : Results.NotFound();
            }
        });
        return app;
    }

    /// <summary>Maps one call: reads its parameters, checks its token where it needs one, answers Weibo's errors.</summary>
    private static void Api(WebApplication app, WeiboState state, string method, string path, Func<Call, JsonNode> answer, bool needsToken = true)
    {
        app.MapMethods(path, new[] { method }, async (HttpRequest req) =>
        {
            var call = new Call(req, req.HasFormContentType ? await req.ReadFormAsync() : null);
            try
            {
                lock (state)
                {
                    if (needsToken) call.Uid = state.Uid(call.Get("access_token"));
                    return Results.Content(answer(call).ToJsonString(), "application/json");
                }
            }
            catch (WeiboError e)
            {
                var error = new JsonObject { ["error"] = e.Message, ["error_code"] = e.Code, ["request"] = req.Path.Value };
                return Results.Content(error.ToJsonString(), "application/json", statusCode: 400);
            }
        });
    }
}

public class WeiboError(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>One request: its parameters from the query and the form, its files, and whose token it bears.</summary>
public class Call(HttpRequest req, IFormCollection form)
{
    public long Uid { get; set; }
    public IFormFileCollection Files => form?.Files;
    public string Host => $"{req.Scheme}://{req.Host}";

    public string Get(string name)
    {
        var value = form != null && form.ContainsKey(name) ? form[name].ToString() : req.Query[name].ToString();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public string Required(string name) => Get(name) ?? throw new WeiboError(10016, $"miss required parameter ({name})");

    public long? Long(string name)
    {
        var value = Get(name);
        if (value == null) return null;
        return long.TryParse(value, out var number) ? number : throw new WeiboError(10017, $"parameter ({name})'s value invalid");
    }

    /// <summary>Newest first: since_id (newer than), max_id (no newer than), count and page.</summary>
    public IEnumerable<T> Page<T>(IEnumerable<T> items, Func<T, long> id)
    {
        long sinceId = Long("since_id") ?? 0, maxId = Long("max_id") ?? long.MaxValue, count = Long("count") ?? 20, page = Long("page") ?? 1;
        return items.Where(item => id(item) > sinceId && id(item) <= maxId)
            .OrderByDescending(id).Skip((int)((page - 1) * count)).Take((int)count);
    }
}

public class WeiboState
{
    public const long ExpiresIn = 157679999;

    public List<User> Users { get; set; } = new();
    public List<Status> Statuses { get; set; } = new();
    public List<Comment> Comments { get; set; } = new();
    public List<Emotion> Emotions { get; set; } = new();
    public HashSet<(long Uid, long Status)> Favourites { get; } = new();
    private readonly Dictionary<string, long> _codes = new(), _tokens = new();

    public string IssueCode()
    {
        var code = Guid.NewGuid().ToString("N");
        _codes[code] = Users[0].Id;
        return code;
    }

    public JsonObject Token(string code)
    {
        if (!_codes.Remove(code, out var uid)) throw new WeiboError(21325, "invalid_grant");
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = uid;
        return new JsonObject { ["access_token"] = token, ["expires_in"] = ExpiresIn, ["uid"] = uid.ToString() };
    }

    public long Uid(string token) =>
        token != null && _tokens.TryGetValue(token, out var uid) ? uid : throw new WeiboError(21332, "invalid_access_token");

    public User User(long uid) => Users.FirstOrDefault(u => u.Id == uid) ?? throw new WeiboError(20003, "User does not exists!");

    public Status Status(long? id) => Statuses.FirstOrDefault(s => s.Id == id) ?? throw new WeiboError(20101, "target weibo does not exist!");

    public Status Post(long uid, string text)
    {
        var now = DateTimeOffset.Now;
        var status = new Status
        {
            Id = Statuses.Select(s => s.Id).DefaultIfEmpty(3000).Max() + 1, User = uid, Text = text,
            CreatedAt = now.ToString("ddd MMM dd HH:mm:ss ", CultureInfo.InvariantCulture) + now.ToString("zzz").Replace(":", "") + now.ToString(" yyyy")
        };
        Statuses.Add(status);
        return status;
    }

    /// <summary>
    /// Users carry only these fields, while Weibo's also give counts such as followers_count.
    /// </summary>
    public JsonObject UserJson(User user) => new()
    {
        ["id"] = user.Id, ["idstr"] = user.Id.ToString(), ["screen_name"] = user.ScreenName,
        ["profile_image_url"] = user.ProfileImageUrl, ["profile_url"] = user.ProfileUrl, ["url"] = user.Url
    };

    public JsonObject StatusJson(Status status, Call call)
    {
        // Statuses carry only these fields, while Weibo's also have counts such as reposts_count
        // and comments_count.
        var json = new JsonObject
        {
            ["id"] = status.Id, ["idstr"] = status.Id.ToString(), ["created_at"] = status.CreatedAt, ["text"] = status.Text,
            ["favorited"] = Favourites.Contains((call.Uid, status.Id)), ["user"] = UserJson(User(status.User)),
            ["pic_urls"] = new JsonArray(status.Pictures.Select((_, i) => new JsonObject { ["thumbnail_pic"] = $"{call.Host}/thumbnail/{status.Id}-{i}" }).ToArray())
        };
        if (status.Pictures.Count > 0)
        {
            json["thumbnail_pic"] = $"{call.Host}/thumbnail/{status.Id}-0";
            json["original_pic"] = $"{call.Host}/large/{status.Id}-0";
        }
        var retweeted = Statuses.FirstOrDefault(s => s.Id == status.RetweetedStatus);
        if (retweeted != null) json["retweeted_status"] = StatusJson(retweeted, call);
        return json;
    }
}

public class User
{
    public long Id { get; set; }
    public string ScreenName { get; set; }
    public string ProfileImageUrl { get; set; }
    public string ProfileUrl { get; set; }
    public string Url { get; set; }
    public List<long> Follows { get; set; } = new();
}

public class Status
{
    public long Id { get; set; }
    public long User { get; set; }
    public string Text { get; set; }
    public string CreatedAt { get; set; }
    public long? RetweetedStatus { get; set; }
    public List<byte[]> Pictures { get; } = new();
}

public class Comment
{
    public long Id { get; set; }
    public long Status { get; set; }
    public long User { get; set; }
    public string Text { get; set; }
    public string CreatedAt { get; set; }
}

public class Emotion
{
    public string Phrase { get; set; }
    public string Type { get; set; }
    public string Url { get; set; }
}
