/*
 * Builds a file name that tags an image with a short hash of its applied effects; with no effects
 * the file name is returned unchanged. Each non-null effect contributes its type's full name and
 * its ToString text. The joined string is hashed with SHA-256, and the first five hash bytes
 * become eight Base32 characters placed before the extension. The same effects in the same order
 * always give the same name, while reordering them changes it.
 */
using ImageVault.Common.Data.Effects;
using System.Security.Cryptography;
using System.Text;

namespace Dorvatix.ImageVaultMigration;

public static class ImageVaultEffectHasher {
    private static readonly char[] Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ".ToCharArray();

    public static string GetFileNameWithEffectsHash(this IEnumerable<Effect> effects, string fileName) {
        // With null effects, or only null ones, the file name is returned as it is.
        if (effects == null) {
            return fileName;
        }

        var effectsList = effects.Where(e => e != null).ToList();
        if (effectsList.Count == 0) {
            return fileName;
        }

        // Create the deterministic string representation
        var sb = new StringBuilder();
        foreach (var effect in effectsList) {
            sb.Append(effect.GetType().FullName);
            sb.Append(':');
            // Appending the effect calls its ToString, so the hash changes whenever that text
            // does.
            sb.Append(effect);
            sb.Append('|');
        }

        var hashInput = sb.ToString();

        using (var hasher = SHA256.Create()) {
            // Compute hash of the string
            var safeHash = EncodeBase32FirstBytes(hasher.ComputeHash(Encoding.UTF8.GetBytes(hashInput)), 5);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);

            // For photo.jpg the result has the form photo_XXXXXXXX.jpg, with eight alphabet
            // characters.
            return $"{baseName}_{safeHash}{ext}";
        }
    }

    /// <summary>
    /// Encodes the first N bytes of a byte array using Crockford Base32
    /// </summary>
    /// <param name="bytes">The input byte array</param>
    /// <param name="takeBytes">Number of bytes to take</param>
    /// <returns>Base32 encoded string of length ceil(takeBytes*8/5)</returns>
    private static string EncodeBase32FirstBytes(byte[] bytes, int takeBytes) {
        // Extract the first N bytes and convert to a big-endian integer
        ulong value = 0;
        // Packs the bytes big-endian into one ulong. takeBytes must be at most 8, or the high
        // bytes are shifted out, and bytes must hold at least takeBytes items.
        for (var i = 0; i < takeBytes; i++) {
            value = (value << 8) | bytes[i];
        }

        // Each base32 character encodes 5 bits
        var encodedLength = (int)Math.Ceiling(takeBytes * 8 / 5.0);
        var result = new char[encodedLength];

        // Calculate total bits available (N bytes = N*8 bits)
        var totalBits = takeBytes * 8;
        // With five bytes there are 40 bits and eight characters, so padding is 8*5-40 = 0. The
        // loop then reads shifts 35, 30, down to 0.
        var padding = (encodedLength * 5) - totalBits;

        // Shift left to align with the base32 boundaries
        value <<= padding;

        // Map each 5-bit group to a Base32 character (MSB first)
        for (var i = 0; i < encodedLength; i++) {
            var shift = (encodedLength - 1 - i) * 5;
            var index = (int)((value >> shift) & 0x1F);
            result[i] = Base32Alphabet[index];
        }

        return new string(result);
    }
}
