/*
 * Holds a settable flag for rendering through ImageVault, which defaults to false.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration;

public class OptionsBasedImageVaultMigrationRenderingStrategy : IImageVaultMigrationRenderingStrategy {
    public bool UseImageVaultToRenderImages { get; set; } = false;
}
