/*
 * Holds migration settings bound from configuration by AddCoreMigration; MigrationUserName keeps
 * "MigrationTool" when configuration leaves it unset.
 */
namespace Dorvatix.Common
{
    public class MigrationOptions
    {
        public string LicenseKey { get; set; }
        public bool UpdateLicensingQuota { get; set; }
        public bool SetChangedOnPublish { get; set; }
        public bool VerboseMode { get; set; }
        public bool SkipValidation { get; set; }
        public bool UseTls12 { get; set; }
        public string MigrationUserName { get; set; } = "MigrationTool";
    }
}
