using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using CyvoRix.Models;
using CyvoRix.Services;
using Xunit;

namespace CyvoRix.Tests;

public sealed class ModServiceTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("cyvorix-").FullName;
    private readonly ModService _service = new();

    public void Dispose() => Directory.Delete(_game, true);

    private string Resource(params string[] parts) => Path.Combine([_game, "Resource", .. parts]);
    private string PartFile(string folder) => Path.Combine(_game, ".CyvoRixTemp", "downloads", folder + ".zip.part");

    private static void MakeMod(string modDirectory, bool withPbo = true)
    {
        Directory.CreateDirectory(Path.Combine(modDirectory, "Addons"));
        if (withPbo) File.WriteAllText(Path.Combine(modDirectory, "Addons", "c.pbo"), "pbo");
    }

    private static byte[] Zip(string prefix)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            using var writer = new StreamWriter(zip.CreateEntry(prefix + "Addons/c.pbo").Open());
            // Random content keeps the entry from compressing, so the archive has a real size.
            writer.Write(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48 * 1024)));
        }
        return memory.ToArray();
    }

    private static ModEntry Mod(string url, long size = 0, string sha256 = "", string folder = "@C")
        => new() { Name = "C", Folder = folder, DownloadUrl = url, Size = size, Sha256 = sha256 };

    [Fact]
    public void Catalog_ReadsIntoModEntries()
    {
        var catalog = System.Text.Json.JsonSerializer.Deserialize<List<ModEntry>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mods.json")));
        Assert.NotEmpty(catalog!);
        Assert.All(catalog!, mod => Assert.All([mod.Name, mod.Folder, mod.DownloadUrl], Assert.NotEmpty));
    }

    [Fact]
    public void Verify_FindsModWithPboInResource()
    {
        MakeMod(Resource("@C"));
        var status = _service.Verify(_game, Mod(""));
        Assert.True(status.Installed);
        Assert.Equal("نصب است (Resource)", status.Message);
    }

    [Fact]
    public void Verify_MovesCopyFromGameRootIntoResource()
    {
        MakeMod(Path.Combine(_game, "@C"));
        Assert.True(_service.Verify(_game, Mod("")).Installed);
        Assert.True(File.Exists(Resource("@C", "Addons", "c.pbo")));
        Assert.False(Directory.Exists(Path.Combine(_game, "@C")));
    }

    [Fact]
    public void Verify_SaysWhatIsMissing()
    {
        Assert.Equal("پوشه مود در Resource پیدا نشد", _service.Verify(_game, Mod("")).Message);
        Directory.CreateDirectory(Resource("@C"));
        Assert.Equal("پوشه Addons پیدا نشد", _service.Verify(_game, Mod("")).Message);
        MakeMod(Resource("@C"), withPbo: false);
        var status = _service.Verify(_game, Mod(""));
        Assert.False(status.Installed);
        Assert.Equal("فایل PBO پیدا نشد", status.Message);
    }

    [Fact]
    public void Verify_RefusesFolderOutsideResource()
    {
        MakeMod(Path.Combine(_game, "x"));
        Assert.False(_service.Verify(_game, Mod("", folder: "../x")).Installed);
        Assert.True(Directory.Exists(Path.Combine(_game, "x")));
    }

    [Fact]
    public async Task GetRemoteSize_ReadsHeadContentLength()
    {
        using var server = new TestServer(Serve(new byte[100_000]));
        Assert.Equal(100_000, await _service.GetRemoteSizeAsync(Mod(server.Url), default));
        Assert.Equal(["HEAD"], server.Requests);
    }

    [Fact]
    public async Task GetRemoteSize_FallsBackToContentRangeOfOneByteGet()
    {
        using var server = new TestServer(async context =>
        {
            if (context.Request.HttpMethod == "HEAD") { context.Response.StatusCode = 405; return; }
            await Serve(new byte[100_000])(context);
        });
        Assert.Equal(100_000, await _service.GetRemoteSizeAsync(Mod(server.Url), default));
        Assert.Equal(["HEAD", "GET bytes=0-0"], server.Requests);
    }

    [Fact]
    public async Task GetRemoteSize_UsesCatalogSizeForSmallAnswersOrNoUrl()
    {
        using var server = new TestServer(Serve(new byte[1000]));
        Assert.Equal(5000, await _service.GetRemoteSizeAsync(Mod(server.Url, size: 5000), default));
        Assert.Null(await _service.GetRemoteSizeAsync(Mod(server.Url), default));
        Assert.Equal(5000, await _service.GetRemoteSizeAsync(Mod("", size: 5000), default));
    }

    [Theory]
    [InlineData("@C/")]
    [InlineData("")]
    public async Task DownloadAndInstall_InstallsIntoResourceAndCleansUp(string zipPrefix)
    {
        var zip = Zip(zipPrefix);
        using var server = new TestServer(Serve(zip));
        var progress = new Recorder();
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip)).ToLowerInvariant();

        await _service.DownloadAndInstallAsync(_game, Mod(server.Url, zip.Length, sha), progress, default);

        Assert.True(_service.Verify(_game, Mod(server.Url)).Installed);
        Assert.False(Directory.Exists(Resource("@C", "@C")));
        Assert.False(File.Exists(PartFile("@C")));
        Assert.False(Directory.Exists(Path.Combine(_game, ".CyvoRixTemp", "extract", "@C")));
        Assert.Equal("Installed", progress.Reports.Last().State);
    }

    [Fact]
    public async Task DownloadAndInstall_WithUnknownSizeInstallsWithoutThrowing()
    {
        var zip = Zip("");
        using var server = new TestServer(Serve(zip, chunked: true));
        var progress = new Recorder();

        await _service.DownloadAndInstallAsync(_game, Mod(server.Url), progress, default);

        Assert.True(_service.Verify(_game, Mod(server.Url)).Installed);
        Assert.Equal("Installed", progress.Reports.Last().State);
        Assert.Equal(zip.Length, progress.Reports.Last().DownloadedBytes);
    }

    /// <summary>
    /// A 206 answer is appended to the partial file; a server that ignores Range (200) restarts it.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DownloadAndInstall_ContinuesPartialFileWithRange(bool serverHonoursRange)
    {
        var zip = Zip("");
        Directory.CreateDirectory(Path.GetDirectoryName(PartFile("@C"))!);
        File.WriteAllBytes(PartFile("@C"), serverHonoursRange ? zip[..1000] : new byte[1000]);
        using var server = new TestServer(Serve(zip, honourRange: serverHonoursRange));

        await _service.DownloadAndInstallAsync(_game, Mod(server.Url, zip.Length), null, default);

        Assert.Equal(["GET bytes=1000-"], server.Requests);
        Assert.True(_service.Verify(_game, Mod(server.Url)).Installed);
    }

    /// <summary>
    /// A whole archive left behind (the window closed while it was being extracted) asks for a Range
    /// past its end; with no catalog size the 416 answer starts the file again.
    /// </summary>
    [Fact]
    public async Task DownloadAndInstall_RestartsCompleteFileTheServerWillNotResume()
    {
        var zip = Zip("");
        Directory.CreateDirectory(Path.GetDirectoryName(PartFile("@C"))!);
        File.WriteAllBytes(PartFile("@C"), zip);
        using var server = new TestServer(Serve(zip));

        await _service.DownloadAndInstallAsync(_game, Mod(server.Url), null, default);

        Assert.Equal([$"GET bytes={zip.Length}-", "GET"], server.Requests);
        Assert.True(_service.Verify(_game, Mod(server.Url)).Installed);
    }

    [Fact]
    public async Task DownloadAndInstall_RejectsSha256Mismatch()
    {
        using var server = new TestServer(Serve(Zip("")));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => _service.DownloadAndInstallAsync(_game, Mod(server.Url, sha256: new string('0', 64)), null, default));
        Assert.False(Directory.Exists(Resource("@C")));
        Assert.False(File.Exists(PartFile("@C")));
    }

    [Fact]
    public async Task DownloadAndInstall_RefusesEntryWithoutUrlOrWithFolderOutsideResource()
    {
        using var server = new TestServer(Serve(Zip("")));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.DownloadAndInstallAsync(_game, Mod(""), null, default));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.DownloadAndInstallAsync(_game, Mod(server.Url, folder: "../x"), null, default));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task PausedDownload_WaitsUntilResumed()
    {
        using var server = new TestServer(Serve(Zip("")));
        var progress = new Recorder();
        _service.PauseDownloads();

        var install = _service.DownloadAndInstallAsync(_game, Mod(server.Url), progress, default);
        await Task.Delay(500);
        Assert.False(install.IsCompleted);
        Assert.Empty(server.Requests);
        Assert.Empty(progress.Reports);

        _service.ResumeDownloads();
        await install;
        Assert.False(_service.IsPaused);
        Assert.True(_service.Verify(_game, Mod(server.Url)).Installed);
    }

    [Fact]
    public async Task CancelledDownload_ThrowsAndKeepsPartialFile()
    {
        var zip = Zip("");
        var finished = new TaskCompletionSource();
        using var server = new TestServer(async context =>
        {
            context.Response.ContentLength64 = zip.Length;
            await context.Response.OutputStream.WriteAsync(zip.AsMemory(0, 1000));
            await context.Response.OutputStream.FlushAsync();
            // The service reports progress only after half a second, on the next chunk.
            await Task.Delay(600);
            await context.Response.OutputStream.WriteAsync(zip.AsMemory(1000, 1000));
            await context.Response.OutputStream.FlushAsync();
            await finished.Task;
        });
        using var cancel = new CancellationTokenSource();
        var kept = 0L;
        var progress = new Recorder(report => { if (report.DownloadedBytes > 0) { kept = report.DownloadedBytes; cancel.Cancel(); } });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _service.DownloadAndInstallAsync(_game, Mod(server.Url, zip.Length), progress, cancel.Token));
        finished.SetResult();

        Assert.Equal(zip[..(int)kept], File.ReadAllBytes(PartFile("@C")));
    }

    /// <summary>
    /// Answers GET with the body, honouring "bytes=N-" and "bytes=0-0" ranges unless told not to
    /// (416 for a start past the end), and HEAD with the body's length.
    /// </summary>
    private static Func<HttpListenerContext, Task> Serve(byte[] body, bool honourRange = true, bool chunked = false)
        => async context =>
        {
            var response = context.Response;
            var range = context.Request.Headers["Range"];
            var start = 0;
            var end = body.Length - 1;
            if (honourRange && range is not null)
            {
                var bounds = range["bytes=".Length..].Split('-');
                start = int.Parse(bounds[0]);
                if (bounds[1].Length > 0) end = int.Parse(bounds[1]);
                if (start >= body.Length) { response.StatusCode = 416; return; }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{body.Length}";
            }
            if (chunked) response.SendChunked = true;
            else response.ContentLength64 = end - start + 1;
            if (context.Request.HttpMethod != "HEAD")
                await response.OutputStream.WriteAsync(body.AsMemory(start, end - start + 1));
        };

    private sealed class Recorder(Action<DownloadProgressInfo>? onReport = null) : IProgress<DownloadProgressInfo>
    {
        public List<DownloadProgressInfo> Reports { get; } = [];

        public void Report(DownloadProgressInfo value)
        {
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that records each request as "METHOD range".
    /// </summary>
    private sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentQueue<string> _requests = new();

        public TestServer(Func<HttpListenerContext, Task> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/mod.zip";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _requests.Enqueue($"{context.Request.HttpMethod} {context.Request.Headers["Range"]}".Trim());
                    _ = Task.Run(async () =>
                    {
                        try { await handle(context); }
                        finally { try { context.Response.Close(); } catch { } }
                    });
                }
            });
        }

        public string Url { get; }
        public string[] Requests => _requests.ToArray();

        public void Dispose() => _listener.Close();
    }
}
