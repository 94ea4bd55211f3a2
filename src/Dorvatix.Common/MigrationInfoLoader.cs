/*
 * Reports how a chosen folder or media item is used before migration. Load resolves the link and
 * rejects anything that is neither a folder nor media. A media item gets a single reference check.
 * A folder is walked recursively by GetFolderInfo into a tree of per-folder counts, which is then
 * flattened into the folder's own counts plus one child summing all descendants, named from
 * CountFolders and summed by CountAssetsInSubfolders. Only the two injected repositories are
 * shared, and nothing is cached between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dorvatix.Common
{
    public class MigrationInfoLoader
    {
        private readonly IContentRepository _contentRepository;
        private readonly IContentTypeRepository _contentTypeRepository;

        public MigrationInfoLoader(IContentRepository contentRepository, IContentTypeRepository contentTypeRepository)
        {
            _contentRepository = contentRepository;
            _contentTypeRepository = contentTypeRepository;
        }

        public MigrationInfo Load(ContentReference selectedContent)
        {
            // A link that cannot be resolved yields an error result with no node rather than an
            // exception.
            if (!_contentRepository.TryGet(selectedContent, out IContent selectedContentDetails))
                return new MigrationInfo { Message = $"Cannot find content for {selectedContent} content link", Node = null, IsError = true };

            if (!(selectedContentDetails is ContentFolder) && !(selectedContentDetails is IContentMedia))
            {
                ContentType contentType = _contentTypeRepository.Load(selectedContentDetails.ContentTypeID);
                return new MigrationInfo { Message = "Content cannot be of type " + contentType.Name + ". It has to be folder of asset.", Node = null, IsError = true };
            }

            if (selectedContentDetails is IContentMedia)
            {
                // Any single reference marks the item as used; the lookup is made on the link with
                // its version removed.
                bool referencesExist = _contentRepository.GetReferencesToContent(selectedContentDetails.ContentLink.ToReferenceWithoutVersion(), true).Any();
                // For a single item the node holds only the used flag as 1 or 0; the total stays 0
                // and the unused count keeps its default.
                return new MigrationInfo
                {
                    Message = string.Empty,
                    Node = new MigrationInfoNode { Name = selectedContentDetails.Name, TotalNumberOfAssets = 0, NumberOfUsedAssets = referencesExist ? 1 : 0 },
                    IsError = false,
                    IsAsset = true
                };
            }

            MigrationInfo migrationInfo = new MigrationInfo
            {
                Message = string.Empty,
                Node = GetFolderInfo((ContentFolder)selectedContentDetails),
                IsError = false,
                IsAsset = false
            };

            MigrationInfo modifiedMigrationInfo = new MigrationInfo
            {
                Message = string.Empty,
                IsError = false,
                IsAsset = false
            };

            if (migrationInfo.Node != null)
            {

                modifiedMigrationInfo.Node = new MigrationInfoNode
                {
                    Name = migrationInfo.Node.Name,
                    TotalNumberOfAssets = migrationInfo.Node.TotalNumberOfAssets,
                    NumberOfUsedAssets = migrationInfo.Node.NumberOfUsedAssets,
                    NumberOfUnusedAssets = migrationInfo.Node.NumberOfUnusedAssets
                };

                // When the folder has no subfolders holding assets, Children is left unset on the
                // returned node.
                if (migrationInfo.Node.Children.Any())
                {
                    MigrationInfoNode node = CountAssetsInSubfolders(migrationInfo.Node.Children ?? Enumerable.Empty<MigrationInfoNode>());
                    // The descendants collapse into one child whose name carries the folder count,
                    // such as "3 subfolders", and whose counts are sums over every level beneath.
                    modifiedMigrationInfo.Node.Children = new[]
                    {
                        new MigrationInfoNode { Name = $"{CountFolders(migrationInfo.Node)} subfolders", NumberOfUsedAssets = node.NumberOfUsedAssets, NumberOfUnusedAssets = node.NumberOfUnusedAssets, TotalNumberOfAssets = node.TotalNumberOfAssets, Children = Enumerable.Empty<MigrationInfoNode>() }
                    };
                }
            }

            return modifiedMigrationInfo;
        }

        /// <summary>
        /// Adds the used, unused and own asset counts of each given node and, recursively, of all
        /// its descendants; children with used counts 2 and 1, where the first has a child with used
        /// 1, give used 4. A node's own assets are its used plus unused, since its total already
        /// holds its descendants'.
        /// </summary>
        private MigrationInfoNode CountAssetsInSubfolders(IEnumerable<MigrationInfoNode> nodes)
        {
            int numberOfUsedAssets = 0;
            int numberOfUnusedAssets = 0;
            int total = 0;

            foreach (MigrationInfoNode node in nodes)
            {
                numberOfUsedAssets += node.NumberOfUsedAssets;
                numberOfUnusedAssets += node.NumberOfUnusedAssets;
                total += node.NumberOfUsedAssets + node.NumberOfUnusedAssets;

                MigrationInfoNode information = CountAssetsInSubfolders(node.Children);
                numberOfUsedAssets += information.NumberOfUsedAssets;
                numberOfUnusedAssets += information.NumberOfUnusedAssets;
                total += information.TotalNumberOfAssets;
            }

            return new MigrationInfoNode { NumberOfUsedAssets = numberOfUsedAssets, NumberOfUnusedAssets = numberOfUnusedAssets, TotalNumberOfAssets = total };
        }

        private MigrationInfoNode GetFolderInfo(ContentFolder content)
        {
            List<IContent> children = _contentRepository.GetChildren<IContent>(content.ContentLink).ToList();
            List<IContentMedia> mediaContent = children.OfType<IContentMedia>().ToList();

            int numberOfUsedAssets = 0;
            int numberOfUnusedAssets = 0;

            foreach (IContentMedia media in mediaContent)
            {
                bool referencesExist = _contentRepository.GetReferencesToContent(media.ContentLink.ToReferenceWithoutVersion(), true).Any();

                if (referencesExist)
                    numberOfUsedAssets++;
                else
                    numberOfUnusedAssets++;
            }

            // Each subfolder is analysed recursively, and subfolders with no assets at any depth
            // are dropped, so they neither appear as children nor count as subfolders.
            List<MigrationInfoNode> subFolders = children
                .OfType<ContentFolder>()
                .Select(GetFolderInfo)
                .Where(x => x?.TotalNumberOfAssets > 0)
                .ToList();

            // The total includes all descendant assets, while used and unused cover only this
            // folder's own media; 2 used, 1 unused and a subfolder totalling 4 give a total of 7.
            return new MigrationInfoNode
            {
                Name = content.Name,
                TotalNumberOfAssets = numberOfUsedAssets + numberOfUnusedAssets + subFolders.Sum(x => x.TotalNumberOfAssets),
                NumberOfUsedAssets = numberOfUsedAssets,
                NumberOfUnusedAssets = numberOfUnusedAssets,
                Children = subFolders
            };
        }

        /// <summary>
        /// Counts every node below the given one but not the node itself; a root with two children,
        /// one of which has a child, gives 2 plus 1, that is 3.
        /// </summary>
        private int CountFolders(MigrationInfoNode migrationInfoNode)
        {
            int numberOfFolders = migrationInfoNode.Children?.Count() ?? 0;
            if (migrationInfoNode.Children != null)
            {
                foreach (MigrationInfoNode item in migrationInfoNode.Children)
                {
                    numberOfFolders += CountFolders(item);
                }
            }
            return numberOfFolders;
        }
    }
}
