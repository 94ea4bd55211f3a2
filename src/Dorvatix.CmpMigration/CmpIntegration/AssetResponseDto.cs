/*
 * Response envelope holding the library's asset records in Data.
 */
namespace Dorvatix.CmpMigration.CmpIntegration
{
    public class AssetResponseDto
    {
        public CmpAssetPostResultDto[] Data { get; set; }
    }
}
