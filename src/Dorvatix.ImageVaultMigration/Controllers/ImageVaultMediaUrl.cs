/*
 * Adds a Url string to the ImageVault media type.
 */

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class ImageVaultMediaUrl : ImageVaultMedia
    {
        public string Url { get; set; }
    }
}
