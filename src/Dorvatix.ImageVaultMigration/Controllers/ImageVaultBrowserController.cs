/*
 * Serves the admin browser's REST endpoints, each of which passes straight through to
 * IImageVaultSdkWrapper. The statistics and media preview actions turn a WebException into a 503
 * JSON response with an error text and the exception message; the other actions have no such
 * handling. The media preview makes one thumbnail call per item to build its URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EPiServer.Shell.Services.Rest;
using ImageVault.Common.Data;
using Microsoft.AspNetCore.Mvc;

namespace Dorvatix.ImageVaultMigration.Controllers;

public class ImageVaultBrowserController : RestControllerBase
{
    private IImageVaultSdkWrapper _sdkWrapper;

    public ImageVaultBrowserController(IImageVaultSdkWrapper sdkWrapper)
    {
        _sdkWrapper = sdkWrapper;
    }

    public ActionResult Index()
    {
        return View();
    }

    public IActionResult CheckAuthentication()
    {
        bool isAuthenticated = _sdkWrapper.IsAuthenticated();
        return Json(isAuthenticated);
    }

    public ActionResult GetVaults()
    {
        IList<Vault> vaults = _sdkWrapper.GetVaults();
        // Only the id and name of each vault are sent to the browser.
        return Rest(vaults.Select(x => new VaultDto
        {
            Id = x.Id,
            Name = x.Name
        }));
    }

    public ActionResult GetVaultStatistics(int vaultId)
    {
        try
        {
            int statistics = _sdkWrapper.GetVaultStatistics(vaultId);
            return Rest(statistics);
        }
        catch (WebException e)
        {
            return new JsonResult(new
            {
                error = "Failed to connect to ImageVault. The service may be down or unreachable.",
                details = e.Message
            })
            {
                StatusCode = 503
            };
        }
    }

    /// <summary>
    /// maxItems is capped at 60, so a request for 100 previews returns at most 60; there is no
    /// lower bound.
    /// </summary>
    public ActionResult GetVaultMediaItems(int vaultId, int maxItems = 12)
    {
        try
        {
            // Limit maxItems to a reasonable range
            List<ImageVaultMedia> mediaItems = _sdkWrapper.GetMediaItemsPreview(vaultId, Math.Min(maxItems, 60)).ToList();
            List<ImageVaultMediaUrl> mediaUrls = new();

            foreach (ImageVaultMedia mediaItem in mediaItems)
            {
                // One extra SDK call per media item, so the request cost grows with the number of
                // items returned.
                Thumbnail thumbnailItem = _sdkWrapper.GetThumbnail(mediaItem.Id);
                mediaUrls.Add(new ImageVaultMediaUrl
                {
                    Id = mediaItem.Id,
                    Name = mediaItem.Name,
                    Metadata = mediaItem.Metadata,
                    Url = thumbnailItem.Url
                });
            }

            return Rest(mediaUrls);
        }
        catch (WebException e)
        {
            return new JsonResult(new
            {
                error = "Failed to connect to ImageVault. The service may be down or unreachable.",
                details = e.Message
            })
            {
                StatusCode = 503
            };
        }
    }
}
