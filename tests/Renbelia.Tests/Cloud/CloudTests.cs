using System.Net;
using System.Net.Sockets;
using System.Text;
using Renbelia.Cloud;
using Renbelia.Stubs.Cloud;
using Xunit;

namespace Renbelia.Tests.Cloud;

/// <summary>
/// The licence, job and report queues and the shared sign-in keep their state under
/// LocalApplicationData, which on Linux is XDG_DATA_HOME. Each test points it at its own temp folder,
/// so this collection runs on its own, after the parallel ones.
/// </summary>
[CollectionDefinition("Cloud", DisableParallelization = true)]
public sealed class CloudCollection;

[Collection("Cloud")]
public sealed class CloudTests : IDisposable
{
    private const string Email = "tech@example.com", Password = "correct horse";
    /// <summary>
    /// Kept so Dispose can put back the caller's value; if it was null, setting it back removes the
    /// variable.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-cloud-").FullName;
    private readonly CloudStandIn _server;

    public CloudTests()
    {
        // GetFolderPath gives "" for a folder that does not exist, so it is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "local")).FullName);
        _server = new CloudStandIn(0, Path.Combine(_dir, "server"), Email, Password);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Only clientRef varies between jobs. It names the stored file on the server (jobs/job1.json)
    /// and in the rejected folder, and the fixed VIN is what the upload test looks for in that
    /// file.
    /// </summary>
    private static SyncJob Job(string clientRef) => new(clientRef, "Scan", null, DateTimeOffset.Now,
        DateTimeOffset.Now, null, new SyncVehicle("1XKYD49X0LJ000001", null, null, null), []);

    /// <summary>
    /// Every call writes the same path, so a later report replaces the earlier file's bytes.
    /// </summary>
    private string Report(byte[] bytes)
    {
        var path = Path.Combine(_dir, "renbelia-report.pdf");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ValidateAnswered401MarksTheStoredLicenceRevoked()
    {
        // The stored state and the client share the app name renbelia, so ValidateAsync reads this
        // token, and the reload below sees what the client saved.
        new LicenseState { Token = "test-token", OfflineUntil = DateTimeOffset.UtcNow.AddDays(7) }.Save("renbelia");
        var client = new LicenseClient("renbelia", _server.BaseUrl);

        var result = await client.ValidateAsync();

        Assert.Equal(EntitlementStatus.Revoked, result.Status);
        // Reloading from disk shows the refusal was persisted, not only returned.
        Assert.Equal(EntitlementStatus.Revoked, LicenseState.Load("renbelia").Evaluate(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task JobsAndReportsUploadWithATokenAndEmptyTheirQueues()
    {
        var jobs = new JobSync(() => "test-token", _server.BaseUrl);
        var reports = new ArtifactClient(() => "test-token", _server.BaseUrl);
        jobs.Enqueue(Job("job1"));
        var bytes = "%PDF-1.7 report"u8.ToArray();
        Assert.True(reports.Enqueue(Report(bytes), kind: "report").Queued);

        // (1, 0, 0) means one item uploaded, none deferred and none refused, for each queue.
        Assert.Equal((1, 0, 0), await jobs.DrainAsync());
        Assert.Equal((1, 0, 0), await reports.DrainAsync());

        Assert.Equal(0, jobs.PendingCount);
        Assert.Equal(0, reports.PendingCount);
        Assert.Contains("1XKYD49X0LJ000001", File.ReadAllText(Path.Combine(_dir, "server", "jobs", "job1.json")));
        var stored = Directory.GetFiles(Path.Combine(_dir, "server", "artifacts"), "*.data").Single();
        Assert.Equal(bytes, File.ReadAllBytes(stored));
        Assert.True(File.Exists(Path.ChangeExtension(stored, ".complete.json")));
    }

    [Fact]
    public async Task ARefusedJobIsSetAsideAndDoesNotHoldBackTheRest()
    {
        var jobs = new JobSync(() => "test-token", _server.BaseUrl);
        jobs.Enqueue(Job("not a ref"));
        jobs.Enqueue(Job("job2"));

        Assert.Equal((1, 0, 1), await jobs.DrainAsync());
        Assert.Equal(0, jobs.PendingCount);
        // The refused job leaves the pending queue but is kept as a file under the local rejected
        // folder.
        Assert.True(File.Exists(Path.Combine(_dir, "local", "Renbelia", "rejected", "not a ref.json")));
    }

    [Fact]
    public async Task AServerErrorDefersAndKeepsBothQueues()
    {
        // A stand-in whose store cannot be written answers 500.
        var broken = Path.Combine(_dir, "broken");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "jobs"), "");
        File.WriteAllText(Path.Combine(broken, "artifacts"), "");
        using var server = new CloudStandIn(0, broken);
        var jobs = new JobSync(() => "test-token", server.BaseUrl);
        var reports = new ArtifactClient(() => "test-token", server.BaseUrl);
        jobs.Enqueue(Job("job1"));
        reports.Enqueue(Report([1, 2, 3]), kind: "report");

        // A failure counts in the second slot as deferred, and the item stays queued for the next
        // drain.
        Assert.Equal((0, 1, 0), await jobs.DrainAsync());
        Assert.Equal((0, 1, 0), await reports.DrainAsync());
        Assert.Equal(1, jobs.PendingCount);
        Assert.Equal(1, reports.PendingCount);
    }

    [Fact]
    public async Task WithoutATokenNothingIsSent()
    {
        // With a null token the job queue skips uploading and counts nothing, while the report
        // queue counts its item as deferred. RequestCount 0 shows that neither reached the server.
        var jobs = new JobSync(() => null!, _server.BaseUrl);
        var reports = new ArtifactClient(() => null, _server.BaseUrl);
        jobs.Enqueue(Job("job1"));
        reports.Enqueue(Report([1, 2, 3]), kind: "report");

        Assert.Equal((0, 0, 0), await jobs.DrainAsync());
        Assert.Equal((0, 1, 0), await reports.DrainAsync());
        Assert.Equal(1, jobs.PendingCount);
        Assert.Equal(0, _server.RequestCount);
    }

    [Fact]
    public async Task AccountSignsInAndOutAgainstTheStandIn()
    {
        var account = new AccountClient("renbelia", _server.BaseUrl);

        var wrong = await account.SignInAsync(Email, "wrong");
        Assert.False(wrong.Ok);
        Assert.Equal("Email or password is incorrect.", wrong.Message);

        // The padded address still signs in, and Current holds it without the spaces.
        var result = await account.SignInAsync(" " + Email + " ", Password);
        Assert.True(result.Ok, result.Message);
        Assert.Equal(Email, account.Current?.Email);

        await account.SignOutAsync();
        Assert.Null(account.Current);

        // A folder where the session file goes: the session cannot be stored, and sign-in says so.
        Directory.CreateDirectory(SharedAccount.FilePath);
        // ThrowsAnyAsync also accepts subclasses of IOException. The finally removes the blocking
        // folder even when the assertion fails.
        try { await Assert.ThrowsAnyAsync<IOException>(() => account.SignInAsync(Email, Password)); }
        finally { Directory.Delete(SharedAccount.FilePath); }
    }

    [Fact]
    public async Task AJobQueuedAgainWhileItsEarlierCopyUploadsStaysQueued()
    {
        // A raw loopback listener stands in for the server, so the test can act between reading
        // the request and sending the reply. Port 0 lets the system pick a free port, which is
        // then read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var jobs = new JobSync(() => "test-token", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        jobs.Enqueue(Job("job1"));
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = "";
            var buffer = new byte[4096];
            // n starts at 1 only to enter the loop. Reading stops once the headers are complete
            // and the body ends with the JSON's closing brace, or when a read returns 0.
            for (int n = 1; n > 0 && !(request.Contains("\r\n\r\n") && request.EndsWith('}'));)
                request += Encoding.UTF8.GetString(buffer, 0, n = await stream.ReadAsync(buffer));
            // The newer version is queued while the earlier one is still in flight.
            jobs.Enqueue(Job("job1"));
            // A minimal 200 with an empty body and Connection: close, so the client does not wait
            // for more.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });

        // The upload counts as done, yet the copy queued during it stays pending: finishing the
        // earlier upload does not remove the newer entry for the same ref.
        Assert.Equal((1, 0, 0), await jobs.DrainAsync());
        // Awaiting the server task surfaces any exception thrown inside it.
        await server;
        Assert.Equal(1, jobs.PendingCount);
    }
}

public sealed class LicenseStateTests
{
    /// <summary>
    /// A fixed instant keeps every case independent of the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// validatedHours places LastValidatedAt and untilHours places OfflineUntil relative to Now; a
    /// positive validatedHours puts the last check in the future, as after a clock rollback. For
    /// example, -48 with 0 means a check two days ago and grace ending exactly at Now, which is
    /// still OfflineGrace. With -0.01, grace ended 36 seconds earlier, giving GraceExpired.
    /// </summary>
    [Theory]
    [InlineData(-1.0, 100.0, EntitlementStatus.Active)]
    [InlineData(-48.0, 100.0, EntitlementStatus.OfflineGrace)]
    [InlineData(-48.0, 0.0, EntitlementStatus.OfflineGrace)]       // the last moment of grace is inside it
    [InlineData(-48.0, -0.01, EntitlementStatus.GraceExpired)]
    [InlineData(0.05, 100.0, EntitlementStatus.Active)]            // 3 minutes behind: a clock correction
    [InlineData(1.0, 100.0, EntitlementStatus.GraceExpired)]       // an hour behind the last check: rolled back
    [InlineData(-1.0, null, EntitlementStatus.GraceExpired)]       // never completed a validation
    public void EvaluateAppliesGraceAndClockRollback(double validatedHours, double? untilHours, EntitlementStatus expected)
    {
        var state = new LicenseState
        {
            Token = "t",
            LastValidatedAt = Now.AddHours(validatedHours),
            OfflineUntil = untilHours is { } h ? Now.AddHours(h) : null,
        };
        Assert.Equal(expected, state.Evaluate(Now));

        // ServerRefused overrides every case above with Revoked. A null Token overrides even that
        // with NotActivated, since ServerRefused is still set.
        state.ServerRefused = true;
        Assert.Equal(EntitlementStatus.Revoked, state.Evaluate(Now));
        state.Token = null;
        Assert.Equal(EntitlementStatus.NotActivated, state.Evaluate(Now));
    }
}
