/*
 * Registers two entries in the CMS global admin menu, each pointing to an Index resource of this
 * module. The browser entry is always hidden, and the migration entry is always shown.
 */
using System.Collections;
using System.Collections.Generic;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;

namespace Dorvatix.ImageVaultMigration;

[MenuProvider]
public class ImageVaultMigrationMenuProvider : IMenuProvider {
    public IEnumerable<MenuItem> GetMenuItems() {
        var browserMenuItem = new UrlMenuItem("Dorvatix ImageVault browser", "/global/cms/admin/dorvatixImageVaultBrowser", Paths.ToResource(GetType(), "ImageVaultBrowser/Index")) {
            // Never shown in the menu, so only the migration entry appears.
            IsAvailable = _ => false,
            SortIndex = 100
        };

        var migrationMenuItem = new UrlMenuItem("Dorvatix ImageVault migration", "/global/cms/admin/dorvatixImageVaultMigration", Paths.ToResource(GetType(), "ImageVaultMigration/Index")) {
            IsAvailable = _ => true,
            SortIndex = 100
        };

        return new List<MenuItem> { browserMenuItem, migrationMenuItem };
    }
}
