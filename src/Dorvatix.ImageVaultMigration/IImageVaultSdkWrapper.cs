/*
 * Wraps the ImageVault SDK calls the migration needs: listing vaults and their media, fetching
 * single media, thumbnails and versions, downloading file bytes and checking authentication.
 */
using System.Collections.Generic;
using ImageVault.Common.Data;
using ImageVault.EPiServer;
using EPiServer.Core;
using ImageVault.Common.Data.Effects;
using System;

namespace Dorvatix.ImageVaultMigration
{
    public interface IImageVaultSdkWrapper
    {
        IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId);
        /// <summary>
        /// A call without count asks for 12 items. GetMediaItem likewise passes no effects unless
        /// they are given.
        /// </summary>
        IEnumerable<ImageVaultMedia> GetMediaItemsPreview(int vaultId, int count = 12);
        ImageVaultMedia GetMediaItem(int mediaItemId, IList<Vault> vaults, IList<Effect> effects = null);
        Media GetMedia(int mediaId);
        Thumbnail GetThumbnail(int mediaId);
        bool IsAuthenticated();
        byte[] DownloadMedia(Media media);
        IList<Vault> GetVaults();
        int GetVaultStatistics(int vaultId);
        byte[] GetVersion(MediaReference originalValue, Uri urlPrefix);
    }
}
