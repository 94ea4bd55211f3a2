/*
 * Tells whether a property value is a content area, a content reference list or an XHTML string.
 * Each check first compares the value's storage type and returns false at once if it differs. It
 * then finds the definition with the same ID in the given list and compares its type name. Content
 * areas and XHTML strings are both stored as LongString, so only the type name tells them apart.
 * The list must hold the definition for the property's ID.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dorvatix.CmpMigration
{
    public static class PropertyDefinitionsListExtensions
    {
        public static bool IsContentArea(this List<PropertyDefinition> propertyDefinitions, PropertyData propertyData)
        {
            if (propertyData.Type != PropertyDataType.LongString)
            {
                return false;
            }

            var propertyDefinition = propertyDefinitions
                .FirstOrDefault(x => x.ID == propertyData.PropertyDefinitionID);

            return propertyDefinition.Type.Name == "ContentArea";
        }

        public static bool IsContentReferenceList(this List<PropertyDefinition> propertyDefinitions,
            PropertyData propertyData)
        {
            if (propertyData.Type != PropertyDataType.Json)
            {
                return false;
            }

            var propertyDefinition = propertyDefinitions
                .FirstOrDefault(x => x.ID == propertyData.PropertyDefinitionID);

            return propertyDefinition.Type.Name == "ContentReferenceList";
        }

        public static bool IsHtmlProperty(this List<PropertyDefinition> propertyDefinitions, PropertyData propertyData)
        {
            if (propertyData.Type != PropertyDataType.LongString)
            {
                return false;
            }

            var propertyDefinition = propertyDefinitions
                .FirstOrDefault(x => x.ID == propertyData.PropertyDefinitionID);

            return propertyDefinition.Type.Name == "XhtmlString";
        }
    }
}
