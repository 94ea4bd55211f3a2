/*
 * Stand-in for the Optimizely CMS 12 site and URL services (EPiServer.Web, EPiServer.Web.Routing,
 * EPiServer.Editor, the headless root), which no registry serves. The site comes from the Cms
 * settings; a URL is the path of route segments below the site's start page (or below the root for
 * items outside it, such as the global assets folder), and Route finds the item for such a path.
 */
using System.Text.RegularExpressions;
using EPiServer.Core;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new();

        public Uri SiteUrl { get; set; }
        public ContentReference StartPage { get; set; } = ContentReference.EmptyReference;
    }

    public interface ISiteDefinitionResolver
    {
        SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard);
    }

    public class SiteDefinitionResolver : ISiteDefinitionResolver
    {
        private readonly IContentLoader _contentLoader;

        public SiteDefinitionResolver(IContentLoader contentLoader) => _contentLoader = contentLoader;

        /// <summary>
        /// The one site of this host owns its start page and everything below it.
        /// </summary>
        public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard)
        {
            var site = SiteDefinition.Current;
            var owned = contentLink.Equals(site.StartPage, true) || _contentLoader.GetAncestors(contentLink).Any(x => x.ContentLink.Equals(site.StartPage, true));
            return owned || fallbackToWildcard ? site : null;
        }
    }

    public interface IUrlSegmentCreator
    {
        string Create(IContent content);
    }

    /// <summary>
    /// Lower-case letters, digits, dots and dashes: "Summer Photo.JPG" becomes "summer-photo.jpg".
    /// </summary>
    public class UrlSegmentCreator : IUrlSegmentCreator
    {
        public string Create(IContent content) => Regex.Replace((content.Name ?? string.Empty).Trim().ToLowerInvariant(), "[^a-z0-9.]+", "-").Trim('-');
    }

    public enum ContextMode
    {
        Undefined,
        Default,
        Edit,
        Preview
    }
}

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink);
        string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments);
        IContent Route(string path);
    }

    public class UrlResolver : IUrlResolver
    {
        private readonly IContentLoader _contentLoader;

        public UrlResolver(IContentLoader contentLoader) => _contentLoader = contentLoader;

        public string GetUrl(ContentReference contentLink) => GetUrl(contentLink, null, null);

        /// <summary>
        /// Pages end in a slash and media do not: "/about/", "/globalassets/photos/logo.png". A DAM
        /// asset's URL is its address in the DAM.
        /// </summary>
        public string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments)
        {
            if (!_contentLoader.TryGet(contentLink, out IContent content))
                return null;
            if (content is MediaData { ExternalUrl: not null } asset)
                return asset.ExternalUrl;
            var path = _contentLoader.GetAncestors(contentLink).Reverse().Append(content).ToList();
            var start = path.FindIndex(x => x.ContentLink.Equals(SiteDefinition.Current.StartPage, true));
            var segments = path.Skip(start >= 0 ? start + 1 : 1).Select(x => ((ContentBase)x).RouteSegment);
            var url = "/" + string.Join("/", segments);
            return content is MediaData || url == "/" ? url : url + "/";
        }

        /// <summary>
        /// The item a path leads to, looked up below the start page first and then below the root.
        /// </summary>
        public IContent Route(string path)
        {
            var segments = (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var root in new[] { SiteDefinition.Current.StartPage, ContentReference.RootPage })
            {
                if (!_contentLoader.TryGet(root, out IContent content))
                    continue;
                foreach (var segment in segments)
                {
                    content = _contentLoader.GetChildren<ContentBase>(content.ContentLink)
                        .FirstOrDefault(x => string.Equals(x.RouteSegment, Uri.UnescapeDataString(segment), StringComparison.OrdinalIgnoreCase));
                    if (content == null)
                        break;
                }
                if (content != null)
                    return content;
            }
            return null;
        }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => $"/EPiServer/CMS/#context=epi.cms.contentdata:///{contentLink}";
    }
}

namespace EPiServer.Cms.Shell.UI.Internal
{
    /// <summary>
    /// Headless content lives in a folder the setting Cms:HeadlessContentFolder names by id; without
    /// it the site has none.
    /// </summary>
    public class HeadlessRootResolver
    {
        private readonly IContentLoader _contentLoader;
        private readonly IConfiguration _configuration;

        public HeadlessRootResolver(IContentLoader contentLoader, IConfiguration configuration)
        {
            _contentLoader = contentLoader;
            _configuration = configuration;
        }

        public bool HasHeadlessContent(out ContentFolder headlessContentFolder)
        {
            headlessContentFolder = null;
            return ContentReference.TryParse(_configuration["Cms:HeadlessContentFolder"], out var folderLink)
                   && _contentLoader.TryGet(folderLink, out headlessContentFolder);
        }
    }
}
