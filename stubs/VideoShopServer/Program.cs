// Stand-in for the videoshop server: the player API under api/player/1.0/, the NCSI page and the media (progressive
// files with HEAD and byte ranges, Smooth Streaming manifests and fragments, one asset PlayReady-protected).
// Every answer is made from data.json and the request; media bytes are generated from their path.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

var data = JsonSerializer.Deserialize<ShopData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var tokens = new ConcurrentDictionary<string, User>();
var devices = new ConcurrentDictionary<string, HashSet<string>>();
var current = new ConcurrentDictionary<string, string>();
var media = data.Media.ToDictionary(m => m.Key, m => Bytes(m.Key, m.Value));

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var api = app.MapGroup("/api/player/1.0");

string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/";
User UserOf(HttpRequest r) => tokens.TryGetValue(r.Headers["x-auth-token"].ToString(), out var u) ? u : null;
Video Find(string id) => data.Videos.FirstOrDefault(v => v.Id == id);

object Item(HttpRequest r, Video v)
{
	var b = Base(r);
	var stream = v.Movie != null ? b + v.Movie : v.Smooth != null ? $"{b}media/{v.Id}.ism/manifest" : null;
	var subtitles = (v.Subtitles ?? new()).Select(s => new { Lang = s.Key, Url = b + s.Value });
	return new { v.Id, v.Title, PosterUrl = v.Poster == null ? null : b + v.Poster, Versions = new[] { new { StreamingUri = stream, Subtitles = subtitles } } };
}

api.MapGet("/config", (HttpRequest r) => new { PlayerLogo = Base(r) + data.Config.PlayerLogo, PrerollUrl = Base(r) + data.Config.PrerollUrl, data.Config.PrerollRequired });
api.MapGet("/localization/{lang}", (string lang) => data.Texts.TryGetValue(lang, out var t) ? Results.Json(t) : Results.NotFound());
api.MapGet("/catalog", (HttpRequest r) => new { Catalog = new { Videos = data.Videos.Select(v => Item(r, v)) } });
api.MapGet("/catalog/video/{id}", (HttpRequest r, string id) =>
	Find(id) is { } v ? Results.Json(new { Catalog = new { Videos = new[] { Item(r, v) } } }) : Results.NotFound());

api.MapPost("/login", (HttpRequest r) =>
{
	var user = data.Users.FirstOrDefault(u => u.Email == r.Headers["x-auth-user"] && u.Password == r.Headers["x-auth-key"]);
	if (user == null)
		return Results.Unauthorized();
	var token = Guid.NewGuid().ToString("N");
	tokens[token] = user;
	return Results.Json(new { Token = token });
});
api.MapPost("/logout", (HttpRequest r) => tokens.TryRemove(r.Headers["x-auth-token"].ToString(), out _) ? Results.Json(new { }) : Results.Unauthorized());
api.MapGet("/user", (HttpRequest r) => UserOf(r) is { } u ? Results.Json(new { u.Username, u.Email }) : Results.Unauthorized());

api.MapGet("/videos", (HttpContext c, string device_id) =>
{
	var user = UserOf(c.Request);
	if (user == null)
		return Results.Unauthorized();
	var known = devices.GetOrAdd(user.Email, _ => new HashSet<string>());
	lock (known)
	{
		if (!known.Contains(device_id) && known.Count >= user.DeviceLimit)
		{
			c.Response.Headers["X-Message"] = "error_too_many_devices";
			return Results.Json(new { Error = new { Code = 401 } }, statusCode: 401);
		}
		known.Add(device_id);
	}
	return Results.Json(new { Videos = user.Videos.Select(Find).Select(v => Item(c.Request, v)) });
});
api.MapGet("/videos/current", (HttpRequest r) =>
	UserOf(r) is not { } u ? Results.Unauthorized() : current.TryGetValue(u.Email, out var id) ? Results.Json(Item(r, Find(id))) : Results.NotFound());
api.MapGet("/videos/{id}/suggested", (string id) =>
	Find(id) is { } v ? Results.Json(new { Videos = (v.Suggested ?? new()).Select(Find).Select(s => new { s.Id, s.Title }) }) : Results.NotFound());
api.MapGet("/videos/{id}/token/{kind}", (HttpRequest r, string id, string kind) =>
{
	var user = UserOf(r);
	if (user == null || Find(id) == null || !user.Videos.Contains(id))
		return Results.Unauthorized();
	Console.WriteLine($"token {kind} {id} {user.Email}");
	return Results.Json(new { Token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{kind}:{id}:{user.Email}:{Guid.NewGuid():N}")) });
});
api.MapGet("/playlists", (HttpRequest r) => UserOf(r) == null ? Results.Unauthorized() : Results.Json(new { data.Playlists }));
api.MapPost("/trace/{**action}", async (HttpRequest r, string action) =>
{
	var user = UserOf(r);
	if (user == null)
		return Results.Unauthorized();
	var form = await r.ReadFormAsync();
	if (action == "start")
		current[user.Email] = form["id"];
	Console.WriteLine($"trace {action} {form["id"]} {form["timecode"]} {user.Email}");
	return Results.Json(new { });
});

app.MapGet("/ncsi.txt", () => Results.Text("Microsoft NCSI"));
app.MapMethods("/media/{**path}", new[] { "GET", "HEAD" }, async (HttpContext c, string path) =>
{
	var bytes = media.GetValueOrDefault("media/" + path) ?? Smooth(Base(c.Request), path);
	if (bytes == null)
	{
		c.Response.StatusCode = 404;
		return;
	}
	long from = 0, to = bytes.Length - 1;
	var range = c.Request.Headers.Range.ToString();
	if (range.StartsWith("bytes="))
	{
		var ends = range.Substring(6).Split('-');
		from = long.Parse(ends[0]);
		to = ends[1].Length > 0 ? Math.Min(long.Parse(ends[1]), to) : to;
		if (from > to)
		{
			c.Response.StatusCode = 416;
			return;
		}
		c.Response.StatusCode = 206;
		c.Response.Headers.ContentRange = $"bytes {from}-{to}/{bytes.Length}";
	}
	c.Response.ContentType = path.EndsWith("manifest") ? "text/xml" : "application/octet-stream";
	c.Response.ContentLength = to - from + 1;
	if (HttpMethods.IsHead(c.Request.Method))
		return;
	for (var offset = from; offset <= to; offset += 65536)
	{
		await c.Response.Body.WriteAsync(bytes.AsMemory((int)offset, (int)Math.Min(65536, to - offset + 1)));
		await c.Response.Body.FlushAsync();
		await Task.Delay(30);
	}
});

app.Run();

byte[] Smooth(string baseUri, string path)
{
	var parts = path.Split('/');
	var video = data.Videos.FirstOrDefault(v => v.Smooth != null && parts[0] == v.Id + ".ism");
	if (video == null)
		return null;
	if (parts.Length == 2 && parts[1] == "manifest")
		return Encoding.UTF8.GetBytes(Manifest(baseUri, video));
	var fragment = System.Text.RegularExpressions.Regex.Match(path, @"^[^/]+/QualityLevels\((\d+)\)/Fragments\((video|audio)=(\d+)\)$");
	var known = fragment.Success && (fragment.Groups[2].Value == "video" ? new[] { "800000", "300000" } : new[] { "64000" }).Contains(fragment.Groups[1].Value);
	var time = known ? long.Parse(fragment.Groups[3].Value) : -1;
	return time >= 0 && time % 20000000 == 0 && time / 20000000 < video.Smooth.Fragments ? Bytes(path, 8192) : null;
}

string Manifest(string baseUri, Video video)
{
	var chunks = string.Concat(Enumerable.Repeat("<c d=\"20000000\"/>", video.Smooth.Fragments));
	var protection = "";
	if (video.Smooth.Kid != null)
	{
		var kid = Convert.ToBase64String(Guid.Parse(video.Smooth.Kid).ToByteArray());
		var wrm = Encoding.Unicode.GetBytes("<WRMHEADER xmlns=\"http://schemas.microsoft.com/DRM/2007/03/PlayReadyHeader\" version=\"4.0.0.0\"><DATA><PROTECTINFO><KEYLEN>16</KEYLEN><ALGID>AESCTR</ALGID></PROTECTINFO>"
			+ $"<KID>{kid}</KID><LA_URL>{baseUri}license</LA_URL></DATA></WRMHEADER>");
		var pro = new MemoryStream();
		var writer = new BinaryWriter(pro);
		writer.Write(10 + wrm.Length);
		writer.Write((short)1);
		writer.Write((short)1);
		writer.Write((short)wrm.Length);
		writer.Write(wrm);
		protection = $"<Protection><ProtectionHeader SystemID=\"9a04f079-9840-4286-ab92-e65be0885f95\">{Convert.ToBase64String(pro.ToArray())}</ProtectionHeader></Protection>";
	}
	return $"<?xml version=\"1.0\" encoding=\"utf-8\"?><SmoothStreamingMedia MajorVersion=\"2\" MinorVersion=\"0\" Duration=\"{20000000L * video.Smooth.Fragments}\">"
		+ $"<StreamIndex Type=\"video\" Name=\"video\" Chunks=\"{video.Smooth.Fragments}\" QualityLevels=\"2\" Url=\"QualityLevels({{bitrate}})/Fragments(video={{start time}})\">"
		+ $"<QualityLevel Index=\"0\" Bitrate=\"800000\" FourCC=\"H264\" MaxWidth=\"1280\" MaxHeight=\"720\"/><QualityLevel Index=\"1\" Bitrate=\"300000\" FourCC=\"H264\" MaxWidth=\"640\" MaxHeight=\"360\"/>{chunks}</StreamIndex>"
		+ $"<StreamIndex Type=\"audio\" Name=\"audio\" Chunks=\"{video.Smooth.Fragments}\" QualityLevels=\"1\" Url=\"QualityLevels({{bitrate}})/Fragments(audio={{start time}})\">"
		+ $"<QualityLevel Index=\"0\" Bitrate=\"64000\" FourCC=\"AACL\"/>{chunks}</StreamIndex>{protection}</SmoothStreamingMedia>";
}

static byte[] Bytes(string path, int size)
{
	var bytes = new byte[size];
	new Random(path.Aggregate(17, (h, ch) => h * 31 + ch)).NextBytes(bytes);
	return bytes;
}

record ShopData(ConfigData Config, Dictionary<string, Dictionary<string, string>> Texts, Dictionary<string, int> Media, List<Video> Videos, List<User> Users, List<Playlist> Playlists);
record ConfigData(string PlayerLogo, string PrerollUrl, bool PrerollRequired);
record Video(string Id, string Title, string Movie, string Poster, Dictionary<string, string> Subtitles, List<string> Suggested, SmoothData Smooth);
record SmoothData(int Fragments, string Kid);
record User(string Email, string Password, string Username, int DeviceLimit, List<string> Videos);
record Playlist(int Id, string Name, List<string> Videos);
