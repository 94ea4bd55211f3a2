/*
 * Renders the "Select CMP folder" dialog and the overlay behind it as fixed markup. The page has
 * no model and writes no dynamic values. The dialog has a title, a note linking to the CMP
 * application in a new tab, an empty tree container and Cancel and Select buttons. The overlay and
 * dialog ids, the tree class and the button ids are fixed, so anything that drives the dialog must
 * use these exact names.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Dorvatix_CmpMigration_Views_Views_Shared_CmpFolderSelector), @"mvc.1.0.view", @"/Dorvatix.CmpMigration.Views/Views/Shared/CmpFolderSelector.cshtml")]
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Dorvatix.CmpMigration.Views/Views/Shared/CmpFolderSelector.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Dorvatix_CmpMigration_Views_Views_Shared_CmpFolderSelector : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The whole output is a single literal, so every render is identical. The buttons set
            // isSubmit to false, so pressing them never submits a form. The tree div is written
            // empty, and nothing in this page fills it.
            WriteLiteral("<div id=\"cmp-folder-selector-overlay\" class=\"cmp-dialog-overlay\"></div>\r\n<div id=\"cmp-folder-" +
"selector\" class=\"cmp-dialog\">\r\n    <div class=\"dialog-title\"><optimizely-ty" +
"pography type=\"header5\" class=\"migration-label\" text=\"Select CMP folder\"></o" +
"ptimizely-typography></div>\r\n    <div class=\"dialog-content\">\r\n        <div" +
" class=\"cmp-info\">\r\n            <p>You can manage folders from <a href=\"https:" +
"//cmp.optimizely.com/cloud/library\" target=\"_blank\">CMP</a> application.</p>\r" +
"\n        </div>\r\n        <div class=\"tree\"></div>\r\n    </div>\r\n    <div cl" +
"ass=\"dialog-footer\">\r\n        <optimizely-button id=\"select-cmp-cancel\" butt" +
"onStyle=\"plain\" text=\"Cancel\" isSubmit=\"false\"></optimizely-button>\r\n       " +
" <optimizely-button id=\"select-cmp-select\" buttonStyle=\"highlight\" text=\"S" +
"elect\" isSubmit=\"false\"></optimizely-button>\r\n    </div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers below are set by the view engine; the markup above uses none of
        /// them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
