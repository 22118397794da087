/*
 * Tests the update manager and the release tooling. LocalServer serves a dictionary of bodies on a
 * loopback port, and each update test points ConfigService's manifest URL and channel at it before
 * calling UpdateManager. CheckForUpdateAsync reads the manifest, BuildChangelogText renders its
 * notes, and InstallPackageAsync downloads and verifies the package. The last two tests run
 * ReleaseInfoService on a copied slice of the repository and on the changelog formatter.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData(null, null, "", false)]                     // no manifest address
    [InlineData(AppVersion.Current, "release", "", false)]  // not newer
    [InlineData("1.0.0.0", "beta", "", false)]              // another channel
    [InlineData("1.0", null, "", true)]                     // newer; no channel is release
    [InlineData("v1.0.0.0", "beta", "beta", true)]
    public async Task Check_ReportsAnUpdateOnlyForANewerVersionOnTheChannel(string? version, string? channel, string configuredChannel, bool expected)
    {
        using var server = new LocalServer();
        server.Files["/manifest.json"] = Json(new { version, channel, url = server.Prefix + "setup.exe" });
        // A null version means no manifest URL, so the check has nothing to fetch and reports no
        // update.
        ConfigService.Current.UpdateManifestUrl = version == null ? string.Empty : server.Prefix + "manifest.json";
        // An empty configured channel and a manifest without a channel both count as release, and
        // a leading v on the version is accepted.
        ConfigService.Current.UpdateChannel = configuredChannel;

        var package = await UpdateManager.CheckForUpdateAsync(null, CancellationToken.None);

        Assert.Equal(expected, package.HasUpdate);
    }

    [Theory]
    [InlineData("ru", "Новое")]
    [InlineData("en", "Only notes")]  // no changelog in this language: the notes
    public async Task Changelog_IsTheOneInTheCurrentLanguageElseTheNotes(string language, string expected)
    {
        using var server = new LocalServer();
        server.Files["/manifest.json"] = Json(new
        {
            version = "9.0",
            notes = "Only notes",
            changelog_i18n = new Dictionary<string, object> { ["ru"] = new { added = new[] { "Новое" } } },
        });
        ConfigService.Current.UpdateManifestUrl = server.Prefix + "manifest.json";
        ConfigService.Current.UpdateChannel = UpdateManager.ChannelRelease;
        // The language is process-wide, so the old one is restored in finally.
        var before = LocalizationService.CurrentLanguage;
        try
        {
            LocalizationService.SetLanguage(language);
            var text = UpdateManager.BuildChangelogText(await UpdateManager.CheckForUpdateAsync(null, CancellationToken.None));

            Assert.Contains(expected, text);
            // Only one source appears: the changelog for the current language when it has one,
            // else the notes.
            Assert.DoesNotContain(expected == "Новое" ? "Only notes" : "Новое", text);
        }
        finally
        {
            LocalizationService.SetLanguage(before);
        }
    }

    [Theory]
    [InlineData(1, false)]  // size differs
    [InlineData(0, true)]   // SHA-256 differs
    public async Task Install_RefusesAPackageThatDoesNotMatchTheManifest(int sizeError, bool wrongHash)
    {
        var body = Encoding.UTF8.GetBytes("installer bytes");
        var name = "setup-" + Guid.NewGuid().ToString("N") + ".exe";
        using var server = new LocalServer();
        server.Files["/" + name] = body;
        // The size and hash are built from the real body, with one of them spoiled in each case.
        server.Files["/manifest.json"] = Json(new
        {
            version = "9.0",
            url = server.Prefix + name,
            size = body.Length + sizeError,
            sha256 = Convert.ToHexString(SHA256.HashData(wrongHash ? Encoding.UTF8.GetBytes("other") : body)),
        });
        ConfigService.Current.UpdateManifestUrl = server.Prefix + "manifest.json";
        ConfigService.Current.UpdateChannel = UpdateManager.ChannelRelease;
        var package = await UpdateManager.CheckForUpdateAsync(null, CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManager.InstallPackageAsync(package, null, false, CancellationToken.None));
        // After the refusal, no copy of the package remains in the tabletka-update temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "tabletka-update", name)));
    }

    [Fact]
    public void ApplyVersionAcrossProject_RewritesTheVersionInACopyOfTheTree()
    {
        // Walks up from the test output folder to the one holding the project file. If no folder
        // holds it, Parent becomes null and the next check throws.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "tabletkav2.csproj")))
            repo = repo.Parent!;
        var root = Directory.CreateTempSubdirectory("tabletka-tree-").FullName;
        try
        {
            // Copies only the three source files whose version text is rewritten, so the real tree
            // stays untouched.
            foreach (var rel in new[] { "tabletkav2.csproj", Path.Combine("localization", "en_us.json"), Path.Combine("src", "tabletka", "Services", "ReleaseInfoService.cs") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
                File.Copy(Path.Combine(repo.FullName, rel), Path.Combine(root, rel));
            }
            // The same desktop text goes at the root and in a subfolder, and only the root file
            // should change.
            const string desktop = "X-KDE-PluginInfo-Version=0.9.8.64\nName=tabletka 0.9.8.64\n";
            File.WriteAllText(Path.Combine(root, "tabletka.desktop"), desktop);
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "nested.desktop"), desktop);
            Directory.CreateDirectory(Path.Combine(root, "manifests", "sd61.6"));
            // This manifest file holds a download URL with the version as one path segment.
            File.WriteAllText(Path.Combine(root, "manifests", "sd61.6", "node.jsonc"), "\"https://host/0.9.8.64/win-x64/nssm.exe\"");

            // The version is padded and prefixed with v, and both are stripped. The call returns
            // the changed files relative to the root.
            var updated = ReleaseInfoService.ApplyVersionAcrossProject(root, " v1.2.3.4 ");

            Assert.Equal(new[] { "tabletka.desktop", "tabletkav2.csproj", "localization/en_us.json", "src/tabletka/Services/ReleaseInfoService.cs", Path.Combine("manifests", "sd61.6", "node.jsonc") }.Order(), updated.Order());
            Assert.Contains("<Version>1.2.3.4</Version>", File.ReadAllText(Path.Combine(root, "tabletkav2.csproj")));
            // The changelog key keeps the old version's digits, while its text takes the new
            // version.
            Assert.Contains("\"release_changelog_v09864\": \"tabletka 1.2.3.4\\n", File.ReadAllText(Path.Combine(root, "localization", "en_us.json")));
            Assert.Contains("public const string CurrentVersion = \"1.2.3.4\";", File.ReadAllText(Path.Combine(root, "src", "tabletka", "Services", "ReleaseInfoService.cs")));
            Assert.Equal("X-KDE-PluginInfo-Version=1.2.3.4\nName=tabletka 1.2.3.4\n", File.ReadAllText(Path.Combine(root, "tabletka.desktop")));
            Assert.Equal(desktop, File.ReadAllText(Path.Combine(root, "sub", "nested.desktop")));
            Assert.Equal("\"https://host/1.2.3.4/win-x64/nssm.exe\"", File.ReadAllText(Path.Combine(root, "manifests", "sd61.6", "node.jsonc")));
            // A missing root throws DirectoryNotFoundException, and a blank version throws
            // ArgumentException.
            Assert.Throws<DirectoryNotFoundException>(() => ReleaseInfoService.ApplyVersionAcrossProject(Path.Combine(root, "missing"), "1.0"));
            Assert.Throws<ArgumentException>(() => ReleaseInfoService.ApplyVersionAcrossProject(root, " "));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void FormatChangelog_HeadsItsSectionsWithTheVersionAskedFor()
    {
        // The version passed in, not CurrentVersion, heads the sections, prefixed with v.
        var text = ReleaseInfoService.FormatChangelog("1.2.3.4");

        Assert.Contains("v1.2.3.4 ", text);
        Assert.DoesNotContain(ReleaseInfoService.CurrentVersion, text);
    }

    /// <summary>
    /// Default options keep property names as written, so manifest keys such as changelog_i18n
    /// reach the server unchanged.
    /// </summary>
    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>Serves <see cref="Files"/> (path → body) on a free port of 127.0.0.1.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Dictionary<string, byte[]> Files { get; } = new();

        public string Prefix { get; }

        /// <summary>
        /// Takes a free loopback port from a port-0 TcpListener, which is stopped before
        /// HttpListener binds the port. It then runs the serving loop in a background task.
        /// </summary>
        public LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes this call throw, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                // Only the path is matched, so query strings are ignored. Unknown paths get a 404
                // with an empty body.
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener is also what stops ServeAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
