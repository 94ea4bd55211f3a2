/*
 * Carries one library image's id, name and metadata, with metadata starting empty.
 */
namespace Dorvatix.ImageVaultMigration;

public class ImageVaultMedia {
    public int Id { get; set; }
    public string Name { get; set; }
    public IDictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
}
