/*
 * Resolves where a migrated media property should be written by reading
 * ImageVaultMigrationToAttribute from the property of the same name on the content type's model
 * class.
 */
using EPiServer.DataAbstraction;
using System;
using System.Linq;
using System.Reflection;
using Dorvatix.ImageVaultMigration.Service;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public class PropertyMatcher
    {
        /// <summary>
        /// Returns null when the property is not on the model, the model type cannot be loaded, or
        /// the property is missing or carries no attribute. Callers treat null as a skip.
        /// </summary>
        public string GetUpdatedPropertyName(ContentType contentType, PropertyDefinition oldPropertyDefinition)
        {
            if (!oldPropertyDefinition.ExistsOnModel || contentType.ModelTypeString == null)
            {
                return null;
            }

            var modelType = Type.GetType(contentType.ModelTypeString);
            if (modelType == null)
            {
                return null;
            }

            var prop = modelType.GetProperty(oldPropertyDefinition.Name);
            if (prop == null)
            {
                return null;
            }

            var migrationToAttribute = prop.GetCustomAttribute<ImageVaultMigrationToAttribute>();
            if (migrationToAttribute == null)
            {
                return null;
            }

            // A target that does not exist, or that differs in Kind from the source, throws
            // instead of returning null. A misconfigured attribute therefore surfaces as an error
            // rather than being skipped.
            var targetPropertyDefinition = contentType.PropertyDefinitions.FirstOrDefault(x => x.Name == migrationToAttribute.TargetPropertyName);
            if (targetPropertyDefinition == null)
            {
                throw new Exception($"ImageVaultMigrationToAttribute is pointing to a property {migrationToAttribute.TargetPropertyName} which does not exist in type {contentType.Name}");
            }

            if (targetPropertyDefinition.Kind != oldPropertyDefinition.Kind)
            {
                throw new Exception($"ImageVaultMigrationToAttribute is pointing to a property {migrationToAttribute.TargetPropertyName} which has a different `Kind` than the source property {oldPropertyDefinition.Name}");
            }

            return migrationToAttribute.TargetPropertyName;
        }
    }
}
