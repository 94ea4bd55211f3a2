/*
 * Stand-in for the Optimizely CMS 12 UI shell (EPiServer.Shell.*, EPiServer.Framework.Web.Resources,
 * EPiServer.Web.Mvc.Html), which no registry serves. A protected module is an add-on whose
 * controllers answer at /EPiServer/{module}/{controller}/{action} and whose files lie in
 * modules/_protected/{module}/ beside the host's binaries, with a module.config naming its client
 * resources. Menu providers list admin menu items; the host shows the available ones.
 */
using System.Linq.Expressions;
using System.Xml.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;

namespace EPiServer.Shell.Modules
{
    public class ModuleDetails
    {
        public string Name { get; set; }
        public IList<string> Assemblies { get; } = new List<string>();
    }

    public class ProtectedModuleOptions
    {
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();

        /// <summary>
        /// Where a module's files are installed.
        /// </summary>
        public static string ModuleFolder(string moduleName) => Path.Combine(AppContext.BaseDirectory, "modules", "_protected", moduleName);
    }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>
        /// A module is named after its assembly.
        /// </summary>
        public static string ToResource(Type moduleType, string path) => ToResource(moduleType.Assembly.GetName().Name, path);

        public static string ToResource(string moduleName, string path) => $"/EPiServer/{moduleName}/{path}";

        public static string ToClientResource(Type moduleType, string path) => ToResource(moduleType, path);
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute
    {
    }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public class MenuItem
    {
        public MenuItem(string text, string path)
        {
            Text = text;
            Path = path;
        }

        public string Text { get; set; }
        /// <summary>
        /// Where the item sits in the menu tree, such as /global/cms/admin/tools/x.
        /// </summary>
        public string Path { get; set; }
        public string Url { get; set; }
        public int SortIndex { get; set; }
        public Func<HttpContext, bool> IsAvailable { get; set; } = _ => true;
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path) => Url = url;
    }

    public static class NavigationExtensions
    {
        /// <summary>
        /// Marks the element the CMS navigation bar is placed in.
        /// </summary>
        public static IHtmlContent ApplyPlatformNavigation(this IHtmlHelper html, string cssClass) =>
            new HtmlString($"class=\"epi-platform-navigation {cssClass}\"".Replace(" \"", "\""));
    }
}

namespace EPiServer.Shell.Services.Rest
{
    public abstract class RestControllerBase : Controller
    {
        public ActionResult Rest(object data) => Json(data);
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public enum ClientResourceType
    {
        Script,
        Style
    }

    public static class ClientResources
    {
        /// <summary>
        /// Renders the script and link tags that the protected modules' module.config files declare
        /// for the name, as &lt;add name="…" path="ClientResources/x.js" resourceType="Script" /&gt;.
        /// </summary>
        public static IHtmlContent RenderResources(string name, IEnumerable<ClientResourceType> types)
        {
            var content = new HtmlContentBuilder();
            var modules = ServiceLocator.Current.GetInstance<IOptions<ProtectedModuleOptions>>().Value.Items;
            foreach (var module in modules)
            {
                var config = Path.Combine(ProtectedModuleOptions.ModuleFolder(module.Name), "module.config");
                if (!File.Exists(config))
                    continue;
                foreach (var resource in XDocument.Load(config).Descendants("clientResources").Elements("add").Where(x => (string)x.Attribute("name") == name))
                {
                    var type = Enum.Parse<ClientResourceType>((string)resource.Attribute("resourceType"));
                    if (!types.Contains(type))
                        continue;
                    var tag = new TagBuilder(type == ClientResourceType.Script ? "script" : "link");
                    var url = Shell.Paths.ToResource(module.Name, (string)resource.Attribute("path"));
                    if (type == ClientResourceType.Script)
                        tag.Attributes["src"] = url;
                    else
                    {
                        tag.TagRenderMode = TagRenderMode.SelfClosing;
                        tag.Attributes["rel"] = "stylesheet";
                        tag.Attributes["href"] = url;
                    }
                    content.AppendHtml(tag);
                }
            }
            return content;
        }
    }
}

namespace EPiServer.Web.Mvc.Html
{
    public static class PropertyExtensions
    {
        /// <summary>
        /// Outside edit mode a property renders as its display template, through the callback.
        /// </summary>
        public static IHtmlContent PropertyFor<TModel, TValue>(this IHtmlHelper<TModel> html, string propertyName, object additionalViewData, object editorSettings,
            Expression<Func<TModel, TValue>> expression, Func<string, IHtmlContent> displayForAction) => displayForAction(null);
    }
}
