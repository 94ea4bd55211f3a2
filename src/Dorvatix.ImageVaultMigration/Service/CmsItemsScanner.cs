/*
 * Collects the content references whose properties the migration should scan. A specific start
 * node yields itself, plus its descendants when recursive. A null or root start with recursion
 * walks every top-level page tree, then the blocks in the headless content folder, then the blocks
 * found under root-level folders. A null or root start without recursion yields an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Cms.Shell.UI.Internal;
using EPiServer.Core;

namespace Dorvatix.ImageVaultMigration.Service;

public class CmsItemsScanner
{
    private readonly IContentLoader _contentLoader;
    private readonly HeadlessRootResolver _headlessRootResolver;

    public CmsItemsScanner(IContentLoader contentLoader, HeadlessRootResolver headlessRootResolver)
    {
        this._contentLoader = contentLoader;
        this._headlessRootResolver = headlessRootResolver;
    }
    public List<ContentReference> GetItemsToScan(ContentReference startNode, bool recursive)
    {

        var itemsToScan = new List<ContentReference>();

        if (recursive)
        {
            if (startNode != null && startNode != ContentReference.RootPage)
            {
                itemsToScan.Add(startNode);
                itemsToScan.AddRange(this._contentLoader.GetDescendents(startNode));
            }
            else
            {
                var itemsInRootPage = this._contentLoader.GetChildren<PageData>(ContentReference.RootPage);
                foreach (var pageData in itemsInRootPage)
                {
                    // Skips external-provider items and the root and waste basket links; each
                    // remaining page is added before its descendants.
                    if (pageData.ContentLink.IsExternalProvider || pageData.ContentLink == ContentReference.RootPage || pageData.ContentLink == ContentReference.WasteBasket)
                        continue;

                    itemsToScan.Add(pageData.ContentLink);
                    itemsToScan.AddRange(this._contentLoader.GetDescendents(pageData.ContentLink));
                }

                // The headless folder's blocks are added only when headless content exists.
                if (this._headlessRootResolver.HasHeadlessContent(out var headlessContentFolder))
                {
                    // Block folder
                    itemsToScan.AddRange( GetAllBlocksFrom(headlessContentFolder.ContentLink));
                }

                var blocksFromRootPage = GetAllBlocksFrom( ContentReference.RootPage);
                itemsToScan.AddRange(blocksFromRootPage);
            }
        }
        else
        {
            if (startNode != null && startNode != ContentReference.RootPage)
                itemsToScan.Add(startNode);
        }

        return itemsToScan;
    }

    /// <summary>
    /// Depth-first: a subfolder's blocks are added before the folder's own blocks, so a folder
    /// holding block b0 and subfolder A with block b1 yields [b1, b0]. Only folders are descended,
    /// so blocks nested under pages are not reached here.
    /// </summary>
    private List<ContentReference> GetAllBlocksFrom(ContentReference contentReference)
    {

        var result = new List<ContentReference>();
        var subFolders = this._contentLoader.GetChildren<ContentFolder>(contentReference);

        foreach (var subFolder in subFolders)
        {
            result.AddRange(GetAllBlocksFrom(subFolder.ContentLink));
        }

        var blocks = this._contentLoader.GetChildren<BlockData>(contentReference);
        // The BlockData children are cast to IContent to read their ContentLink.
        result.AddRange(blocks.Cast<IContent>().Select(b => b.ContentLink));

        return result;
    }
}
