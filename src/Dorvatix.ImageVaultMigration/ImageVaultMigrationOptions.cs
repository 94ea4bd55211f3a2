/*
 * Settings defaulting to ImageVault rendering off and a chunk size of five.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration;

public class ImageVaultMigrationOptions {
    public bool UseImageVaultToRenderImages { get; set; } = false;
    public int ChunkSize { get; set; } = 5;
}
