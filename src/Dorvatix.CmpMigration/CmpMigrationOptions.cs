/*
 * Settings bound from the CmsUI configuration section: the licence key that CheckAuthentication
 * validates and the CMS-to-library field mapping.
 */
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace Dorvatix.CmpMigration
{
    [Options(ConfigurationSection = "CmsUI")]
    public class CmpMigrationOptions
    {
        public string LicenseKey { get; set; }
        
        public Dictionary<string, string> FieldMappings { get; set; }
    }
}
