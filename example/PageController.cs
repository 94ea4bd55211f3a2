/*
 * Renders the site's pages: the page whose route segments make up the request path.
 */
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Mvc;

namespace Dorvatix.Example;

public class PageController : Controller
{
    private readonly IUrlResolver _urlResolver;

    public PageController(IUrlResolver urlResolver)
    {
        _urlResolver = urlResolver;
    }

    public IActionResult Index()
    {
        return _urlResolver.Route(Request.Path) is StandardPage page ? View(page) : NotFound();
    }
}
