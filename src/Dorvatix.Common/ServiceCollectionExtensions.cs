/*
 * Registers MigrationOptions with the options system, bound from the configuration section
 * Dorvatix:Migration:Options; a delegate, when passed, is applied after the binding.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dorvatix.Common
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCoreMigration(this IServiceCollection services, System.Action<MigrationOptions> migrationOptions = null)
        {
            // Binding runs when the options are first resolved, so IConfiguration must be
            // registered by then.
            services
                .AddOptions<MigrationOptions>()
                .BindConfiguration("Dorvatix:Migration:Options");

            if (migrationOptions != null)
                services.Configure(migrationOptions);

            return services;
        }
    }
}
