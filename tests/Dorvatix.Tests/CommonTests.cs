/*
 * Licence checks of Dorvatix.Common against the licensing stand-in, which refuses every key.
 */
using Dorvatix.Common;
using Dorvatix.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dorvatix.Tests;

public class CommonTests
{
    [Fact]
    public async Task Validator_refuses_a_blank_key_before_asking_and_a_set_key_by_the_service_answer()
    {
        // A key of only whitespace fails with the "License not set" title before the licensing
        // service is asked.
        var blank = await Validator.ValidateAsync(" ", quotaCheck: true, useTls12: false);
        Assert.False(blank.Result);
        Assert.Equal("License not set", blank.Title);

        var refused = await Validator.ValidateAsync("any-key", quotaCheck: true, useTls12: false);
        Assert.False(refused.Result);
        Assert.Equal("License validation", refused.Title);
        Assert.Equal(LicenseService.RefusalMessage, refused.Message);

        // The name check and the quota update throw LicenseException instead of returning a failed
        // result.
        await Assert.ThrowsAsync<LicenseException>(() => Validator.ValidateNameAsync("any-key", "cmp-dam-migration", false));
        await Assert.ThrowsAsync<LicenseException>(() => Validator.UpdateQuotaAsync("any-key", false));
    }

    [Fact]
    public void AddCoreMigration_binds_the_settings_and_applies_a_given_delegate_over_them()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Dorvatix:Migration:Options:VerboseMode"] = "true",
            ["Dorvatix:Migration:Options:MigrationUserName"] = "FromSettings"
        }).Build();

        // The settings are bound first and the delegate runs after them, so FromCode replaces
        // FromSettings while VerboseMode keeps its bound value of true.
        var options = new ServiceCollection()
            .AddSingleton<IConfiguration>(configuration)
            .AddCoreMigration(o => o.MigrationUserName = "FromCode")
            .BuildServiceProvider().GetRequiredService<IOptions<MigrationOptions>>().Value;

        Assert.Equal((true, "FromCode"), (options.VerboseMode, options.MigrationUserName));
    }
}
