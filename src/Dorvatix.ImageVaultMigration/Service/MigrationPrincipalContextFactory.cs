/*
 * Temporarily replaces the current principal with a migration identity for the span of a using
 * block, and declares a property attribute that carries a target property name. The factory hands
 * out a new MigrationPrincipalContext per call; the swap happens in its constructor and is undone
 * in Dispose.
 */
using System;
using System.Security.Principal;
using EPiServer.Security;
using Dorvatix.Common;
using Microsoft.Extensions.Options;

namespace Dorvatix.ImageVaultMigration.Service
{
    /// <summary>
    /// Records a target property name on a property; nothing in this file reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ImageVaultMigrationToAttribute : Attribute
    {
        public ImageVaultMigrationToAttribute(string targetPropertyName)
        {
            TargetPropertyName = targetPropertyName;
        }

        public string TargetPropertyName { get; }
    }

    /// <summary>
    /// Each context restores the principal it saw when it was created, so nested contexts restore
    /// correctly only when they are disposed in reverse order.
    /// </summary>
    internal class MigrationPrincipalContext : IDisposable
    {
        private readonly IPrincipalAccessor _principalAccessor;
        private readonly IPrincipal _originalPrincipal;

        public MigrationPrincipalContext(
            IOptions<ImageVaultMigrationOptions> imageVaultMigrationOptions,
            IOptions<MigrationOptions> migrationOptions,
            IPrincipalAccessor principalAccessor)
        {
            _principalAccessor = principalAccessor;
            // Saved before the swap so that Dispose puts back exactly the caller's principal.
            _originalPrincipal = principalAccessor.Principal;
            // The identity name comes from MigrationUserName, and the five role names are fixed
            // here rather than looked up for that user.
            principalAccessor.Principal = new GenericPrincipal(
                new GenericIdentity(migrationOptions.Value.MigrationUserName),
                new[] { "Administrators", "CmsAdmins", "CmsEditors", "WebAdmins", "WebEditors" });
        }

        public void Dispose()
        {
            _principalAccessor.Principal = _originalPrincipal;
        }
    }

    /// <summary>
    /// Holds everything a context needs so that callers open one with a single Create call.
    /// </summary>
    public class MigrationPrincipalContextFactory
    {
        private readonly IOptions<ImageVaultMigrationOptions> _imageVaultMigrationOptions;
        private readonly IOptions<MigrationOptions> _migrationOptions;
        private readonly IPrincipalAccessor _principalAccessor;

        public MigrationPrincipalContextFactory(
            IOptions<ImageVaultMigrationOptions> imageVaultMigrationOptions,
            IOptions<MigrationOptions> migrationOptions,
            IPrincipalAccessor principalAccessor)
        {
            _imageVaultMigrationOptions = imageVaultMigrationOptions;
            _migrationOptions = migrationOptions;
            _principalAccessor = principalAccessor;
        }

        /// <summary>
        /// Each call swaps the principal at once, and the returned context must be disposed to
        /// restore it.
        /// </summary>
        internal MigrationPrincipalContext Create()
        {
            return new MigrationPrincipalContext(_imageVaultMigrationOptions, _migrationOptions, _principalAccessor);
        }
    }
}
