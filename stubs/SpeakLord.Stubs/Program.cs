// Stand-in server, for tests and tries on this machine only. It answers like the OpenAI-compatible
// speech-to-text and chat services (/audio/transcriptions, /chat/completions, /models, /health),
// like the local llama.cpp `llama-server` and whisper.cpp `whisper-server`, and like the file hosts
// (update server, local-AI catalog and downloads, speaker models). Every answer is computed from
// the request (see Answers.cs); nothing is canned.
//
// Run:  dotnet run --project stubs/SpeakLord.Stubs -- --port 0 --files /tmp/site
// Options: --host H (127.0.0.1)  --port N (8080; 0 = free port)  --files DIR  -m|--model PATH
//          --models a,b  --inference-path P  --list-devices; any other flag (with or without a
//          value, e.g. -ngl 99, --device none, -c 8192, -t 4, -ng, --mmproj X) is ignored.
// On start it prints "listening on http://HOST:PORT", then one line per request.
//
// Standing in for llama-server.exe / whisper-server.exe on Linux: a test writes a shell script at
// that path and marks it executable (chmod +x); such scripts are never committed:
//     #!/bin/sh
//     exec dotnet "<path>/SpeakLord.Stubs.dll" "$@"
// In-process: `var app = await StubServer.StartAsync(args); var url = StubServer.UrlOf(app);`
// and `await app.StopAsync()` when done (a test project references this csproj).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace SpeakLord.Stubs;

/// <summary>Command-line options, in the stand-in's own form and the real servers' form.</summary>
public sealed class StubOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8080;
    public string? Files { get; set; }
    public string? Model { get; set; }
    public List<string> Models { get; } = [];
    public string? InferencePath { get; set; }
    public bool ListDevices { get; set; }

    public static StubOptions Parse(string[] args)
    {
        var o = new StubOptions();
        for (int i = 0; i < args.Length; i++)
        {
            var (name, inline) = args[i].Split('=', 2) is [var n, var v] && n.StartsWith("--") ? (n, v) : (args[i], null);
            // Takes the option's value: "--x=v" or the next argument if that is not itself a flag.
            string? Value() => inline ?? (i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i] : null);
            switch (name)
            {
                case "--host": o.Host = Value() ?? o.Host; break;
                case "--port": o.Port = int.Parse(Value() ?? "8080"); break;
                case "--files": o.Files = Value(); break;
                case "-m": case "--model": o.Model = Value(); break;
                case "--models": o.Models.AddRange((Value() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                case "--inference-path": o.InferencePath = Value(); break;
                case "--list-devices": o.ListDevices = true; break;
                default: if (name.StartsWith('-')) Value(); break; // unknown flag: ignore it and any value
            }
        }
        return o;
    }
}

public static class StubServer
{
    private static readonly JsonSerializerOptions Pretty = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Starts the stand-in with the given arguments and returns the running app. A model
    /// given with -m that does not exist throws <see cref="FileNotFoundException"/>.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var options = StubOptions.Parse(args);
        if (options.Model is { } model && !File.Exists(model))
            throw new FileNotFoundException($"error: failed to load model '{model}': file not found", model);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.WebHost.UseUrls($"http://{options.Host}:{options.Port}");
        var app = builder.Build();

        // Model names asked for so far; /models lists them when no model was given on the command line.
        var asked = new List<string>();
        app.Run(async ctx =>
        {
            try { await HandleAsync(ctx, options, asked); }
            catch (Exception ex) when (!ctx.Response.HasStarted)
            {
                await Json(ctx, 400, Error("Stub: Anfrage nicht lesbar: " + ex.Message));
            }
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        });
        await app.StartAsync();
        Console.WriteLine("listening on " + UrlOf(app));
        return app;
    }

    /// <summary>The bound address, e.g. "http://127.0.0.1:41234" (the real port when started with 0).</summary>
    public static string UrlOf(WebApplication app) => app.Urls.First().TrimEnd('/');

    private static async Task HandleAsync(HttpContext ctx, StubOptions options, List<string> asked)
    {
        var req = ctx.Request;
        var path = req.Path.Value ?? "/";
        bool get = HttpMethods.IsGet(req.Method) || HttpMethods.IsHead(req.Method), post = HttpMethods.IsPost(req.Method);
        bool transcribe = post && (path.EndsWith("/audio/transcriptions") || path == options.InferencePath);
        bool chat = post && path.EndsWith("/chat/completions");
        bool models = get && path.EndsWith("/models");

        if (get && (path == "/health" || path.EndsWith("/health")))
        {
            await Json(ctx, 200, new JsonObject { ["status"] = "ok" });
            return;
        }
        if (transcribe || chat || models)
        {
            // Errors on demand: a key containing "invalid" is refused on every API route.
            var key = req.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer ") ? auth[7..] : req.Headers["x-api-key"].ToString();
            if (key.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            {
                await Json(ctx, 401, Error("Incorrect API key provided."));
                return;
            }
        }
        if (models)
        {
            var names = new List<string>(options.Models);
            if (options.Model is { } m) names.Insert(0, m.Split('/', '\\')[^1]);
            if (names.Count == 0) lock (asked) names.AddRange(asked);
            var data = new JsonArray(names.Distinct().Select(n => (JsonNode)new JsonObject { ["id"] = n, ["object"] = "model", ["owned_by"] = "stub" }).ToArray());
            await Json(ctx, 200, new JsonObject { ["object"] = "list", ["data"] = data });
            return;
        }
        if (transcribe)
        {
            var form = await req.ReadFormAsync(ctx.RequestAborted);
            var model = form["model"].ToString();
            if (await Refused(ctx, model, asked)) return;
            var file = form.Files.GetFile("file") ?? throw new InvalidOperationException("Feld 'file' fehlt.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ctx.RequestAborted);
            var audio = Audio.Analyze(buffer.ToArray(), Path.GetExtension(file.FileName).TrimStart('.'));
            var format = form["response_format"].ToString();
            if (format is "text")
            {
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync(audio.Text);
                return;
            }
            var language = form["language"].ToString() is { Length: > 0 } l ? l : "de";
            await Json(ctx, 200, format == "verbose_json" ? audio.ToVerboseJson(language) : new JsonObject { ["text"] = audio.Text });
            return;
        }
        if (chat)
        {
            var body = await JsonNode.ParseAsync(req.Body, cancellationToken: ctx.RequestAborted) as JsonObject
                ?? throw new InvalidOperationException("JSON-Objekt erwartet.");
            var model = body["model"]?.ToString() ?? "";
            if (await Refused(ctx, model, asked)) return;
            var (content, promptChars) = Chat.Answer(body);
            int promptTokens = Math.Max(1, (promptChars + 3) / 4), completionTokens = (content.Length + 3) / 4;
            var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
            await Json(ctx, 200, new JsonObject
            {
                ["id"] = "chatcmpl-stub-" + Guid.NewGuid().ToString("N")[..12], ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }),
                ["usage"] = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens },
            });
            return;
        }
        if (get && options.Files is { } root && ResolveFile(root, path) is { } local)
        {
            var type = Path.GetExtension(local).ToLowerInvariant() switch
            {
                ".json" => "application/json",
                ".txt" or ".md" => "text/plain; charset=utf-8",
                _ => "application/octet-stream",
            };
            await Results.File(local, type, enableRangeProcessing: true).ExecuteAsync(ctx);
            return;
        }
        // Unknown route or missing file: 404 with an empty body, like a server without that route.
        ctx.Response.StatusCode = 404;
    }

    /// <summary>Records the model and answers the error a "status-NNN" model asks for.</summary>
    private static async Task<bool> Refused(HttpContext ctx, string model, List<string> asked)
    {
        if (model.Length > 0) lock (asked) if (!asked.Contains(model)) asked.Add(model);
        if (!model.StartsWith("status-") || !int.TryParse(model[7..], out var status) || status is < 100 or > 599)
            return false;
        if (status == 429) ctx.Response.Headers.RetryAfter = "1";
        await Json(ctx, status, Error($"Stub: Modell {model} antwortet mit {status}."));
        return true;
    }

    /// <summary>A path inside the served folder, or null if it is missing or would leave the folder.</summary>
    private static string? ResolveFile(string root, string requestPath)
    {
        var full = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(full, Uri.UnescapeDataString(requestPath).TrimStart('/')));
        bool inside = candidate.StartsWith(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        return inside && File.Exists(candidate) ? candidate : null;
    }

    private static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message } };

    private static async Task Json(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(body.ToJsonString(Pretty));
    }
}

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (StubOptions.Parse(args).ListDevices)
        {
            // This machine has no GPU: only a header line, which LocalAiDevice.Parse skips.
            Console.WriteLine("Available devices:");
            return 0;
        }
        try
        {
            var app = await StubServer.StartAsync(args);
            await app.WaitForShutdownAsync();
            return 0;
        }
        catch (FileNotFoundException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
