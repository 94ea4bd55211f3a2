/*
 * The ImageVault migration report: effect-hashed file names and the paging of an uploaded report.
 */
using Dorvatix.ImageVaultMigration;
using Dorvatix.ImageVaultMigration.Controllers;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.Common.Data.Effects;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace Dorvatix.Tests;

public class ImageVaultReportTests
{
    [Fact]
    public void Effect_hash_names_follow_the_effects_and_their_order()
    {
        var crop = new CropEffect { X = 1, Y = 2, Width = 30, Height = 40 };
        var other = new CropEffect { X = 5, Y = 6, Width = 70, Height = 80 };

        // The name gets an underscore and an eight-character hash of upper-case letters and digits
        // before the extension. The same effects in the same order give the same name, and
        // swapping the order gives a different one.
        var name = new Effect[] { crop, other }.GetFileNameWithEffectsHash("photo.jpg");

        Assert.Matches("^photo_[0-9A-Z]{8}\\.jpg$", name);
        Assert.Equal(name, new Effect[] { crop, other }.GetFileNameWithEffectsHash("photo.jpg"));
        Assert.NotEqual(name, new Effect[] { other, crop }.GetFileNameWithEffectsHash("photo.jpg"));
        // A list holding only a null effect, or a null list, leaves the file name unchanged.
        Assert.Equal("photo.jpg", new Effect[] { null }.GetFileNameWithEffectsHash("photo.jpg"));
        Assert.Equal("photo.jpg", ((IEnumerable<Effect>)null).GetFileNameWithEffectsHash("photo.jpg"));
    }

    [Fact]
    public void Components_tags_point_at_the_module_client_resources()
    {
        // The extension is called with null and still renders the tags, so its output does not
        // depend on the helper it is given.
        var tags = ImageVaultsComponentsExtensions.RegisterImageVaultMigrationComponents(null).ToString();
        Assert.Contains("<script src=\"/EPiServer/Dorvatix.ImageVaultMigration/ClientResources/dist/vault-picker-web-component.js\" type=\"module\"></script>", tags);
        Assert.Contains("<link href=\"/EPiServer/Dorvatix.ImageVaultMigration/ClientResources/dist/qbank-folder-picker-web-component.css\" rel=\"stylesheet\"></link>", tags);
    }

    /// <summary>
    /// Each usage's property name is Hero followed by its status, such as HeroFailed, which gives
    /// the search below something to match. OriginalFileId is the name's length, so every item in
    /// the list gets a different id.
    /// </summary>
    private static ImageVaultMigrationResult Item(string name, ImageVaultMigrationResultType type, params PropertyMigrationStatus[] usages) => new()
    {
        FileName = name,
        OriginalFileId = name.Length,
        AssetMigrationResultType = type,
        AssetUsages = usages.Select(x => new ImageVaultAssetUsage { ContentName = "Start page", PropertyName = "Hero" + x, PropertyMigrationStatus = x }).ToList()
    };

    /// <summary>
    /// Every controller dependency except MigrationResult is null, so the paging of an uploaded
    /// report runs with no service behind it.
    /// </summary>
    private static PaginatedMigrationResultsDto Page(UploadedReportPaginationRequest request) =>
        (PaginatedMigrationResultsDto)((JsonResult)new ImageVaultMigrationController(null, new MigrationResult(), null, null, null).GetPaginatedUploadedReport(request)).Value;

    [Fact]
    public void Uploaded_report_is_searched_filtered_and_paged_with_totals_over_all_items()
    {
        var items = new List<ImageVaultMigrationResult>
        {
            Item("a.jpg", ImageVaultMigrationResultType.Migrated, PropertyMigrationStatus.Success),
            Item("bb.jpg", ImageVaultMigrationResultType.Migrated, PropertyMigrationStatus.Skipped, PropertyMigrationStatus.Failed),
            Item("ccc.png", ImageVaultMigrationResultType.Exception),
            Item("dddd.png", ImageVaultMigrationResultType.DryRun, PropertyMigrationStatus.DryRun),
        };

        // The search term is trimmed and matched without regard to case, and only bb.jpg has a
        // usage named HeroFailed.
        var searched = Page(new UploadedReportPaginationRequest { Items = items, Search = " HEROFAILED " });
        Assert.Equal(new[] { "bb.jpg" }, searched.Items.Select(x => x.FileName));

        // AllResultCounts cover every uploaded item, while FilteredResultCounts cover only the
        // items the filter keeps, so with Migrated alone Exception has no filtered entry.
        var typed = Page(new UploadedReportPaginationRequest { Items = items, Types = new() { ImageVaultMigrationResultType.Migrated }, HideNoUsages = true });
        Assert.Equal(2, typed.TotalItems);
        Assert.Equal(2, typed.AllResultCounts[ImageVaultMigrationResultType.Migrated]);
        Assert.Equal(1, typed.AllResultCounts[ImageVaultMigrationResultType.Exception]);
        Assert.False(typed.FilteredResultCounts.ContainsKey(ImageVaultMigrationResultType.Exception));

        // Four items at three per page make two pages. Page 5 is clamped to page 2, which holds
        // only the fourth item. The usage totals are counted over all items, not just that page.
        var last = Page(new UploadedReportPaginationRequest { Items = items, Page = 5, PageSize = 3, OnlyFailedUsages = false });
        Assert.Equal((2, 2, 1), (last.CurrentPage, last.TotalPages, last.Items.Count));
        Assert.True(last.HasPreviousPage);
        Assert.False(last.HasNextPage);
        Assert.Equal((4, 1, 2, 1), (last.TotalUsages, last.SuccessfulUsages, last.FailedUsages, last.SkippedUsages));

        // Only bb.jpg has a failed usage, so it is the one item left.
        var failed = Page(new UploadedReportPaginationRequest { Items = items, OnlyFailedUsages = true });
        Assert.Equal(new[] { "bb.jpg" }, failed.Items.Select(x => x.FileName));

        // A request that carries no items is answered with a bad request instead of an empty page.
        Assert.IsType<BadRequestObjectResult>(new ImageVaultMigrationController(null, new MigrationResult(), null, null, null)
            .GetPaginatedUploadedReport(new UploadedReportPaginationRequest()));
    }
}
