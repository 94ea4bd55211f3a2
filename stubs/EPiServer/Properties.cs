/*
 * Stand-in for the Optimizely CMS 12 property system (EPiServer.Core, EPiServer.SpecializedProperties,
 * EPiServer.Core.Html.StringParsing), which no registry serves. Each value of an item lives in a
 * PropertyData whose class follows the model property's type; a list property holds a
 * PropertyList of its element type. XhtmlString keeps its markup as static and URL fragments, so
 * links can be rewritten one by one, and ContentArea holds shared items and inline blocks.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using EPiServer.Core.Html.StringParsing;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;

namespace EPiServer.Core
{
    public enum PropertyDataType
    {
        Boolean,
        Number,
        FloatNumber,
        Date,
        String,
        LongString,
        ContentReference,
        Json,
        Block
    }

    /// <summary>
    /// Marks a PropertyData class from another assembly as a property type models may use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyDefinitionTypePlugInAttribute : Attribute
    {
    }

    public abstract class PropertyData
    {
        private object _value;

        public string Name { get; set; }
        public int PropertyDefinitionID { get; set; }
        public abstract PropertyDataType Type { get; }
        /// <summary>
        /// The CLR type of Value; a model property of that type (or a subtype) maps to this class.
        /// </summary>
        public abstract Type PropertyValueType { get; }

        /// <summary>
        /// A value of another type is converted as the CMS would, so a number can fill a text
        /// property; one that cannot be converted throws.
        /// </summary>
        public virtual object Value
        {
            get => _value;
            set => _value = value is null || PropertyValueType.IsInstanceOfType(value)
                ? value
                : Convert.ChangeType(value, PropertyValueType, CultureInfo.InvariantCulture);
        }

        public bool IsNull => Value switch
        {
            null => true,
            string text => text.Length == 0,
            XhtmlString xhtml => xhtml.IsEmpty,
            ContentArea area => area.Items.Count == 0,
            ContentReference reference => ContentReference.IsNullOrEmpty(reference),
            _ => false
        };

        /// <summary>
        /// The value as text, as templates and field exports read a property.
        /// </summary>
        public override string ToString() => Value?.ToString() ?? string.Empty;

        /// <summary>
        /// A copy whose value can change without touching this one.
        /// </summary>
        public virtual PropertyData Copy()
        {
            var copy = (PropertyData)MemberwiseClone();
            copy._value = CopyValue(_value);
            return copy;
        }

        private static object CopyValue(object value)
        {
            switch (value)
            {
                case IReadOnly readOnly:
                    return readOnly.CreateWritableClone();
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(value.GetType().GetGenericArguments()[0]));
                    foreach (var item in list)
                        copy.Add(CopyValue(item));
                    return copy;
                case ICloneable cloneable and not string:
                    return cloneable.Clone();
                default:
                    return value;
            }
        }
    }

    public class PropertyLongString : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.LongString;
        public override Type PropertyValueType => typeof(string);
    }

    public class PropertyNumber : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.Number;
        public override Type PropertyValueType => typeof(int);
    }

    public class PropertyBoolean : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.Boolean;
        public override Type PropertyValueType => typeof(bool);
    }

    public class PropertyDate : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.Date;
        public override Type PropertyValueType => typeof(DateTime);
    }

    public class PropertyContentReference : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.ContentReference;
        public override Type PropertyValueType => typeof(ContentReference);
    }

    public class PropertyContentReferenceList : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.Json;
        public override Type PropertyValueType => typeof(IList<ContentReference>);
    }

    /// <summary>
    /// The value of a list property; the definition's type is the PropertyData class of one item.
    /// </summary>
    public class PropertyList : PropertyData
    {
        private readonly Type _itemType;

        public PropertyList(Type itemType) => _itemType = itemType;

        public override PropertyDataType Type => PropertyDataType.Json;
        public override Type PropertyValueType => typeof(IList<>).MakeGenericType(_itemType);
    }

    public static class PropertyDataFactory
    {
        public static PropertyData Create(PropertyDefinition definition)
        {
            var property = definition.Kind == PropertyDefinitionKind.List
                ? new PropertyList(definition.ItemType)
                : (PropertyData)Activator.CreateInstance(definition.Type.DefinitionType);
            property.Name = definition.Name;
            property.PropertyDefinitionID = definition.ID;
            return property;
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties = new();

        public PropertyData this[string name] => Get(name);

        public PropertyData Get(string name) => _properties.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => Get(name) != null;

        public void Add(PropertyData property) => _properties.Add(property);

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentAreaItem
    {
        public ContentReference ContentLink { get; set; }
        /// <summary>
        /// A block that lives only inside this content area; ContentLink is then empty.
        /// </summary>
        public BlockData InlineBlock { get; set; }
    }

    public class ContentArea : IReadOnly
    {
        public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();

        public object CreateWritableClone()
        {
            var copy = new ContentArea();
            foreach (var item in Items)
                copy.Items.Add(new ContentAreaItem { ContentLink = item.ContentLink, InlineBlock = (BlockData)item.InlineBlock?.CreateWritableClone() });
            return copy;
        }
    }

    /// <summary>
    /// Rich text kept as fragments: the values of href and src attributes are URL fragments, the
    /// rest static text, and ToString joins them again.
    /// </summary>
    public class XhtmlString : IReadOnly
    {
        private static readonly Regex UrlAttribute = new("(?<=\\s(?:href|src)\\s*=\\s*\")[^\"]*", RegexOptions.IgnoreCase);

        public XhtmlString()
        {
        }

        public XhtmlString(string html)
        {
            var position = 0;
            foreach (Match match in UrlAttribute.Matches(html ?? string.Empty))
            {
                Fragments.Add(new StaticFragment(html[position..match.Index]));
                Fragments.Add(new UrlFragment(match.Value));
                position = match.Index + match.Length;
            }
            if (position < (html?.Length ?? 0))
                Fragments.Add(new StaticFragment(html[position..]));
        }

        public IList<IStringFragment> Fragments { get; } = new List<IStringFragment>();
        public bool IsEmpty => string.IsNullOrWhiteSpace(ToString());
        public bool IsModified { get; set; }

        public object CreateWritableClone() => new XhtmlString(ToString());

        public override string ToString() => string.Concat(Fragments.Select(x => x.InternalFormat));
    }
}

namespace EPiServer.Core.Html.StringParsing
{
    public interface IStringFragment
    {
        string InternalFormat { get; }
    }

    public class StaticFragment : IStringFragment
    {
        public StaticFragment(string text) => InternalFormat = text;

        public string InternalFormat { get; }
    }

    public class UrlFragment : IStringFragment
    {
        public UrlFragment(string url) => Url = url;

        public string Url { get; }
        public string InternalFormat => Url;
    }
}

namespace EPiServer.SpecializedProperties
{
    using EPiServer.Core;

    public class PropertyXhtmlString : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.LongString;
        public override Type PropertyValueType => typeof(XhtmlString);
    }

    public class PropertyBlock : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.Block;
        public override Type PropertyValueType => typeof(BlockData);
    }

    public class PropertyContentArea : PropertyData
    {
        public override PropertyDataType Type => PropertyDataType.LongString;
        public override Type PropertyValueType => typeof(ContentArea);
    }
}
