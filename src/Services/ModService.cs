/*
 * Downloads mod archives over HTTP, installs them under the game's Resource folder, and checks
 * whether an installed mod looks usable. Downloads try two HttpClient transports in turn, resume a
 * partial .zip.part file with Range requests, and retry forever on network errors until the file
 * is complete and opens as a ZIP. A shared semaphore lets pause and resume calls from another
 * caller hold the download loop at chunk boundaries. After a download finishes, the optional
 * SHA-256 is checked, the archive is extracted to a temp folder, and the result is copied into
 * place before temps are removed.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using CyvoRix.Models;

namespace CyvoRix.Services;

public sealed class ModService
{
    /// <summary>
    /// Mod folders are resolved under this subfolder of the game directory, both by Verify and by
    /// the install step.
    /// </summary>
    private const string ResourceFolderName = "Resource";
    /// <summary>
    /// This is 65,536 bytes. GetRemoteSizeAsync ignores a reported remote size below this threshold
    /// and falls back to the configured size instead.
    /// </summary>
    private const long SuspiciouslySmallZipBytes = 64 * 1024;
    /// <summary>
    /// Used only by the second client's connect callback, for one fixed host name, in place of a
    /// DNS lookup.
    /// </summary>
    private static readonly System.Net.IPAddress[] DownloadServerIps =
    [
        System.Net.IPAddress.Parse("203.0.113.10"),
        System.Net.IPAddress.Parse("203.0.113.11")
    ];
    /// <summary>
    /// Both clients share the same timeouts and headers. They differ only in how the TCP connection
    /// is opened, and DownloadClients always tries this one first.
    /// </summary>
    private readonly HttpClient _normalClient;
    private readonly HttpClient _bypassClient;
    /// <summary>
    /// Volatile because pause and resume can be called from another thread than the one running the
    /// download loop.
    /// </summary>
    private volatile bool _isPaused;
    /// <summary>
    /// The count is 1. While PauseDownloads holds it, WaitIfPausedAsync blocks, and ResumeDownloads
    /// hands it back.
    /// </summary>
    private readonly SemaphoreSlim _pauseGate = new(1, 1);

    public ModService()
    {
        _normalClient = CreateNormalClient();
        _bypassClient = CreateBypassClient();
    }

    /// <summary>
    /// Redirects are followed. A connection attempt fails after 15 s, and pooled connections are
    /// recycled every 5 minutes.
    /// </summary>
    private static HttpClient CreateNormalClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        { Timeout = TimeSpan.FromHours(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CyvoRix/1.1");
        return client;
    }

    /// <summary>
    /// Same settings as the normal client, but a ConnectCallback chooses the TCP endpoint. Only the
    /// socket target changes; the request's host name stays the same.
    /// </summary>
    private static HttpClient CreateBypassClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = static async (context, token) =>
            {
                // For this one host, DNS is skipped and each address in DownloadServerIps is tried
                // in array order, using the request's port.
                if (context.DnsEndPoint.Host.Equals("dl.mods.example", StringComparison.OrdinalIgnoreCase))
                {
                    Exception? lastFixedAddressException = null;
                    foreach (var address in DownloadServerIps)
                    {
                        var socket = new System.Net.Sockets.Socket(
                            address.AddressFamily,
                            System.Net.Sockets.SocketType.Stream,
                            System.Net.Sockets.ProtocolType.Tcp);
                        try
                        {
                            await socket.ConnectAsync(new System.Net.IPEndPoint(address, context.DnsEndPoint.Port), token);
                            // The stream owns the socket, so disposing the connection also closes
                            // the socket.
                            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                        }
                        catch (Exception exception)
                        {
                            // A failed socket is disposed before the next address is tried, and
                            // only the last error is kept as the inner exception.
                            lastFixedAddressException = exception;
                            socket.Dispose();
                        }
                    }

                    throw new HttpRequestException(
                        "Could not connect to the TorriRen download server public endpoints.",
                        lastFixedAddressException);
                }

                // Every other host is resolved normally, and its addresses are tried in the order
                // returned until one connects.
                var addresses = await System.Net.Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, token);
                Exception? lastException = null;
                foreach (var address in addresses)
                {
                    var socket = new System.Net.Sockets.Socket(
                        address.AddressFamily,
                        System.Net.Sockets.SocketType.Stream,
                        System.Net.Sockets.ProtocolType.Tcp);
                    try
                    {
                        await socket.ConnectAsync(new System.Net.IPEndPoint(address, context.DnsEndPoint.Port), token);
                        return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception exception)
                    {
                        lastException = exception;
                        socket.Dispose();
                    }
                }

                throw new HttpRequestException(
                    $"Could not connect to {context.DnsEndPoint.Host}:{context.DnsEndPoint.Port}.",
                    lastException);
            }
        })
        { Timeout = TimeSpan.FromHours(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CyvoRix/1.1");
        return client;
    }

    /// <summary>
    /// The order is fixed: normal first, then bypass. Callers fall through to the second client
    /// only after the first fails or gives no usable answer.
    /// </summary>
    private IEnumerable<HttpClient> DownloadClients()
    {
        yield return _normalClient;
        yield return _bypassClient;
    }

    /// <summary>
    /// Returns the remote archive size in bytes, or null when nothing usable is known.
    /// </summary>
    public async Task<long?> GetRemoteSizeAsync(ModEntry mod, CancellationToken token)
    {
        // With no URL set, the configured size is used when positive. For example, Size = 0
        // returns null.
        if (string.IsNullOrWhiteSpace(mod.DownloadUrl)) return mod.Size > 0 ? mod.Size : null;

        foreach (var client in DownloadClients())
        {
            try
            {
                using var head = new HttpRequestMessage(HttpMethod.Head, mod.DownloadUrl);
                using var response = await client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, token);
                // A HEAD Content-Length of 1,200 bytes fails the 64 KiB threshold and is treated
                // as unknown, so a ranged GET is tried next.
                if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength is >= SuspiciouslySmallZipBytes and var length)
                    return length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // HEAD is optional; some hosts do not return size. Go below.
            }

            // The fallback asks for byte 0 only and reads the full length from the Content-Range
            // header, for example "bytes 0-0/52428800" gives 52,428,800.
            try
            {
                using var range = new HttpRequestMessage(HttpMethod.Get, mod.DownloadUrl);
                range.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
                using var response = await client.SendAsync(range, HttpCompletionOption.ResponseHeadersRead, token);
                // A non-success status moves on to the next client, not to the configured size.
                if (!response.IsSuccessStatusCode) continue;

                if (response.Content.Headers.ContentRange?.Length is >= SuspiciouslySmallZipBytes and var totalSize) return totalSize;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // If this connection fails, the next transport is tried.
            }
        }

        // Reached only when neither client returned a length at or above the threshold.
        return mod.Size > 0 ? mod.Size : null;
    }

    /// <summary>
    /// Checks are cheap: only the presence of the folder, its Addons subfolder and at least one
    /// top-level .pbo is tested.
    /// </summary>
    public ModStatus Verify(string dayZDirectory, ModEntry mod)
    {
        // Creating Resource here means later lookups and the legacy move always have a parent
        // folder.
        var resourceDirectory = Path.Combine(dayZDirectory, ResourceFolderName);
        Directory.CreateDirectory(resourceDirectory);

        // Mods will not start if they sit outside the DayZ root/Resource folder.
        // Move an installation found in the DayZ root into Resource first.
        if (!TryCombineWithin(resourceDirectory, mod.Folder, out var modDirectory)
            || !TryCombineWithin(dayZDirectory, mod.Folder, out var legacyModDirectory))
            return new ModStatus { Mod = mod, Installed = false, Message = "پوشه مود در Resource پیدا نشد" };
        // The legacy copy is moved only when Resource has no copy of its own, so an existing
        // Resource install is never overwritten.
        if (!Directory.Exists(modDirectory) && Directory.Exists(legacyModDirectory))
        {
            try { Directory.Move(legacyModDirectory, modDirectory); }
            catch { /* if another process owns it, the checks below will report it as missing */ }
        }
        var addonsDirectory = Path.Combine(modDirectory, "Addons");

        // These checks return in order, so the message names the first missing piece.
        if (!Directory.Exists(modDirectory))
            return new ModStatus { Mod = mod, Installed = false, Message = "پوشه مود در Resource پیدا نشد" };
        if (!Directory.Exists(addonsDirectory))
            return new ModStatus { Mod = mod, Installed = false, Message = "پوشه Addons پیدا نشد" };

        // Keep this intentionally lightweight: no hashing of every PBO on refresh.
        if (!Directory.EnumerateFiles(addonsDirectory, "*.pbo", SearchOption.TopDirectoryOnly).Any())
            return new ModStatus { Mod = mod, Installed = false, Message = "فایل PBO پیدا نشد" };

        return new ModStatus { Mod = mod, Installed = true, Message = "نصب است (Resource)" };
    }

    /// <summary>
    /// Reflects the flag only; a download may still be finishing its current chunk.
    /// </summary>
    public bool IsPaused => _isPaused;

    public void PauseDownloads()
    {
        // A repeated pause returns early, so the gate is taken at most once per pause.
        if (_isPaused) return;
        _isPaused = true;
        // Non-blocking: if no download is active the gate stays held (paused).
        _pauseGate.Wait(0);
    }

    /// <summary>
    /// Clearing the flag before releasing means progress reports after the release already show
    /// "Downloading".
    /// </summary>
    public void ResumeDownloads()
    {
        if (!_isPaused) return;
        _isPaused = false;
        try
        {
            // Gives the gate back so any WaitIfPausedAsync blocked on it can proceed.
            _pauseGate.Release();
        }
        catch (SemaphoreFullException)
        {
            // Gate was not held; nothing to release.
        }
    }

    /// <summary>
    /// Blocks only while the gate is held by a pause. Otherwise it returns at once, leaving the
    /// count at 1.
    /// </summary>
    private async Task WaitIfPausedAsync(CancellationToken token)
    {
        // Brief acquire-then-release meets chunk boundaries cleanly, even
        // across multiple Pause/Resume presses.
        await _pauseGate.WaitAsync(token);
        // Releasing right away keeps the gate free for PauseDownloads to take again later.
        _pauseGate.Release();
    }

    /// <summary>
    /// Network failures never end the outer loop; it exits only when the archive is complete and a
    /// valid ZIP, or when the token is cancelled. The partial file under .CyvoRixTemp/downloads is
    /// what carries progress between attempts.
    /// </summary>
    public async Task DownloadAndInstallAsync(
        string dayZDirectory,
        ModEntry mod,
        IProgress<DownloadProgressInfo>? progress,
        CancellationToken token)
    {
        // No URL is an error here, unlike GetRemoteSizeAsync, which falls back quietly.
        if (string.IsNullOrWhiteSpace(mod.DownloadUrl))
            throw new InvalidOperationException($"Download URL is not configured for {mod.Name}.");

        var tempRoot = Path.Combine(dayZDirectory, ".CyvoRixTemp");
        var downloads = Path.Combine(tempRoot, "downloads");
        Directory.CreateDirectory(downloads);

        // Each invalid file-name character becomes '_', for example "@Mod:X" becomes "@Mod_X", so
        // the name is usable as a temp file name.
        var safeName = string.Concat(mod.Folder.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var archive = Path.Combine(downloads, safeName + ".zip.part");
        // Both the extract folder and the final destination must lie strictly inside their base
        // folders. Otherwise nothing is downloaded.
        if (!TryCombineWithin(Path.Combine(tempRoot, "extract"), safeName, out var extractRoot)
            || !TryCombineWithin(Path.Combine(dayZDirectory, ResourceFolderName), mod.Folder, out var destination))
            throw new InvalidOperationException($"Mod folder is not valid for {mod.Name}.");
        // A configured size of 0 or less counts as unknown.
        var expectedSize = mod.Size > 0 ? mod.Size : (long?)null;
        long? knownTotalSize = null;
        const int retryDelaySeconds = 3;
        Exception? reconnectReason = null;

        // Keep reconnecting until this file succeeds. Users often close their
        // connection/VPN deliberately; the launcher just waits and resumes.
        while (true)
        {
            // Cancellation and pause are checked before any disk or network work on every pass.
            token.ThrowIfCancellationRequested();
            await WaitIfPausedAsync(token);

            // The partial file's length is the resume offset for this pass.
            var existingSize = File.Exists(archive) ? new FileInfo(archive).Length : 0L;
            // Fully downloaded previously (cancel + validate + retry) - skip network.
            if (expectedSize is > 0 && existingSize == expectedSize
                && await IsValidZipAsync(archive, token))
            {
                break;
            }
            // A file larger than the configured size cannot be a prefix of the right archive, so
            // it is discarded.
            if (expectedSize is > 0 && existingSize > expectedSize)
            {
                File.Delete(archive);
                existingSize = 0;
            }
            // plannedResume records that some client returned a response, and completed ends both
            // loops.
            var plannedResume = false;
            var completed = false;
            foreach (var client in DownloadClients())
            {
                token.ThrowIfCancellationRequested();
                await WaitIfPausedAsync(token);

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, mod.DownloadUrl);
                    // With 40 MB already on disk, this asks for bytes 40,971,520 onward.
                    if (existingSize > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingSize, null);

                    // Only headers are awaited here; the body is streamed below.
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    plannedResume = true;
                    // A Range past the end (416) cannot be resumed, so the file starts again.
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) File.Delete(archive);
                    // After a 416 the file is already gone, so the catch below sees length 0 and
                    // the next attempt starts from scratch.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

                    // Only 206 counts as a resume. Any other success status is treated as a full
                    // body.
                    var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                    // Some mirrors ignore Range and return 200 OK with the full file.
                    // Appending that response after the partial bytes corrupts the ZIP,
                    // leaving no End-Of-Central-Directory signature. Restart cleanly.
                    if (existingSize > 0 && !resumed)
                    {
                        File.Delete(archive);
                        existingSize = 0;
                    }

                    // The total is taken from Content-Range first, then from a full 200 body's
                    // length. For a 206 without a total, for example 40 MB on disk plus a 60 MB
                    // body, it is 100 MB.
                    var contentLength = response.Content.Headers.ContentLength;
                    var contentRangeLength = response.Content.Headers.ContentRange?.Length;
                    if (contentRangeLength is > 0)
                        knownTotalSize = contentRangeLength.Value;
                    else if (!resumed && contentLength is > 0)
                        knownTotalSize = contentLength.Value;
                    else if (resumed && contentLength is > 0)
                        knownTotalSize = existingSize + contentLength.Value;

                    // The configured size is used only when the response gave no total.
                    var totalLength = knownTotalSize ?? expectedSize;
                    // Append only when the server honoured the Range; every other case truncates
                    // the file.
                    var writeMode = existingSize > 0 && resumed ? FileMode.Append : FileMode.Create;
                    var downloaded = existingSize;
                    var lastLogged = downloaded;
                    var speedTimer = System.Diagnostics.Stopwatch.StartNew();
                    progress?.Report(new DownloadProgressInfo
                    {
                        ModName = mod.Name,
                        DownloadedBytes = downloaded,
                        TotalBytes = totalLength,
                        Percent = totalLength is > 0 ? Math.Min(100, downloaded * 100d / totalLength.Value) : 0,
                        BytesPerSecond = 0,
                        State = existingSize > 0 ? "Resuming" : "Downloading"
                    });

                    await using var source = await response.Content.ReadAsStreamAsync(token);
                    await using var target = new FileStream(archive, writeMode, FileAccess.Write, FileShare.Read, 256 * 1024, true);
                    // Each read is at most 256 KiB, which is also how often the pause and cancel
                    // checks run.
                    var buffer = new byte[256 * 1024];
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // Pause takes effect at chunk boundaries, so a paused
                        // download continues where it stopped.
                        await WaitIfPausedAsync(token);
                        var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                        // A zero-length read is the end of the response body.
                        if (read == 0)
                        {
                            await target.FlushAsync(token);
                            // Closed first: Windows refuses the validation's read while a writer is open.
                            await target.DisposeAsync();
                            var archiveLength = new FileInfo(archive).Length;
                            // A short body, for example 70 MB of 100 MB, throws. The catch below
                            // keeps those 70 MB for the next Range request.
                            if (totalLength is > 0 && archiveLength < totalLength.Value)
                                throw new IOException($"Connection ended early at {FormatBytes(archiveLength)} of {FormatBytes(totalLength.Value)}.");
                            // An invalid ZIP is also handled by the catch below: the file is kept
                            // and another pass starts from its full length.
                            if (!await IsValidZipAsync(archive, token))
                                throw new InvalidDataException($"Downloaded data for {mod.Name} is not a valid ZIP archive.");
                            // Clearing the reason marks this pass as clean before leaving the
                            // loops.
                            reconnectReason = null;
                            completed = true;
                            break;
                        }
                        // Bytes are written before the counter is raised, so DownloadedBytes never
                        // runs ahead of the file.
                        await target.WriteAsync(buffer.AsMemory(0, read), token);
                        downloaded += read;

                        // Sample throughput about twice a second.
                        if (speedTimer.ElapsedMilliseconds >= 500)
                        {
                            // Speed is bytes since the last sample divided by elapsed time, for
                            // example 3 MB in 0.6 s gives 5 MB/s. The 0.001 floor prevents
                            // division by zero.
                            var speed = (downloaded - lastLogged) / Math.Max(0.001, speedTimer.Elapsed.TotalSeconds);
                            lastLogged = downloaded;
                            speedTimer.Restart();
                            progress?.Report(new DownloadProgressInfo
                            {
                                ModName = mod.Name,
                                DownloadedBytes = downloaded,
                                TotalBytes = totalLength,
                                Percent = totalLength is > 0 ? Math.Min(100, downloaded * 100d / totalLength.Value) : 0,
                                BytesPerSecond = speed,
                                State = _isPaused ? "Paused" : "Downloading"
                            });
                        }
                    }
                    // Reached only after the completed branch, so no later client is tried.
                    break;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception network)
                {
                    // Every non-cancellation failure lands here, including HTTP errors, short
                    // bodies and bad ZIPs, and the next client is then tried.
                    reconnectReason = network;
                    // The length is reread from disk because the file may have grown, been deleted
                    // by a 416 or 200, or be missing.
                    var interruptedSize = File.Exists(archive) ? new FileInfo(archive).Length : 0L;
                    existingSize = interruptedSize;
                    progress?.Report(new DownloadProgressInfo
                    {
                        ModName = mod.Name,
                        DownloadedBytes = interruptedSize,
                        TotalBytes = knownTotalSize ?? expectedSize,
                        Percent = knownTotalSize is > 0 || expectedSize is > 0
                            ? Math.Min(100, interruptedSize * 100d / (knownTotalSize ?? expectedSize)!.Value)
                            : 0,
                        BytesPerSecond = 0,
                        State = $"Connection lost - retrying in {retryDelaySeconds}s"
                    });
                    // IMPORTANT: keep the partial file. Do not delete temps or count
                    // attempts. A new Range GET continues from its exact byte length.
                }
            }

            // Otherwise both clients failed this pass. It waits 3 s, cancellably, and starts over
            // with the current partial file.
            if (completed)
                break;

            await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), token);
            if (plannedResume || reconnectReason is not null)
                continue;

            reconnectReason = new HttpRequestException("No download endpoint was available.");
        }

        // From here the archive on disk is complete and opened as a ZIP.
        progress?.Report(new DownloadProgressInfo
        {
            ModName = mod.Name,
            DownloadedBytes = new FileInfo(archive).Length,
            TotalBytes = knownTotalSize ?? expectedSize ?? new FileInfo(archive).Length,
            Percent = 100,
            BytesPerSecond = 0,
            State = "Extracting"
        });

        // The hash is checked only when one is configured. ToHexString gives uppercase, so the
        // comparison ignores case.
        if (!string.IsNullOrWhiteSpace(mod.Sha256))
        {
            // The mismatch exception leaves this method directly; it is not retried by the loop
            // above.
            var actual = await ComputeSha256Async(archive, token);
            if (!actual.Equals(mod.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The bad archive goes, so the next attempt downloads it again.
                File.Delete(archive);
                throw new InvalidDataException($"SHA256 mismatch for {mod.Name}.");
            }
        }

        // Clearing the extract folder first keeps leftovers from an earlier run out of the copy.
        if (Directory.Exists(extractRoot)) Directory.Delete(extractRoot, true);
        Directory.CreateDirectory(extractRoot);
        // Extraction overwrites files with the same name.
        ZipFile.ExtractToDirectory(archive, extractRoot, true);

        var resourceDirectory = Path.Combine(dayZDirectory, ResourceFolderName);
        Directory.CreateDirectory(resourceDirectory);

        // Accept either the mod folder or its contents at the zip root, then
        // place the final mod directory under DayZ/Resource.
        var preferred = Path.Combine(extractRoot, mod.Folder);
        // If the ZIP has a top-level folder named like the mod, only that folder is installed.
        // Otherwise the whole extracted root becomes the mod folder.
        var sourceDirectory = Directory.Exists(preferred) ? preferred : extractRoot;
        // The old install is removed before the copy, so files dropped in the new version do not
        // linger.
        if (Directory.Exists(destination)) Directory.Delete(destination, true);
        CopyDirectory(sourceDirectory, destination);

        // Release finished payloads immediately. Keeping ZIPs/extracted copies
        // in .CyvoRixTemp can look like tens of GB of "missing" disk.
        var archiveBytes = new FileInfo(archive).Length;
        // The archive length was read above, before this delete, so the final report can still
        // show it when no size is known.
        try { File.Delete(archive); } catch { /* best-effort cleanup */ }
        try { if (Directory.Exists(extractRoot)) Directory.Delete(extractRoot, true); }
        catch { /* best-effort cleanup; app still works without Temp entries */ }

        // DownloadedBytes prefers the known total over the actual archive length.
        progress?.Report(new DownloadProgressInfo
        {
            ModName = mod.Name,
            DownloadedBytes = knownTotalSize ?? expectedSize ?? archiveBytes,
            TotalBytes = knownTotalSize ?? expectedSize,
            Percent = 100,
            BytesPerSecond = 0,
            State = "Installed"
        });
    }

    /// <summary>
    /// Returns false instead of throwing for any failure, including a missing file or a locked
    /// file.
    /// </summary>
    private static async Task<bool> IsValidZipAsync(string path, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Fewer than 4 bytes cannot hold a ZIP signature.
            if (stream.Length < 4) return false;
            var signature = new byte[4];
            if (await stream.ReadAsync(signature.AsMemory(0, 4), token) != 4) return false;
            var localHeader = signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 0x03 && signature[3] == 0x04;
            var emptyArchive = signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 0x05 && signature[3] == 0x06;
            var spannedArchive = signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 0x07 && signature[3] == 0x08;
            // The first four bytes must match one of the three ZIP signatures. This quickly
            // rejects, for example, an HTML error page saved as the archive.
            if (!(localHeader || emptyArchive || spannedArchive)) return false;

            stream.Position = 0;
            // Opening in read mode parses the central directory, so a truncated file usually fails
            // here.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            // Reading the count forces the entry list to load; any exception falls to the catch.
            _ = archive.Entries.Count;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the combined path resolves strictly inside baseDirectory. combined is always
    /// set, even when the result is false.
    /// </summary>
    private static bool TryCombineWithin(string baseDirectory, string relativePath, out string combined)
    {
        combined = Path.Combine(baseDirectory, relativePath);
        // Combining with "." and taking the full path normalizes the base, so the prefix test
        // compares like with like.
        var basePath = Path.GetFullPath(Path.Combine(baseDirectory, "."));
        // The trailing separator stops "C:\G\Resource2" from matching a base of "C:\G\Resource".
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(combined);
        // With a base of "C:\G\Resource", "ModA" passes, while "..\ModA", an empty name or the
        // base itself fail the length or prefix test.
        return fullPath.Length > prefix.Length && fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bytes = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A recursive merge copy: files at each level overwrite any same-named files, and extra files
    /// already at the destination stay.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        // Creating the destination first means empty source folders are still reproduced.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Deletes a directory tree, retrying briefly on IO or access errors, and never throws.
    /// </summary>
    private static async Task DeleteWithRetryAsync(string path)
    {
        // There are at most five tries. After failures on tries 1 to 4 it waits 250, 500, 750 and
        // 1000 ms; a fifth failure, or any other exception, returns silently.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                return;
            }
            catch (IOException) when (attempt < 4) { await Task.Delay(250 * (attempt + 1)); }
            catch (UnauthorizedAccessException) when (attempt < 4) { await Task.Delay(250 * (attempt + 1)); }
            catch { return; }
        }
    }

    /// <summary>
    /// Formats a byte count with up to two decimals in binary units, for example 1536 gives "1.5
    /// KB" and 5,000,000 gives "4.77 MB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        // Division stops at TB, so very large values stay in TB instead of running past the end of
        // the unit array.
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }
}
