/*
 * Stand-in for the Dorvatix licensing service client, which no registry serves. It holds only the
 * members Dorvatix.Common.Validator and the ImageVault migration screen call. There is no licence
 * server to ask, so it always refuses: GetLicenseAsync answers "not valid" with no licence, and the
 * usage calls throw LicenseException. No key passes it.
 */
using System.Text.Json;

namespace Dorvatix.Licensing
{
    public class LicenseService
    {
        public const string RefusalMessage = "No licence server is available to this installation, so the licence key cannot be validated.";

        public Task<GetLicenseResponse> GetLicenseAsync(string licenseKey, bool useTls12)
        {
            return Task.FromResult(new GetLicenseResponse { IsValid = false, ErrorMessage = RefusalMessage });
        }

        public Task<CheckFeatureUsagesResponse> CheckFeatureUsagesAsync(string licenseKey, UsageData usageData, bool useTls12)
        {
            throw new LicenseException(RefusalMessage);
        }

        public Task ReportUsagesAsync(string licenseKey, UsageData usageData, bool useTls12)
        {
            throw new LicenseException(RefusalMessage);
        }
    }

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    public class GetLicenseResponse
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public License License { get; set; }
    }

    public class License
    {
        public Product Product { get; set; }
        public List<LicenseRule> Rules { get; set; } = new();
    }

    public class Product
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class Feature
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class LicenseRule
    {
        public Feature Feature { get; set; }
        public JsonElement? Remaining { get; set; }
    }

    public class FeatureUsage
    {
        public Feature Feature { get; set; }
        public decimal? Value { get; set; }
    }

    public class CheckFeatureUsagesResponse
    {
        public List<FeatureUsage> FeatureUsages { get; set; } = new();
    }

    /// <summary>
    /// Usage values keyed by feature code, as sent to the licence server.
    /// </summary>
    public class UsageData
    {
        public Dictionary<string, decimal?> Data { get; } = new();

        public static UsageData Create() => new();

        public UsageData AddData(string featureCode, decimal? value)
        {
            Data[featureCode] = value;
            return this;
        }
    }
}
