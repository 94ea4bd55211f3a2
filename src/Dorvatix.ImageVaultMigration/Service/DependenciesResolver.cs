/*
 * Collects the blocks that a page or block refers to through dynamic soft links. The public method
 * gathers links from the given item and, for a non-master language branch, also from that item's
 * master-language version, then merges the two. The private helper filters the links and strips
 * their version numbers.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using System.Collections.Generic;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class DependenciesResolver
    {
        private readonly ContentSoftLinkIndexer _contentSoftLinkIndexer;
        private IContentRepository _contentRepository;

        public DependenciesResolver(ContentSoftLinkIndexer contentSoftLinkIndexer, IContentRepository contentRepository)
        {
            _contentSoftLinkIndexer = contentSoftLinkIndexer;
            _contentRepository = contentRepository;
        }

        public IEnumerable<ContentReference> GetLanguageAgnosticBlockDependencies(IContent content)
        {
            // Any other kind of content, such as media, has no block dependencies here and yields
            // an empty sequence.
            if (content is not BlockData and not PageData)
            {
                return Array.Empty<ContentReference>();
            }

            IEnumerable<ContentReference> blockDependencies = GetBlockDependencies(content);
            if (content.IsMasterLanguageBranch())
            {
                return blockDependencies;
            }

            var masterLanguage = ((ILocalizable)content).MasterLanguage;
            var masterContent = _contentRepository.Get<IContent>(content.ContentLink.ToReferenceWithoutVersion(), masterLanguage);

            IEnumerable<ContentReference> masterLanguageBlockDependencies = GetBlockDependencies(masterContent);
            // Union removes duplicates, so a block linked from both language versions appears only
            // once.
            return blockDependencies.Union(masterLanguageBlockDependencies);
        }

        private IEnumerable<ContentReference> GetBlockDependencies(IContent content)
        {
            return _contentSoftLinkIndexer
                .GetLinks(content)
                .Where(x => x.SoftLinkType == ReferenceType.DynamicReference &&
                            x.ReferencedContentLink is not PageReference)
                .Select(x => x.ReferencedContentLink.ToReferenceWithoutVersion())
                .Where(x => x != ContentReference.EmptyReference);
        }
    }
}
