/*
 * Pairs a CMS content type with a set of its property definitions, as a plain data holder.
 */
using EPiServer.DataAbstraction;

namespace Dorvatix.ImageVaultMigration.Service
{
    public class ContentTypeWithImageVaultProperties
    {
        public ContentType ContentType { get; set; }
        
        public IEnumerable<PropertyDefinition> Properties { get; set; }
    } 
}
