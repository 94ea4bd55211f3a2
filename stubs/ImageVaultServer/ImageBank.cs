/*
 * The image bank that the ImageVault server stand-in serves, read once from a folder: each
 * subfolder is a vault and each image file in it a media item. Vaults and items are numbered in
 * name order, so their ids stay the same across restarts while the folder does. An optional
 * metadata.json in the folder, keyed by "vault/file", gives an item its state, uploader, date,
 * categories, agreements, publish information and metadata values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ImageVaultServer
{
    internal class ImageBank
    {
        private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg"];

        public List<BankVault> Vaults { get; } = new();
        public List<BankItem> Items { get; } = new();
        /// <summary>
        /// Every metadata name used in the bank, in name order; each vault offers all of them.
        /// </summary>
        public List<string> MetadataNames { get; private set; }

        public static ImageBank Load(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException($"The image bank folder '{folder}' does not exist; set ImageVaultServer:BankFolder or pass --bank.");
            }

            // Rooted paths, because the files are served by path.
            folder = Path.GetFullPath(folder);

            var metadataFile = Path.Combine(folder, "metadata.json");
            var metadata = File.Exists(metadataFile)
                ? JsonSerializer.Deserialize<Dictionary<string, ItemDetails>>(File.ReadAllText(metadataFile),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                : new Dictionary<string, ItemDetails>();

            var bank = new ImageBank();
            foreach (var vaultFolder in Directory.GetDirectories(folder).OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                var vault = new BankVault(bank.Vaults.Count + 1, Path.GetFileName(vaultFolder));
                bank.Vaults.Add(vault);

                var files = Directory.GetFiles(vaultFolder)
                    .Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    .OrderBy(Path.GetFileName, StringComparer.Ordinal);
                foreach (var file in files)
                {
                    var name = Path.GetFileName(file);
                    var details = metadata.GetValueOrDefault($"{vault.Name}/{name}") ?? new ItemDetails();
                    details.DateAdded ??= File.GetLastWriteTimeUtc(file);
                    bank.Items.Add(new BankItem(bank.Items.Count + 1, name, vault.Id, file, details));
                }
            }

            bank.MetadataNames = bank.Items.SelectMany(item => item.Details.Metadata.Keys).Distinct().Order(StringComparer.Ordinal).ToList();
            return bank;
        }
    }

    internal record BankVault(int Id, string Name);

    internal record BankItem(int Id, string Name, int VaultId, string Path, ItemDetails Details);

    /// <summary>
    /// One entry of metadata.json. Agreements and publish information are passed on as written.
    /// </summary>
    internal class ItemDetails
    {
        public string State { get; set; } = "Processed";
        public string AddedBy { get; set; }
        public DateTime? DateAdded { get; set; }
        public List<string> Categories { get; set; } = new();
        public List<JsonObject> Agreements { get; set; } = new();
        public List<JsonObject> PublishInformation { get; set; } = new();
        public Dictionary<string, string> Metadata { get; set; } = new();
    }
}
