// Stand-in for the game's server (lounge.example), for local runs and tests: reports, telemetry, patch notes (DATA/patchnotes.txt) and updates, kept in a data folder.
// Usage: dotnet run --project stubs/LoungeServer -- [--port 5180] [--data ./lounge-data]   (binds 127.0.0.1 only; --port 0 picks a free port)
using System.IO.Compression;
using System.Text;
using System.Text.Json;

int port = 5180;
string data = "lounge-data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = args[i + 1];
    else { Console.Error.WriteLine($"unknown option {args[i]}; usage: --port N --data DIR"); return 2; }
}
data = Path.GetFullPath(data);
string reports = Path.Combine(data, "reports"), telemetry = Path.Combine(data, "telemetry"), updates = Path.Combine(data, "updates");
Directory.CreateDirectory(reports);
Directory.CreateDirectory(telemetry);
Directory.CreateDirectory(updates);
string[] reportFields = { "kind", "install", "version", "where", "system", "seed", "message", "report" };
int counter = 0;
string Stamp() => $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref counter)}";

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// One line per request: method, path, status, and what was stored (if anything).
app.Use(async (ctx, next) =>
{
    await next();
    ctx.Items.TryGetValue("note", out var note);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}{(note != null ? " " + note : "")}");
});

app.MapPost("/api/report", async (HttpContext ctx) =>
{
    byte[] body = await ReadBody(ctx.Request);
    try
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return Bad(ctx, "not a JSON object");
        foreach (var f in reportFields)
            if (!root.TryGetProperty(f, out var v) || v.ValueKind != JsonValueKind.String) return Bad(ctx, $"field '{f}' missing or not a string");
        string kind = root.GetProperty("kind").GetString();
        if (kind != "bug" && kind != "feedback") return Bad(ctx, $"kind '{kind}' is not bug or feedback");
        string path = Path.Combine(reports, $"{Stamp()}-{kind}.json");
        await File.WriteAllBytesAsync(path, body);
        ctx.Items["note"] = $"stored {Path.GetRelativePath(data, path)} ({body.Length} bytes)";
        return Results.Ok();
    }
    catch (JsonException e) { return Bad(ctx, "not JSON: " + e.Message); }
});

app.MapPost("/api/telemetry", async (HttpContext ctx) =>
{
    byte[] body = await ReadBody(ctx.Request);
    if (body.Length < 2 || body[0] != 0x1f || body[1] != 0x8b) return Bad(ctx, "not gzip (no magic bytes)");
    try
    {
        using var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
        await gz.CopyToAsync(Stream.Null);
    }
    catch (InvalidDataException e) { return Bad(ctx, "broken gzip: " + e.Message); }
    string Header(string name) => ctx.Request.Headers[name].FirstOrDefault() ?? "";
    var meta = new Dictionary<string, object>
    {
        ["install"] = Header("X-Install"), ["run"] = Header("X-Run"), ["seq"] = Header("X-Seq"), ["version"] = Header("X-Version"),
        ["bytes"] = body.Length, ["received"] = DateTime.UtcNow.ToString("o"),
    };
    string stem = Path.Combine(telemetry, Stamp());
    await File.WriteAllBytesAsync(stem + ".gz", body);
    await File.WriteAllTextAsync(stem + ".json", JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
    ctx.Items["note"] = $"stored {Path.GetRelativePath(data, stem)}.gz ({body.Length} bytes) + .json run={meta["run"]} seq={meta["seq"]}";
    return Results.Ok();
});

app.MapGet("/patchnotes", () =>
{
    string file = Path.Combine(data, "patchnotes.txt");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "text/plain; charset=utf-8") : Results.NotFound();
});

// The builds on offer: DATA/updates/LeastCount-<version>.zip, by System.Version.
List<(Version v, string name)> Builds() => Directory.EnumerateFiles(updates, "LeastCount-*.zip")
    .Select(Path.GetFileName)
    .Select(n => (ok: Version.TryParse(n["LeastCount-".Length..^".zip".Length], out var v), v, n))
    .Where(t => t.ok).Select(t => (t.v, t.n)).ToList();

app.MapGet("/api/update", (HttpContext ctx) =>
{
    var builds = Builds();
    if (builds.Count == 0) { ctx.Items["note"] = "no builds on offer"; return Results.NoContent(); }
    var best = builds.MaxBy(b => b.v);
    ctx.Items["note"] = $"offered {best.name}";
    return Results.Json(new { version = best.v.ToString(), url = "/updates/" + best.name });
});

app.MapGet("/updates/{name}", (HttpContext ctx, string name) =>
{
    // Only plain file names that are in the folder: the name is looked up, never combined blindly.
    string match = Directory.EnumerateFiles(updates).Select(Path.GetFileName).FirstOrDefault(n => n == name);
    if (match == null) { ctx.Items["note"] = "no such build"; return Results.NotFound(); }
    string path = Path.Combine(updates, match);
    ctx.Items["note"] = $"served {match} ({new FileInfo(path).Length} bytes)";
    return Results.File(path, "application/zip", match);
});

app.Start();
Console.WriteLine($"LoungeServer (stand-in for lounge.example) listening on {string.Join(", ", app.Urls)}, data in {data}");
app.WaitForShutdown();
return 0;

static async Task<byte[]> ReadBody(HttpRequest req)
{
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    return ms.ToArray();
}

static IResult Bad(HttpContext ctx, string why)
{
    ctx.Items["note"] = "rejected: " + why;
    return Results.Text(why + "\n", "text/plain; charset=utf-8", Encoding.UTF8, 400);
}
