/*
 * Updates one content item's properties from an int-to-string mapping, the settings and the vault
 * list, and returns a PropertyUpdaterResult.
 */
using System.Collections.Generic;
using EPiServer.Core;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.Common.Data;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public interface IPropertyUpdater
    {
        PropertyUpdaterResult UpdateProperties(IContent content, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults);
    }
}
