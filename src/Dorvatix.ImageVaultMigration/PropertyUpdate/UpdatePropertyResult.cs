/*
 * Carries the outcome of resolving a new media reference: the target content reference, or a
 * message and status.
 */
using EPiServer.Core;
using Dorvatix.ImageVaultMigration.Service;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate;

public class UpdatePropertyResult
{
    public ContentReference ContentReference { get; set; }
    public string? Message { get; set; }
    public PropertyMigrationStatus PropertyMigrationStatus { get; set; }
}
