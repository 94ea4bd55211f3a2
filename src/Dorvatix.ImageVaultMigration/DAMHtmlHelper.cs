/*
 * Razor helpers that render one of two model properties, picked on each call by the registered
 * IImageVaultMigrationRenderingStrategy. The old ImageVault-typed property is used while
 * UseImageVaultToRenderImages is true, and the replacement property otherwise. Both public helpers
 * hand the chosen expression to PropertyFor, together with a name taken from it by GetPropertyName
 * and a display callback that uses a template name only when one is given.
 */
using System.Linq.Expressions;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Mvc.Html;
using ImageVault.EPiServer;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Dorvatix.ImageVaultMigration;

public static class DAMHtmlHelper {
    public static IHtmlContent ConditionalMediaPropertyFor<TModel>(this IHtmlHelper<TModel> html,
        Expression<Func<TModel, MediaReference>> oldPropertyExpression, Expression<Func<TModel, ContentReference>> newPropertyExpression) {

        // The strategy is looked up on each call rather than cached, so its flag is read at render
        // time.
        return ServiceLocator.Current.GetInstance<IImageVaultMigrationRenderingStrategy>().UseImageVaultToRenderImages
            ? html.PropertyFor(GetPropertyName(oldPropertyExpression), null, null,
                oldPropertyExpression, templateName =>
                    !string.IsNullOrEmpty(templateName) ? html.DisplayFor(oldPropertyExpression, templateName) : html.DisplayFor(oldPropertyExpression))
            : html.PropertyFor(GetPropertyName(newPropertyExpression), null, null,
                newPropertyExpression, templateName =>
                    !string.IsNullOrEmpty(templateName) ? html.DisplayFor(newPropertyExpression, templateName) : html.DisplayFor(newPropertyExpression));
    }

    public static IHtmlContent ConditionalXhtmlContentPropertyFor<TModel>(this IHtmlHelper<TModel> html,
        Expression<Func<TModel, XhtmlString>> oldPropertyExpression, Expression<Func<TModel, XhtmlString>> newPropertyExpression) {

        // Same choice as the media helper, but both sides are XhtmlString, so old and new
        // rich-text fields can sit side by side on one model.
        return ServiceLocator.Current.GetInstance<IImageVaultMigrationRenderingStrategy>().UseImageVaultToRenderImages
            ? html.PropertyFor(GetPropertyName(oldPropertyExpression), null, null,
                oldPropertyExpression, templateName =>
                    !string.IsNullOrEmpty(templateName) ? html.DisplayFor(oldPropertyExpression, templateName) : html.DisplayFor(oldPropertyExpression))
            : html.PropertyFor(GetPropertyName(newPropertyExpression), null, null,
                newPropertyExpression, templateName =>
                    !string.IsNullOrEmpty(templateName) ? html.DisplayFor(newPropertyExpression, templateName) : html.DisplayFor(newPropertyExpression));
    }

    /// <summary>
    /// Accepts m =&gt; m.Prop directly, and m =&gt; (object)m.Prop through the conversion's
    /// operand. For m =&gt; m.A.B it yields B, the outermost member. Any other body, such as a
    /// method call, throws FormatException.
    /// </summary>
    internal static string GetPropertyName<TModel, TValue>(Expression<Func<TModel, TValue>> propertyExpression) {
        if (TryGetPropertyName(propertyExpression.Body as MemberExpression, out string propertyName)) {
            return propertyName;
        }

        if (propertyExpression.Body is UnaryExpression expression && TryGetPropertyName(expression.Operand as MemberExpression, out propertyName)) {
            return propertyName;
        }

        throw new FormatException("Unsupported expression. The body of the expression must either be a MemberExpression or a UnaryExpression.");
    }

    /// <summary>
    /// A null expression, such as one from a failed 'as' cast, gives false and a null name, so the
    /// caller can try the next form.
    /// </summary>
    private static bool TryGetPropertyName(MemberExpression memberExpression, out string propertyName) {
        if (memberExpression?.Member != null) {
            propertyName = memberExpression.Member.Name;
            return true;
        }

        propertyName = null;
        return false;
    }
}
