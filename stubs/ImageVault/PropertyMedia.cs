/*
 * Stand-in for the ImageVault CMS add-on's property type, which no registry serves: it stores a
 * MediaReference (an ImageVault media id and its effects) as the value of a CMS property, so a
 * model property of type MediaReference maps to it.
 */
using EPiServer.Core;

namespace ImageVault.EPiServer
{
    [PropertyDefinitionTypePlugIn]
    public class PropertyMedia : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.LongString;
        public override Type PropertyValueType => typeof(MediaReference);

        public override PropertyData Copy()
        {
            var copy = base.Copy();
            if (Value is MediaReference reference)
                copy.Value = new MediaReference { Id = reference.Id, Effects = reference.Effects.ToList() };
            return copy;
        }
    }
}
