/*
 * Holds a single settable switch for whether images are rendered through ImageVault.
 */
namespace Dorvatix.ImageVaultMigration
{
    public interface IImageVaultMigrationRenderingStrategy
    {
        bool UseImageVaultToRenderImages { get; set; }
    }
}
