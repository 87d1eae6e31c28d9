/*
 * Tests the update service against a loopback HTTP listener that serves a latest.json manifest and
 * an installer under /updates. Serve writes that feed address into a temporary JSON config that
 * the service is built from. A published 1.0.1 must be offered and 1.0.0 must not. A downloaded
 * installer must be kept only when its SHA-256 matches the manifest.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AlraRen.App.Services;
using AlraRen.Engine.CollectionManager;
using Xunit;

namespace AlraRen.Tests;

public class UpdateServiceTests
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");

    /// <summary>Serves the given files from a loopback listener; the update address goes into the setting.</summary>
    private static async Task<(UpdateService Service, HttpListener Listener)> Serve(string version, string sha256)
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var files = new Dictionary<string, byte[]>
        {
            ["/updates/latest.json"] = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"AlraRenSetup.exe\",\"sha256\":\"{sha256}\"}}"),
            ["/updates/AlraRenSetup.exe"] = Installer,
        };
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // This background loop answers each request: known paths get their bytes, anything else
        // gets 404, and Close ends the response.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    await ctx.Response.OutputStream.WriteAsync(body);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        // A unique temp path keeps each test's config separate.
        var config = new JsonConfigPersistence(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        await config.SaveAsync(UpdateService.FeedUrlKey, $"http://127.0.0.1:{port}/updates");
        return (new UpdateService(config), listener);
    }

    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.0.0", false)]
    public async Task OnlyANewerVersionIsOffered(string published, bool offered)
    {
        // The "00" hash is irrelevant here because only the version check runs.
        var (service, listener) = await Serve(published, "00");
        // Disposing the listener stops the serving loop once the check is done.
        using (listener)
            Assert.Equal(offered, await service.CheckForUpdatesAsync() is not null);
    }

    [Fact]
    public async Task InstallerIsKeptOnlyWhenItsHashMatches()
    {
        // Convert.ToHexString yields uppercase hex of the real installer's hash.
        string good = Convert.ToHexString(SHA256.HashData(Installer));
        var (service, listener) = await Serve("2.0.0", good);
        using (listener)
        {
            var manifest = (await service.CheckForUpdatesAsync())!;
            string path = await service.DownloadInstallerAsync(manifest, new Progress<int>());
            Assert.Equal(Installer, File.ReadAllBytes(path));

            // Sixty-four zeros cannot match the installer's hash, so the download must throw
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                service.DownloadInstallerAsync(manifest with { Sha256 = new string('0', 64) }, new Progress<int>()));
            // The failed download must leave no file at the path the good download returned.
            Assert.False(File.Exists(path));
        }
    }
}
