using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Renbelia.Cloud;

/// <summary>What <see cref="ArtifactClient.Enqueue"/> did with a file.</summary>
public sealed record ArtifactQueued(bool Queued);

/// <summary>
/// Uploads binary artefacts (reports) to the account, beside <see cref="JobSync"/>'s outbox.
///
/// Like the job outbox it is a persistent queue: the file is copied into the queue the moment it
/// is queued, so a report that is moved or deleted afterwards still goes up as it was made, and
/// nothing is treated as sent until the server has confirmed it. Each upload is three steps:
/// reserve the artefact (<see cref="ArtifactReservation"/>), send the bytes to the upload URL the
/// grant names (<see cref="ArtifactGrant"/>), then report how the transfer ended
/// (<see cref="ArtifactCompletion"/>).
/// </summary>
public sealed class ArtifactClient
{
    private readonly string _baseUrl;
    private readonly Func<string?> _token;
    private readonly string _pendingDir;
    private readonly string _rejectedDir;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public event Action<string>? Log;

    public ArtifactClient(Func<string?> token, string? baseUrl = null)
    {
        _token = token;
        _baseUrl = (baseUrl
            ?? Environment.GetEnvironmentVariable("HYPERDIAG_API")
            ?? "https://service.example").TrimEnd('/');

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbelia");
        _pendingDir = Path.Combine(root, "artifacts");
        _rejectedDir = Path.Combine(root, "artifacts-rejected");
    }

    /// <summary>Artefacts waiting to be uploaded.</summary>
    public int PendingCount
    {
        get
        {
            // One "*.json" reservation per queued artefact; it is written last, so a half-queued
            // artefact is never counted.
            try { return Directory.Exists(_pendingDir) ? Directory.GetFiles(_pendingDir, "*.json").Length : 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Copy a file into the queue. Does not upload anything itself. A file that is not there is
    /// not queued; a failure to write the queue is thrown to the caller.
    /// </summary>
    public ArtifactQueued Enqueue(string path, string kind)
    {
        if (!File.Exists(path))
        {
            Log?.Invoke("Nothing to queue for upload: " + path + " does not exist.");
            return new ArtifactQueued(false);
        }

        Directory.CreateDirectory(_pendingDir);
        var clientRef = Guid.NewGuid().ToString("N");
        var data = Path.Combine(_pendingDir, clientRef + ".data");
        File.Copy(path, data, overwrite: true);

        var reservation = new ArtifactReservation(kind, Path.GetFileName(path), new FileInfo(data).Length,
            JobId: null, VehicleId: null, ClientRef: clientRef);
        var manifest = Path.Combine(_pendingDir, clientRef + ".json");
        var tmp = manifest + ".writing";
        File.WriteAllText(tmp, JsonSerializer.Serialize(reservation), Encoding.UTF8);
        File.Move(tmp, manifest, overwrite: true);
        return new ArtifactQueued(true);
    }

    /// <summary>
    /// Try to upload everything in the queue, oldest first. Stops at the first network or server
    /// failure, like <see cref="JobSync.DrainAsync"/>. Returns how many went up, how many are
    /// still waiting, and how many the server refused for good.
    /// </summary>
    public async Task<(int uploaded, int pending, int rejected)> DrainAsync(CancellationToken ct = default)
    {
        var token = _token();
        // Nothing is sent without a token: the queue waits for a later pass.
        if (string.IsNullOrEmpty(token)) return (0, PendingCount, 0);
        if (!Directory.Exists(_pendingDir)) return (0, 0, 0);

        string[] files;
        try
        {
            files = Directory.GetFiles(_pendingDir, "*.json");
            Array.Sort(files, (a, b) => File.GetCreationTimeUtc(a).CompareTo(File.GetCreationTimeUtc(b)));
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not read the artefact queue: " + ex.Message);
            return (0, PendingCount, 0);
        }

        int uploaded = 0, rejected = 0;
        foreach (var file in files)
        {
            if (ct.IsCancellationRequested) break;

            var outcome = await UploadAsync(file, token, ct);
            if (outcome == SyncOutcome.Uploaded)
            {
                Move(file, null);
                uploaded++;
            }
            else if (outcome == SyncOutcome.Rejected)
            {
                Move(file, _rejectedDir);
                rejected++;
            }
            else
            {
                // Network or server trouble: leave it queued and end the pass.
                break;
            }
        }

        if (uploaded > 0) Log?.Invoke($"Uploaded {uploaded} report(s).");
        return (uploaded, PendingCount, rejected);
    }

    private async Task<SyncOutcome> UploadAsync(string file, string token, CancellationToken ct)
    {
        ArtifactReservation reservation;
        byte[] bytes;
        try
        {
            reservation = JsonSerializer.Deserialize<ArtifactReservation>(await File.ReadAllTextAsync(file, ct))!;
            bytes = await File.ReadAllBytesAsync(Path.ChangeExtension(file, ".data"), ct);
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not read a queued report: " + ex.Message);
            return SyncOutcome.Deferred;
        }

        try
        {
            // 1. Reserve the artefact and ask for its upload grant.
            using var reserve = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/artifacts/reserve")
            {
                Content = JsonContent.Create(reservation),
            };
            reserve.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var reserved = await Http.SendAsync(reserve, ct);
            if (!reserved.IsSuccessStatusCode) return await Refused(reserved, ct);

            var grant = await reserved.Content.ReadFromJsonAsync<ArtifactGrant>(ct);
            if (grant?.UploadUrl is null)
            {
                Log?.Invoke("The server gave no upload address for " + reservation.Filename + ".");
                return SyncOutcome.Deferred;
            }

            // 2. Send the bytes where the grant says. The grant itself is the authorisation.
            bool sent;
            using (var put = new HttpRequestMessage(HttpMethod.Put, grant.UploadUrl) { Content = new ByteArrayContent(bytes) })
            {
                put.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                try
                {
                    using var response = await Http.SendAsync(put, ct);
                    sent = response.IsSuccessStatusCode;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    sent = false;
                }
            }

            // 3. Report how the transfer ended, either way.
            using var complete = new HttpRequestMessage(HttpMethod.Post,
                _baseUrl + "/api/artifacts/" + Uri.EscapeDataString(grant.ArtifactId) + "/complete")
            {
                Content = JsonContent.Create(new ArtifactCompletion(sent ? bytes.LongLength : null, sent ? null : true)),
            };
            complete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var completed = await Http.SendAsync(complete, ct);

            // A failed transfer stays queued; a later pass reserves and sends it again.
            if (!sent) return SyncOutcome.Deferred;
            return completed.IsSuccessStatusCode ? SyncOutcome.Uploaded : await Refused(completed, ct);
        }
        catch (Exception)
        {
            // Offline, DNS failure, timeout - all just mean "not now".
            return SyncOutcome.Deferred;
        }
    }

    /// <summary>The same reading of a refusal as <see cref="JobSync"/>: a refusal for good sets the
    /// report aside, everything else waits for a later pass.</summary>
    private async Task<SyncOutcome> Refused(HttpResponseMessage response, CancellationToken ct)
    {
        if (JobSync.IsRefusedForGood(response.StatusCode))
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            Log?.Invoke($"The server refused a report ({(int)response.StatusCode}): {detail}");
            return SyncOutcome.Rejected;
        }
        return SyncOutcome.Deferred;
    }

    /// <summary>Clears an entry from the queue: deleted once uploaded, set aside when refused.</summary>
    private void Move(string manifest, string? toDir)
    {
        // The reservation goes first, so an interruption leaves at most a stray copy that is never
        // counted or sent.
        var data = Path.ChangeExtension(manifest, ".data");
        try
        {
            if (toDir is null)
            {
                File.Delete(manifest);
                File.Delete(data);
                return;
            }
            Directory.CreateDirectory(toDir);
            File.Move(manifest, Path.Combine(toDir, Path.GetFileName(manifest)), overwrite: true);
            File.Move(data, Path.Combine(toDir, Path.GetFileName(data)), overwrite: true);
        }
        catch (Exception ex)
        {
            Log?.Invoke("Could not clear a queued report: " + ex.Message);
        }
    }
}
