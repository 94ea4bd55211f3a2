/*
 * The example site as the start script runs it, in-process: the ImageVault server on the
 * example's image bank and the CMP server, each on a free loopback port, and the site with its
 * seed content pointed at them. Each test class gets a fresh site; tests run one at a time because
 * the CMS keeps ServiceLocator.Current for the site built last.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvatix.Tests;

public class ExampleSite : IAsyncLifetime
{
    public static readonly string Root = FindRoot();

    private WebApplication _imageVault;
    private WebApplication _cmp;

    public WebApplicationFactory<Dorvatix.Example.PageController> Factory { get; private set; }
    public HttpClient Client { get; private set; }
    public IServiceProvider Services => Factory.Services;

    /// <summary>
    /// Settings that differ from the example's appsettings.json, such as the signed-in roles.
    /// </summary>
    protected virtual IDictionary<string, string> Settings => new Dictionary<string, string>();

    public T Get<T>() => Services.GetRequiredService<T>();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Dorvatix.sln")))
            folder = folder.Parent;
        return folder.FullName;
    }

    public async Task InitializeAsync()
    {
        _imageVault = ImageVaultServer.ImageVaultServerApp.Build(new[]
        {
            "--port", "0", "--bank", Path.Combine(Root, "example", "ImageBank"),
            "--ImageVaultServer:ClientIdentity=dorvatix-example", "--ImageVaultServer:ClientSecret=example-secret"
        });
        _cmp = CmpServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _imageVault.StartAsync();
        await _cmp.StartAsync();
        var settings = new Dictionary<string, string>
        {
            ["ImageVault:Client:Url"] = _imageVault.Urls.First() + "/",
            ["Cmp:BaseUrl"] = _cmp.Urls.First() + "/"
        };
        foreach (var setting in Settings)
            settings[setting.Key] = setting.Value;
        Factory = new WebApplicationFactory<Dorvatix.Example.PageController>().WithWebHostBuilder(host =>
        {
            foreach (var setting in settings)
                host.UseSetting(setting.Key, setting.Value);
        });
        Client = Factory.CreateClient();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await _imageVault.DisposeAsync();
        await _cmp.DisposeAsync();
    }
}
