/*
 * Stand-in for Reinforced.Typings' fluent ConfigurationBuilder, which no registry serves here. The
 * ImageVault add-on only names the type in its empty configuration hook, so the type is all there
 * is.
 */
namespace Reinforced.Typings.Fluent
{
    public class ConfigurationBuilder
    {
    }
}
