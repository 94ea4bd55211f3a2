/*
 * Adds one admin menu entry that opens the migration page. IsAvailable always returns true, so
 * access rests on the controller's role check.
 */
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using System.Collections.Generic;

namespace Dorvatix.CmpMigration
{
    [MenuProvider]
    public class CmpMigrationMenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            // Resolves the module-relative URL of the controller's Index action.
            var url = Paths.ToResource(typeof(CmpMigrationMenuProvider), "CmpMigration/Index");
            var cmpMigrationButton = new UrlMenuItem("Dorvatix CMP Migration", "/global/cms/admin/tools/cmpmigration",
                url)
            {
                IsAvailable = _ => {
                    return true;
                },
                SortIndex = 100
            };

            return new List<MenuItem>
            {
                cmpMigrationButton
            };
        }
    }
}
