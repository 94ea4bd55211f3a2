/*
 * The ImageVault SDK wrapper as AddImageVaultMigration registers it, against the ImageVault server
 * stand-in serving a small image bank written for these tests: paging, item metadata, downloads,
 * versions and authentication.
 */
using System.Diagnostics;
using System.Net;
using Dorvatix.ImageVaultMigration;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Dorvatix.Tests;

/// <summary>
/// Two vaults in name order, so Nature is vault 1 with items 1 to 6 (a to f) and Travel is vault 2
/// with item 7. Nature's b and e are in states the migration leaves out.
/// </summary>
public class ImageVaultBank : IAsyncLifetime
{
    public const string Identity = "test-client";
    public const string Secret = "test-secret";

    /// <summary>
    /// Each fixture instance gets its own folder under the temp path, named with a fresh GUID, so
    /// separate runs never share files; DisposeAsync removes it recursively.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dorvatix-bank-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set only once the server has started. It stays null before InitializeAsync completes, and it
    /// carries the port chosen for the "--port 0" argument.
    /// </summary>
    public string Url { get; private set; }
    private WebApplication server;

    public async Task InitializeAsync()
    {
        var files = new[] { "Nature/a.png", "Nature/b.png", "Nature/c.png", "Nature/d.png", "Nature/e.png", "Nature/f.png", "Travel/t.png" };
        // Index i doubles as the distinguishing last byte, so Bytes of any two files differ and a
        // download can be matched to exactly one file.
        for (var i = 0; i < files.Length; i++)
        {
            var path = Path.Combine(Folder, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The PNG signature and a byte of its own, so every file's bytes differ.
            File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, (byte)i });
        }

        // Keys are the same relative paths as the files above; a.png and f.png have no entry. The
        // paging test expects a, c, d and f back, so only b (Deleted) and e (Uploaded) are left
        // out of listings.
        File.WriteAllText(Path.Combine(Folder, "metadata.json"), """
            {
              "Nature/b.png": { "state": "Deleted" },
              "Nature/c.png": { "state": "Syncing" },
              "Nature/d.png": { "state": "New" },
              "Nature/e.png": { "state": "Uploaded" },
              "Travel/t.png": {
                "categories": [ "Travel", "Summer" ],
                "agreements": [ { "name": "Model release", "validTo": "2030-01-31T00:00:00" } ],
                "publishInformation": [ { "name": "Web", "url": "/campaigns/summer" } ]
              }
            }
            """);

        // Port 0 lets the operating system pick a free port. The credentials go in as
        // "--Section:Key=value" arguments, and Wrapper's default secret matches them.
        server = ImageVaultServer.ImageVaultServerApp.Build(new[]
        {
            "--port", "0", "--bank", Folder,
            "--ImageVaultServer:ClientIdentity=" + Identity, "--ImageVaultServer:ClientSecret=" + Secret
        });
        await server.StartAsync();
        Url = server.Urls.First();
    }

    /// <summary>
    /// Reads the file exactly as written, which makes it the expected value for download and
    /// version comparisons.
    /// </summary>
    public byte[] Bytes(string file) => File.ReadAllBytes(Path.Combine(Folder, file));

    public async Task DisposeAsync()
    {
        // The server is stopped and disposed before the folder is deleted, because it serves files
        // out of that folder.
        await server.StopAsync();
        await server.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The class fixture gives every test in this class one shared bank and one running server.
/// </summary>
public class ImageVaultSdkTests : IClassFixture<ImageVaultBank>
{
    private readonly ImageVaultBank bank;

    public ImageVaultSdkTests(ImageVaultBank bank)
    {
        this.bank = bank;
    }

    /// <summary>
    /// Built as the site builds it; the log lines the wrapper writes go into log when one is given.
    /// </summary>
    private IImageVaultSdkWrapper Wrapper(string secret = ImageVaultBank.Secret, List<string> log = null)
    {
        // A ChunkSize of 2 splits Nature's four listed items into chunks at offsets 0 and 2, the
        // two log lines the paging test expects.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ImageVault:Client:Url"] = bank.Url,
            ["ImageVault:Client:ClientIdentity"] = ImageVaultBank.Identity,
            ["ImageVault:Client:ClientSecret"] = secret,
            ["Dorvatix:Migration:ImageVault:ChunkSize"] = "2"
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddLogging(logging =>
        {
            // Without a list, no provider is added and the wrapper's log lines are not collected.
            if (log != null)
                logging.AddProvider(new ListLogger(log));
        });
        services.AddImageVaultMigration();
        // Every call builds a new container, so each Wrapper() call returns its own wrapper, with
        // nothing shared between calls except the log list passed in.
        return services.BuildServiceProvider().GetRequiredService<IImageVaultSdkWrapper>();
    }

    [Fact]
    public void Media_items_are_paged_by_ChunkSize_and_leave_out_items_in_excluded_states()
    {
        var log = new List<string>();

        var items = Wrapper(log: log).GetMediaItems(1).ToList();

        // Six Nature files minus b and e leaves four names, returned in file order across both
        // chunks.
        Assert.Equal(new[] { "a.png", "c.png", "d.png", "f.png" }, items.Select(x => x.Name));
        Assert.All(items, x => Assert.Equal("Nature", x.Metadata["IvVaultName"]));
        Assert.Contains("Retrieved 2 items in chunk at offset 0 for vault 1", log);
        Assert.Contains("Retrieved 2 items in chunk at offset 2 for vault 1", log);
    }

    [Fact]
    public void A_media_item_carries_categories_agreements_publishing_and_effects_as_metadata()
    {
        var wrapper = Wrapper();
        var vaults = wrapper.GetVaults();

        // Item 7 is Travel's t.png. The crop effect passed in is reported as IvEffectUsed
        // alongside the metadata from metadata.json.
        var edited = wrapper.GetMediaItem(7, vaults, new Effect[] { new CropEffect { X = 1, Y = 2, Width = 30, Height = 40 } }).Metadata;
        Assert.Equal("Travel", edited["IvVaultName"]);
        Assert.Equal("Travel, Summer", edited["IvCategories"]);
        Assert.Equal("""[{"Name":"Model release","ValidTo":"2030-01-31T00:00:00"}]""", edited["IvAgreement"]);
        Assert.Equal("""[{"Name":"Web","Url":"/campaigns/summer"}]""", edited["IvPublishingSources"]);
        Assert.Equal("""["Crop(x=1, y=2, width=30, height=40)"]""", edited["IvEffectUsed"]);

        // Item 3 is c.png. Its entry sets only a state, so no IvCategories key appears, and
        // without effects there is no IvEffectUsed key either. An unknown id gives null rather
        // than an exception.
        var plain = wrapper.GetMediaItem(3, vaults).Metadata;
        Assert.Equal("Nature", plain["IvVaultName"]);
        Assert.Equal("Syncing", plain["IvState"]);
        Assert.DoesNotContain("IvEffectUsed", plain.Keys);
        Assert.DoesNotContain("IvCategories", plain.Keys);
        Assert.Null(wrapper.GetMediaItem(999, vaults));
    }

    [Fact]
    public void A_download_sends_the_token_and_a_failing_one_gives_up_after_three_attempts()
    {
        var log = new List<string>();
        var wrapper = Wrapper(log: log);

        Assert.Equal(bank.Bytes("Nature/c.png"), wrapper.DownloadMedia(wrapper.GetMedia(3)));

        // Started just before the failing download. Three attempts separated by two 200 ms waits
        // cannot finish in under 400 ms.
        var watch = Stopwatch.StartNew();
        var failure = Assert.Throws<HttpRequestException>(() =>
            wrapper.DownloadMedia(new Media { Id = 999, Name = "gone.png", Url = "/imagevault/publishedmedia/999/gone.png" }));
        Assert.Equal(HttpStatusCode.NotFound, failure.StatusCode);
        // One log line per attempt, so exactly three lines prove that no fourth try was made.
        Assert.Equal(3, log.Count(line => line.StartsWith("Download attempt ")));
        Assert.True(watch.ElapsedMilliseconds >= 400, $"two waits of 200 ms, took {watch.ElapsedMilliseconds} ms");
    }

    [Fact]
    public void A_version_with_effects_is_downloaded_from_its_conversion_and_one_without_from_the_original()
    {
        var reference = new MediaReference { Id = 7, Effects = { new CropEffect { X = 1, Y = 2, Width = 30, Height = 40 } } };
        var log = new List<string>();

        // Both versions return t.png's bytes. Only the logged URL shows whether the effects path
        // or the original path was used.
        Assert.Equal(bank.Bytes("Travel/t.png"), Wrapper(log: log).GetVersion(reference, null));
        Assert.Equal(bank.Bytes("Travel/t.png"), Wrapper(log: log).GetVersion(new MediaReference { Id = 7 }, null));
        // Both wrappers write to the same list, so downloads[0] comes from the call with effects
        // and downloads[1] from the plain one.
        var downloads = log.Where(line => line.StartsWith("Downloading version from URL: ")).ToList();
        Assert.Equal(2, downloads.Count);
        Assert.Contains("/7/effects-", downloads[0]);
        Assert.Contains("/7/original/", downloads[1]);
    }

    [Fact]
    public void Authentication_holds_only_for_the_configured_secret()
    {
        Assert.True(Wrapper().IsAuthenticated());
        // A wrong secret makes IsAuthenticated return false; it does not throw.
        Assert.False(Wrapper("wrong-secret").IsAuthenticated());
    }

    /// <summary>
    /// One object serves as both provider and logger. The lock keeps the list consistent when log
    /// calls arrive from several threads.
    /// </summary>
    private sealed class ListLogger(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (lines)
                lines.Add(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
