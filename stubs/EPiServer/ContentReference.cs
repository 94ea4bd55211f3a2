/*
 * Stand-in for the Optimizely CMS 12 content reference types (EPiServer.Core), which no registry
 * serves. A reference is an id, an optional version (WorkID) and an optional provider name, written
 * "5", "5_3" or "5__dam". The three well-known references are fixed ids in this stand-in's store.
 */
using System.ComponentModel;
using System.Globalization;

namespace EPiServer.Core
{
    [TypeConverter(typeof(ContentReferenceConverter))]
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new(0);
        public static ContentReference RootPage { get; } = new PageReference(1);
        public static ContentReference WasteBasket { get; } = new PageReference(2);
        public static ContentReference GlobalBlockFolder { get; } = new(3);

        public ContentReference(int id, int workId = 0, string providerName = null)
        {
            ID = id;
            WorkID = workId;
            ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
        }

        public ContentReference(string reference) : this(0)
        {
            if (!TryParseParts(reference, out var id, out var workId, out var provider))
                throw new FormatException($"'{reference}' is not a content reference");
            (ID, WorkID, ProviderName) = (id, workId, provider);
        }

        public int ID { get; }
        public int WorkID { get; }
        public string ProviderName { get; }
        public bool IsExternalProvider => ProviderName != null;

        public ContentReference ToReferenceWithoutVersion() => WorkID == 0 ? this : Create(ID, 0, ProviderName);

        /// <summary>
        /// Keeps the PageReference kind, so a page's link stays recognisable as a page link.
        /// </summary>
        protected virtual ContentReference Create(int id, int workId, string provider) => new(id, workId, provider);

        public static bool IsNullOrEmpty(ContentReference reference) => reference is null || reference.ID == 0 && reference.ProviderName == null;

        public static ContentReference Parse(string reference) => new(reference);

        public static bool TryParse(string reference, out ContentReference result)
        {
            result = TryParseParts(reference, out var id, out var workId, out var provider) ? new ContentReference(id, workId, provider) : null;
            return result != null;
        }

        private static bool TryParseParts(string text, out int id, out int workId, out string provider)
        {
            id = workId = 0;
            provider = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var parts = text.Trim().Split('_');
            if (parts.Length > 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id))
                return false;
            if (parts.Length > 1 && parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId))
                return false;
            provider = parts.Length == 3 && parts[2].Length > 0 ? parts[2] : null;
            return parts.Length != 2 || parts[1].Length > 0;
        }

        public bool Equals(ContentReference other, bool ignoreVersion) =>
            other is not null && ID == other.ID && ProviderName == other.ProviderName && (ignoreVersion || WorkID == other.WorkID);

        public override bool Equals(object obj) => Equals(obj as ContentReference, false);
        public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);

        public static bool operator ==(ContentReference a, ContentReference b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ContentReference a, ContentReference b) => !(a == b);

        public override string ToString() =>
            ID.ToString(CultureInfo.InvariantCulture) + (WorkID != 0 || ProviderName != null ? "_" + (WorkID != 0 ? WorkID.ToString(CultureInfo.InvariantCulture) : "") : "") + (ProviderName != null ? "_" + ProviderName : "");
    }

    public class PageReference : ContentReference
    {
        public PageReference(int id, int workId = 0, string providerName = null) : base(id, workId, providerName) { }

        protected override ContentReference Create(int id, int workId, string provider) => new PageReference(id, workId, provider);
    }

    /// <summary>
    /// Lets MVC bind a content reference from a query string value such as ?contentLink=5.
    /// </summary>
    public class ContentReferenceConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            ContentReference.TryParse(value as string, out var reference) ? reference : null;
    }
}
