// Stand-in for the Renbelia/Renmevia cloud service that Renbelia.Cloud talks to at HYPERDIAG_API
// (LicenseClient, JobSync, ArtifactClient) and at AccountClient's base URL. The real service cannot be
// had here, so this loopback HTTP server does that service's part for the calls the code makes:
//
//   POST /api/activate                   always 403 {"error": ...}: it never issues a licence token
//   GET  /api/validate                   always 401 {"error": ...}
//   POST /api/sync/job                   (bearer) stores the job body as <folder>/jobs/<ClientRef>.json
//   POST /api/artifacts/reserve          (bearer) stores the reservation, answers a grant with an uploadUrl
//   PUT  /upload/<artifactId>            stores the bytes as <folder>/artifacts/<artifactId>.data
//   POST /api/artifacts/<id>/complete    (bearer) checks the stored bytes against the reservation
//   POST /api/auth/login                 sets the hd_session cookie for the one account it was started with
//   GET  /api/auth/me                    the session's account
//   POST /api/auth/logout                ends the session
//
// Usage: renbelia-cloud-stub [port] [folder] [email password]   (port 0 picks a free one)
// then start the desktop with HYPERDIAG_API=http://127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Renbelia.Stubs.Cloud;

public sealed class CloudStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string? _email;
    private readonly string? _password;
    private readonly ConcurrentDictionary<string, bool> _sessions = new();

    private int _requests;

    public int Port { get; }

    /// <summary>Requests answered since the start.</summary>
    public int RequestCount => _requests;
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public CloudStandIn(int port, string folder, string? email = null, string? password = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _folder = folder;
        _email = email;
        _password = password;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "cloud-data");
        using var server = new CloudStandIn(port, folder, args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
        Console.WriteLine($"Cloud stand-in on {server.BaseUrl}, storing in {folder}. Ctrl+C to stop.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        Interlocked.Increment(ref _requests);
        try
        {
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            var (status, body) = (request.HttpMethod, path) switch
            {
                ("POST", "/api/activate") => (403, Error("This stand-in does not issue licences.")),
                ("GET", "/api/validate") => (401, Error("This licence is not known to the stand-in.")),
                ("POST", "/api/sync/job") => Authorised(request) ? StoreJob(ReadText(request)) : (401, Error("Sign-in required.")),
                ("POST", "/api/artifacts/reserve") => Authorised(request) ? Reserve(ReadText(request)) : (401, Error("Sign-in required.")),
                ("PUT", _) when path.StartsWith("/upload/") => Upload(path["/upload/".Length..], request),
                ("POST", _) when path.StartsWith("/api/artifacts/") && path.EndsWith("/complete") => Authorised(request)
                    ? Complete(path["/api/artifacts/".Length..^"/complete".Length], ReadText(request))
                    : (401, Error("Sign-in required.")),
                ("POST", "/api/auth/login") => Login(ReadText(request), response),
                ("GET", "/api/auth/me") => Session(request) is not null ? (200, Me()) : (401, Error("Not signed in.")),
                ("POST", "/api/auth/logout") => SignOut(request),
                _ => (404, Error("Not found.")),
            };
            Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
            Respond(response, status, body);
        }
        catch (JsonException ex)
        {
            Respond(response, 400, Error("The body is not JSON: " + ex.Message));
        }
        catch (Exception ex)
        {
            // A store that cannot be written is a server error, as it would be on the real service.
            Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> 500 {ex.Message}");
            Respond(response, 500, Error("The stand-in could not store this: " + ex.Message));
        }
    }

    private (int, string) StoreJob(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var clientRef = doc.RootElement.TryGetProperty("ClientRef", out var r) ? r.GetString() : null;
        if (!SafeName(clientRef)) return (400, Error("The job has no usable ClientRef."));
        var dir = Directory.CreateDirectory(Path.Combine(_folder, "jobs")).FullName;
        File.WriteAllText(Path.Combine(dir, clientRef + ".json"), json);
        return (200, JsonSerializer.Serialize(new { clientRef }));
    }

    private (int, string) Reserve(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("sizeBytes", out var size) || size.ValueKind != JsonValueKind.Number)
            return (400, Error("The reservation has no size."));
        var id = Guid.NewGuid().ToString("N");
        var dir = Directory.CreateDirectory(Path.Combine(_folder, "artifacts")).FullName;
        File.WriteAllText(Path.Combine(dir, id + ".json"), json);
        return (200, JsonSerializer.Serialize(new
        {
            artifactId = id,
            storageKey = "artifacts/" + id,
            uploadUrl = $"{BaseUrl}/upload/{id}",
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(15),
        }));
    }

    private (int, string) Upload(string id, HttpListenerRequest request)
    {
        var reservation = Path.Combine(_folder, "artifacts", id + ".json");
        if (!SafeName(id) || !File.Exists(reservation)) return (404, Error("No such reservation."));
        using (var file = File.Create(Path.ChangeExtension(reservation, ".data")))
            request.InputStream.CopyTo(file);
        return (200, "{}");
    }

    private (int, string) Complete(string id, string json)
    {
        var reservation = Path.Combine(_folder, "artifacts", id + ".json");
        if (!SafeName(id) || !File.Exists(reservation)) return (404, Error("No such reservation."));
        using var completion = JsonDocument.Parse(json);
        if (completion.RootElement.TryGetProperty("failed", out var failed) && failed.ValueKind == JsonValueKind.True)
            return (200, "{}");

        using var reserved = JsonDocument.Parse(File.ReadAllText(reservation));
        var data = new FileInfo(Path.ChangeExtension(reservation, ".data"));
        if (!data.Exists || data.Length != reserved.RootElement.GetProperty("sizeBytes").GetInt64()
            || !completion.RootElement.TryGetProperty("sizeBytes", out var size) || size.ValueKind != JsonValueKind.Number
            || size.GetInt64() != data.Length)
            return (409, Error("The upload is missing or does not match the reservation."));
        File.WriteAllText(Path.ChangeExtension(reservation, ".complete.json"), json);
        return (200, "{}");
    }

    private (int, string) Login(string json, HttpListenerResponse response)
    {
        using var doc = JsonDocument.Parse(json);
        var email = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null;
        var password = doc.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
        if (_email is null || !string.Equals(email, _email, StringComparison.OrdinalIgnoreCase) || password != _password)
            return (401, Error("Email or password is incorrect."));
        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        _sessions[token] = true;
        response.Headers.Add("Set-Cookie", $"hd_session={token}; Path=/; HttpOnly");
        return (200, Me());
    }

    private (int, string) SignOut(HttpListenerRequest request)
    {
        var token = Session(request);
        if (token is null) return (401, Error("Not signed in."));
        _sessions.TryRemove(token, out _);
        return (200, "{}");
    }

    /// <summary>The /api/auth/me shape AccountClient reads: the user and no active organisation.</summary>
    private string Me() => JsonSerializer.Serialize(new
    {
        user = new { id = "user-" + _email, email = _email, displayName = (string?)null, isStaff = false },
        activeOrg = (string?)null,
        orgs = Array.Empty<object>(),
    });

    private string? Session(HttpListenerRequest request)
    {
        foreach (var part in (request.Headers["Cookie"] ?? "").Split(';'))
        {
            var pair = part.Trim();
            if (pair.StartsWith("hd_session=") && _sessions.ContainsKey(pair["hd_session=".Length..]))
                return pair["hd_session=".Length..];
        }
        return null;
    }

    private static bool Authorised(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") && auth.Length > "Bearer ".Length;

    private static bool SafeName(string? name) =>
        !string.IsNullOrEmpty(name) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static string ReadText(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { error = message });

    private static void Respond(HttpListenerResponse response, int status, string body)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch
        {
            // The client went away.
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); }
        catch { }
    }
}
