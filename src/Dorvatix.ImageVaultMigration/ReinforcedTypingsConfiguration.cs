/*
 * Reinforced.Typings fluent configuration hook; the method leaves the builder unchanged.
 */
using Reinforced.Typings.Fluent;

namespace Dorvatix.ImageVaultMigration
{
    internal static class ReinforcedTypingsConfiguration
    {
        public static void Configure(ConfigurationBuilder builder)
        {
        }
    }
}
