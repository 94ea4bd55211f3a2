/*
 * Finds property definitions on a content type by their property type: media references, content
 * areas, single blocks, block lists and XHTML strings. Each public method loads the content type
 * once and pairs it with the matching definitions. Callers use the returned ContentType, for
 * example when resolving a target property name.
 */
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dorvatix.ImageVaultMigration.Service;
using ImageVault.EPiServer;

namespace Dorvatix.ImageVaultMigration.PropertyUpdate
{
    public class ImageVaultPropertyScanner
    {
        private readonly IContentTypeRepository _contentTypeRepository;

        public ImageVaultPropertyScanner(IContentTypeRepository contentTypeRepository)
        {
            _contentTypeRepository = contentTypeRepository;
        }

        public ContentTypeWithImageVaultProperties GetMediaReferenceProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsMediaReferenceTypeProperty);
        }

        public ContentTypeWithImageVaultProperties GetContentAreaProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsContentAreaProperty);
        }

        public ContentTypeWithImageVaultProperties GetBlockAsProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsBlockAsProperty);
        }

        public ContentTypeWithImageVaultProperties GetListOfBlockAsProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsListOfBlockAsProperty);
        }

        public ContentTypeWithImageVaultProperties GetXHtmlProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsXhtmlProperty);
        }

        /// <summary>
        /// Properties is a deferred LINQ query over the loaded definitions, so the filter runs
        /// again each time a caller enumerates it. In the content area updater, that happens once
        /// for Any() and again for the loop.
        /// </summary>
        private ContentTypeWithImageVaultProperties GetProperties(int contentTypeId, System.Func<PropertyDefinition, bool> propertyMatcher)
        {
            var contentType = _contentTypeRepository.Load(contentTypeId);
            return new ContentTypeWithImageVaultProperties
            {
                ContentType = contentType,
                Properties = contentType.PropertyDefinitions.Where(propertyMatcher),
            };
        }

        private bool IsMediaReferenceTypeProperty(PropertyDefinition propertyDefinition)
        {
            // This is an exact type comparison, so a property type derived from PropertyMedia does
            // not match.
            return propertyDefinition.Type.DefinitionType == typeof(PropertyMedia);
        }

        private bool IsContentAreaProperty(PropertyDefinition propertyDefinition)
        {
            return propertyDefinition.Type.DefinitionType == typeof(PropertyContentArea);
        }

        private bool IsBlockAsProperty(PropertyDefinition propertyDefinition)
        {
            // Any type assignable to PropertyBlock counts as a block, and Kind Value limits the
            // match to a single block.
            return propertyDefinition.Type.DefinitionType.IsAssignableTo(typeof(PropertyBlock))
                   && propertyDefinition.Kind == PropertyDefinitionKind.Value;
        }

        private bool IsListOfBlockAsProperty(PropertyDefinition propertyDefinition)
        {
            // This is the same block test as above, except that Kind List selects a list of blocks
            // instead.
            return propertyDefinition.Type.DefinitionType.IsAssignableTo(typeof(PropertyBlock))
                   && propertyDefinition.Kind == PropertyDefinitionKind.List;
        }

        private bool IsXhtmlProperty(PropertyDefinition propertyDefinition)
        {
            return propertyDefinition.Type.DefinitionType == typeof(PropertyXhtmlString);
        }
    }
}
