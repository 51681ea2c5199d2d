// Stand-in for the Compute engine, the HTTP server that WorkerShell's EngineProcess starts and talks
// to. It serves the calls EngineProcess makes, on real folders; sign-in is only read from
// COMPUTE_USER_EMAIL.
using System.Net;
using System.Reflection;
using System.Text.Json;

var host = Environment.GetEnvironmentVariable("ENGINE_HOST");
var listener = new HttpListener();
try
{
    listener.Prefixes.Add($"http://{host}/");
    listener.Start();
}
catch (Exception e) when (e is HttpListenerException or ArgumentException)
{
    Console.Error.WriteLine($"Cannot listen on {host}: {e.Message}");
    return 1;
}

var logDir = Directory.CreateDirectory(Environment.GetEnvironmentVariable("COMPUTE_LOG_DIR") ?? "logs").FullName;
var log = Path.Combine(logDir, $"session-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
var collection = Directory.CreateDirectory("collection").FullName;

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    File.AppendAllText(log, $"{DateTime.Now:O} {request.HttpMethod} {request.Url!.AbsolutePath}{Environment.NewLine}");

    int status;
    object? body;
    try
    {
        (status, body) = Answer(request);
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException)
    {
        (status, body) = (400, null);
    }

    context.Response.StatusCode = status;
    if (body is not null)
    {
        context.Response.ContentType = "application/json";
        JsonSerializer.Serialize(context.Response.OutputStream, body);
    }
    context.Response.Close();
}

(int, object?) Answer(HttpListenerRequest request)
{
    switch ($"{request.HttpMethod} {request.Url!.AbsolutePath}")
    {
        case "GET /health":
            return (200, new
            {
                environment = Environment.GetEnvironmentVariable("COMPUTE_ENVIRONMENT") ?? "local",
                compute_version = Assembly.GetEntryAssembly()!.GetName().Version!.ToString()
            });
        case "GET /local/collection/active":
            return Active();
        case "POST /local/collection/active":
            var path = Read(request, "collection_path");
            if (!Directory.Exists(path))
                return (404, null);
            collection = Path.GetFullPath(path);
            return Active();
        case "POST /local/collection/new":
            path = Read(request, "collection_path");
            if (string.IsNullOrEmpty(path) || Path.Exists(path))
                return (409, null);
            collection = Directory.CreateDirectory(path).FullName;
            return Active();
        case "POST /local/apps":
            var title = Read(request, "app_title");
            if (string.IsNullOrEmpty(title))
                return (400, null);
            Directory.CreateDirectory(Path.Combine(collection, title));
            return Active();
        case "GET /whoami":
            var email = Environment.GetEnvironmentVariable("COMPUTE_USER_EMAIL");
            return (200, email is null
                ? new { authenticated = false }
                : new { authenticated = true, user_email = email });
        default:
            return (404, null);
    }
}

(int, object?) Active() => (200, new { active_collection_path = collection });

static string? Read(HttpListenerRequest request, string name)
{
    using var document = JsonDocument.Parse(request.InputStream);
    return document.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
}
