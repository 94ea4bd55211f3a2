/*
 * Adds a Url string to the ImageVault media type.
 */
using ImageVault.EPiServer.Resolvers;

namespace Dorvatix.ImageVaultMigration.Controllers
{
    public class ImageVaultMediaUrl : ImageVaultMedia
    {
        public string Url { get; set; }
    }
}
