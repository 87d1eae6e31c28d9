using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using AlraRen.Engine.Shared;

namespace AlraRen.App.Services;

/// <summary>
/// The update folder's latest.json: the newest version, its installer (absolute, or relative to
/// the folder) and the installer's SHA-256 in hex.
/// </summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256);

/// <summary>
/// Checks the update folder named by the <see cref="FeedUrlKey"/> setting for a newer version,
/// downloads its installer, checks the installer's SHA-256 and starts it. The code names no
/// address of its own.
/// </summary>
public sealed class UpdateService
{
    /// <summary>settings.json key holding the update folder's URL (the folder that holds latest.json).</summary>
    public const string FeedUrlKey = "update-feed-url";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web);
    private readonly IConfigPersistence _config;

    public UpdateService(IConfigPersistence config) => _config = config;

    public string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Returns the manifest when it offers a newer version than this one, otherwise null.</summary>
    public async Task<UpdateManifest?> CheckForUpdatesAsync()
    {
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(new Uri(await FeedUriAsync(), "latest.json"), ManifestOptions)
            ?? throw new InvalidDataException("latest.json is empty.");
        return Version.Parse(manifest.Version) > Version.Parse(CurrentVersion) ? manifest : null;
    }

    /// <summary>Downloads the installer to the temp folder and refuses it unless its SHA-256 matches the manifest.</summary>
    public async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<int> progress)
    {
        var uri = new Uri(await FeedUriAsync(), manifest.Url);
        var dir = Path.Combine(Path.GetTempPath(), "AlraRen", "Updates");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(uri.LocalPath));

        using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0)
                    progress.Report((int)(done * 100 / total.Value));
            }
        }

        if (!HashMatches(path, manifest.Sha256))
        {
            File.Delete(path);
            throw new InvalidDataException("The downloaded installer does not match the SHA-256 published in latest.json; it was deleted.");
        }

        progress.Report(100);
        return path;
    }

    /// <summary>Starts the installer after checking its hash once more, so a file changed since the download is not run.</summary>
    public void LaunchInstaller(string installerPath, string sha256)
    {
        if (!HashMatches(installerPath, sha256))
            throw new InvalidDataException("The installer no longer matches its published SHA-256.");
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }

    private static bool HashMatches(string path, string sha256)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private async Task<Uri> FeedUriAsync()
    {
        var url = await _config.LoadAsync<string>(FeedUrlKey);
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException($"No update address is set (settings.json key \"{FeedUrlKey}\").");
        // A trailing slash makes latest.json and relative installer names resolve inside the folder.
        return new Uri(url.EndsWith('/') ? url : url + "/");
    }
}
