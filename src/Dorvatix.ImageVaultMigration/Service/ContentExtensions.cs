/*
 * Derives a display status for CMS content: items that are not versionable count as published,
 * published items whose stop-publish time has passed count as expired, and all others take their
 * own version status cast to the extended enum.
 */
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.Cms.Shell.UI.Rest.Models.Internal;

namespace Dorvatix.ImageVaultMigration.Service
{
    internal static class ContentExtensions
    {
        public static ExtendedVersionStatus GetCalculatedStatus(this IContent content)
        {
            if (!(content is IVersionable versionable))
            {
                return ExtendedVersionStatus.Published;
            }
            else if (versionable.HasExpired())
            {
                return ExtendedVersionStatus.Expired;
            }
            return (ExtendedVersionStatus)versionable.Status;
        }

        public static bool HasExpired(this IVersionable content)
        {
            return content.Status == VersionStatus.Published
                   && content.StopPublish < DateTime.Now;
        }
    }
}
