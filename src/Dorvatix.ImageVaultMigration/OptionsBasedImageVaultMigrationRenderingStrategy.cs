/*
 * Holds a settable flag for rendering through ImageVault, taken from
 * ImageVaultMigrationOptions.UseImageVaultToRenderImages (false unless configured).
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration;

public class OptionsBasedImageVaultMigrationRenderingStrategy : IImageVaultMigrationRenderingStrategy {
    public OptionsBasedImageVaultMigrationRenderingStrategy(IOptions<ImageVaultMigrationOptions> options) {
        UseImageVaultToRenderImages = options.Value.UseImageVaultToRenderImages;
    }

    public bool UseImageVaultToRenderImages { get; set; }
}
