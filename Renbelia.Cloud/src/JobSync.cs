using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbelia.Cloud;

/// <summary>
/// Uploads completed jobs to the server.
///
/// It is a persistent outbox rather than a one-shot upload, so that recorded
/// data is not lost when there is no connection or the user closes the window
/// too early.
///
/// A job is written to disk the moment it is queued. A failed upload stays
/// there and is retried on a later pass; nothing is treated as sent until the
/// server has confirmed it. The outbox survives restarts because it lives in
/// the user's own data folder.
/// </summary>
public sealed class JobSync
{
    private readonly string _baseUrl;
    private readonly Func<string> _token;
    private readonly string _pendingDir;

    // Jobs the server refused for good. Kept rather than deleted, because
    // discarding recorded data silently is not ours to do, but kept apart
    // from the retry queue so a bad job cannot wedge every upload behind it.
    private readonly string _rejectedDir;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public event Action<string>? Log;

    public JobSync(Func<string> deviceToken, string? baseUrl = null)
    {
        _token = deviceToken;
        // An explicit base URL wins over the environment variable, which wins over the built-in
        // default. The trailing slash is trimmed so that appending "/api/..." never produces a
        // double slash.
        _baseUrl = (baseUrl
            ?? Environment.GetEnvironmentVariable("HYPERDIAG_API")
            ?? "https://service.example").TrimEnd('/');

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbelia");
        _pendingDir = Path.Combine(root, "pending");
        _rejectedDir = Path.Combine(root, "rejected");
    }

    /// <summary>Jobs waiting to be uploaded.</summary>
    public int PendingCount
    {
        get
        {
            // Only finished "*.json" files are counted. A ".writing" temp file left by an
            // interrupted Enqueue is never counted and never uploaded.
            try { return Directory.Exists(_pendingDir) ? Directory.GetFiles(_pendingDir, "*.json").Length : 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Write a job to the outbox. Does not upload anything itself. Safe to call
    /// when there is no signed-in account or no connection at the time.
    /// </summary>
    public void Enqueue(SyncJob job)
    {
        try
        {
            Directory.CreateDirectory(_pendingDir);
            // The file name comes from ClientRef, so queueing a second job with the same ClientRef
            // replaces the first rather than adding a duplicate.
            var path = Path.Combine(_pendingDir, job.ClientRef + ".json");

            // Write to a temp file and rename, so a crash mid-write can never
            // leave a half-formed file in the outbox to be uploaded and rejected.
            var tmp = path + ".writing";
            File.WriteAllText(tmp, JsonSerializer.Serialize(job, Json), Encoding.UTF8);
            // With overwrite on, a re-queued job replaces its earlier pending copy in one rename.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not queue the job for upload: " + ex.Message);
        }
    }

    /// <summary>
    /// Try to upload everything in the outbox. Stops at the first network or
    /// server failure, because there is no point hammering a server that is
    /// unreachable or a token that has lapsed - the rest will go with the next pass.
    /// </summary>
    public async Task<(int uploaded, int deferred, int rejected)> DrainAsync(CancellationToken ct = default)
    {
        // The token is read once per pass, so every upload in this pass uses the same token even
        // if it changes partway through.
        var token = _token();
        // With no token there is nothing to authorise with. The queue is left untouched and will
        // be tried again on a later pass.
        if (string.IsNullOrEmpty(token)) return (0, 0, 0);
        if (!Directory.Exists(_pendingDir)) return (0, 0, 0);

        string[] files;
        try
        {
            files = Directory.GetFiles(_pendingDir, "*.json");
            // Oldest first, so a backlog uploads in the order the jobs were made.
            Array.Sort(files, (a, b) => File.GetCreationTimeUtc(a).CompareTo(File.GetCreationTimeUtc(b)));
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not read the upload queue: " + ex.Message);
            return (0, 0, 0);
        }

        int uploaded = 0, deferred = 0, rejected = 0;

        foreach (var file in files)
        {
            // Cancelling stops before the next file starts. The job currently in flight still
            // finishes and is counted.
            if (ct.IsCancellationRequested) break;

            // A job queued again under the same ClientRef while this copy is in flight replaces the
            // file; that newer version is not cleared with the older one and goes on a later pass.
            var written = File.GetLastWriteTimeUtc(file);
            var outcome = await UploadAsync(file, token, ct);
            var replaced = File.GetLastWriteTimeUtc(file) != written;
            switch (outcome)
            {
                case SyncOutcome.Uploaded:
                    if (!replaced) Delete(file);
                    uploaded++;
                    break;

                case SyncOutcome.Rejected:
                    // The server will not take this job and will not relent, so
                    // retrying it forever only stops the jobs behind it from
                    // going. Set it aside where the user can find it.
                    if (!replaced) SetAside(file);
                    rejected++;
                    break;

                case SyncOutcome.Deferred:
                default:
                    // Network or server trouble. Leave it queued and stop this
                    // pass - there is no value in trying the rest of the queue
                    // against the same transient failure.
                    deferred++;
                    // The deferred count covers this file plus every file not yet tried. For
                    // example, with 10 files, 3 uploaded and 1 rejected, failing on the fifth
                    // reports 1 + (10 - 3 - 1 - 1) = 6 deferred.
                    return (uploaded, deferred + (files.Length - uploaded - rejected - 1), rejected);
            }
        }

        if (uploaded > 0) Log?.Invoke($"Uploaded {uploaded} job(s).");
        return (uploaded, deferred, rejected);
    }

    private async Task<SyncOutcome> UploadAsync(string file, string token, CancellationToken ct)
    {
        string json;
        try { json = await File.ReadAllTextAsync(file, ct); }
        catch (Exception ex)
        {
            Log?.Invoke("Could not read a queued job: " + ex.Message);
            // An unreadable file is deferred rather than rejected, so it stays in the queue.
            // Because it counts as a failure, it also ends the current pass.
            return SyncOutcome.Deferred;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync/job")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await Http.SendAsync(request, ct);
            // Any 2xx status counts as confirmation, and only then is the queued copy deleted.
            if (response.IsSuccessStatusCode) return SyncOutcome.Uploaded;

            var status = (int)response.StatusCode;

            // 401 is not classed as a rejection: it means the sign-in window has
            // closed, and the right thing is to keep the job and ask again later
            // rather than discard it.
            if (IsRefusedForGood(response.StatusCode))
            {
                // The response body is logged as it arrives, so whatever the server puts in it
                // will appear in the log.
                var detail = await response.Content.ReadAsStringAsync(ct);
                Log?.Invoke($"The server refused a job ({status}): {detail}");
                return SyncOutcome.Rejected;
            }

            // 5xx, 401, 408, 429 and any status outside 4xx all leave the job queued for a later
            // pass.
            return SyncOutcome.Deferred;
        }
        catch (Exception)
        {
            // Offline, DNS failure, timeout - all just mean "not now".
            return SyncOutcome.Deferred;
        }
    }

    /// <summary>A 4xx other than 401, 408 and 429: the server will not take this upload and will not relent.</summary>
    internal static bool IsRefusedForGood(System.Net.HttpStatusCode code) =>
        (int)code is >= 400 and < 500
        && code is not System.Net.HttpStatusCode.Unauthorized
            and not System.Net.HttpStatusCode.RequestTimeout
            and not System.Net.HttpStatusCode.TooManyRequests;

    private void Delete(string file)
    {
        // If the delete fails, the file stays in the queue and will be sent again on the next
        // pass.
        try { File.Delete(file); }
        catch (Exception ex) { Log?.Invoke("Uploaded, but could not clear the queued copy: " + ex.Message); }
    }

    private void SetAside(string file)
    {
        try
        {
            Directory.CreateDirectory(_rejectedDir);
            // A rejected job with the same name overwrites any earlier copy in the rejected
            // folder.
            File.Move(file, Path.Combine(_rejectedDir, Path.GetFileName(file)), overwrite: true);
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not set aside a refused job: " + ex.Message);
        }
    }
}
