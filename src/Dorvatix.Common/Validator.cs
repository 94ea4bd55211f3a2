/*
 * Checks a licence key against the licensing service and counts imported items against the
 * imported-contents feature. ValidateAsync returns a result object rather than throwing; a blank
 * key, an invalid licence, a missing rule or no remaining quota each give Result false with a
 * title and message. UpdateQuotaAsync reads the current usage count, adds one and reports the new
 * total, throwing once it would pass 1000. ValidateNameAsync throws unless the licence belongs to
 * the expected product.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorvatix.Licensing;

namespace Dorvatix.Common
{
    public static class Validator
    {
        /// <summary>
        /// Feature code used both by the quota check and by the usage report, so both work on the
        /// same counter.
        /// </summary>
        const string ContentItemsRule = "imported-contents";

        /// <summary>
        /// Validate license key with different checks
        /// </summary>
        /// <param name="licenseKey">The license key</param>
        /// <param name="quotaCheck">Ensure that the license has enough quota</param>
        public static async Task<LicenseValidationResult> ValidateAsync(string licenseKey, bool quotaCheck, bool useTls12)
        {
            // A null, empty or whitespace key fails before the licensing service is called.
            if(string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LicenseValidationResult
                {
                    Result = false,
                    Title = "License not set",
                    Message = "License is not configured. Please use use `Dorvatix.Common.MigrationOptions` to configure it."
                };
            }

            var response = await GetLicenseAsync(licenseKey, useTls12);
            if (!response.IsValid)
            {
                return new LicenseValidationResult
                {
                    Result = false,
                    Title = "License validation",
                    Message = response.ErrorMessage
                };
            }

            // Without the quota check, a valid licence alone is enough.
            if (!quotaCheck)
            {
                return new LicenseValidationResult
                {
                    Result = true
                };
            }

            // A null License yields no rule, which gives the same failure as a licence without
            // this feature.
            var rule = response.License?.Rules.FirstOrDefault(x => x?.Feature?.Code == ContentItemsRule);
            if (rule == null)
            {
                return new LicenseValidationResult
                {
                    Result = false,
                    Title = "License validation",
                    Message = "Cannot find rule for import content"
                };
            }

            // Remaining must be present, readable as a decimal and non-zero; a remaining of 0
            // gives the "cannot import" result.
            if (rule.Remaining == null || !rule.Remaining.Value.TryGetDecimal(out var remaining) || remaining == 0)
            {
                return new LicenseValidationResult
                {
                    Result = false,
                    Title = "License validation",
                    Message = $"You cannot import more items. You need to request for another quota."
                };
            }

            return new LicenseValidationResult
            {
                Result = true
            };
        }

        public static async Task<GetLicenseResponse> GetLicenseAsync(string licenseKey, bool useTls12)
        {
            var licenseService = new LicenseService();

            return await licenseService.GetLicenseAsync(licenseKey, useTls12);
        }

        public static async Task<bool> UpdateQuotaAsync(string licenseKey, bool useTls12)
        {
            var usageData = UsageData.Create().AddData(ContentItemsRule, null);
            var licenseService = new LicenseService();
            // The response to this call supplies the count already recorded for the feature.
            var checkResponse = await licenseService.CheckFeatureUsagesAsync(licenseKey, usageData, useTls12);

            var feature = checkResponse.FeatureUsages.FirstOrDefault(x => x.Feature.Name == ContentItemsRule);
            // When the service returns no usage for the feature, nothing is reported and the call
            // still succeeds.
            if (feature == null)
                return true;

            // A null count counts as zero, so the first report sends 1; a stored 999 becomes 1000
            // and is reported, while 1000 becomes 1001 and throws.
            var value = feature.Value ?? default;
            value = value + 1;

            if (value > 1000)
                throw new LicenseException("Cannot import more items");

            // The incremented total is sent back as the new usage value.
            usageData = UsageData.Create().AddData(ContentItemsRule, value);
            await licenseService.ReportUsagesAsync(licenseKey, usageData, useTls12);
            return true;
        }

        public static async Task<bool> ValidateNameAsync(string licenseKey, string expectedName, bool useTls12)
        {
            var licenseService = new LicenseService();
            var response = await licenseService.GetLicenseAsync(licenseKey, useTls12);

            if (!response.IsValid)
                throw new LicenseException("There is no valid license for the plugin");

            // The match is on the product code, while the error message shows the product name.
            if (response?.License?.Product?.Code != expectedName)
                throw new LicenseException("Wrong license: " + response?.License?.Product?.Name);

            return true;
        }
    }

    /// <summary>
    /// Outcome of ValidateAsync; Title and Message are set only on failure.
    /// </summary>
    public class LicenseValidationResult
    {
        public bool Result { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
