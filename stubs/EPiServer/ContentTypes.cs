/*
 * Stand-in for the Optimizely CMS 12 content type API (EPiServer.DataAbstraction and the model
 * attributes), which no registry serves. As the CMS does at start, content types are built from
 * the site's model classes: one property definition per public property the model declares, typed
 * by the PropertyData class that holds that CLR type ([CultureSpecific] makes it language
 * specific). Media models name their file extensions with [MediaDescriptor].
 */
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CultureSpecificAttribute : Attribute
    {
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        /// <summary>
        /// Comma-separated extensions without the dot, such as "jpg,png".
        /// </summary>
        public string ExtensionString { get; set; }
    }
}

namespace EPiServer.DataAbstraction
{
    public record ContentTypeBase(string Name)
    {
        public static readonly ContentTypeBase Page = new("Page");
        public static readonly ContentTypeBase Block = new("Block");
        public static readonly ContentTypeBase Folder = new("Folder");
        public static readonly ContentTypeBase Media = new("Media");
        public static readonly ContentTypeBase Image = new("Image");
        public static readonly ContentTypeBase Video = new("Video");
    }

    public enum PropertyDefinitionKind
    {
        Value,
        List
    }

    public class PropertyDefinitionType
    {
        public string Name { get; set; }
        /// <summary>
        /// The PropertyData class of the value, or of one item for a list.
        /// </summary>
        public Type DefinitionType { get; set; }
    }

    public class PropertyDefinition
    {
        public int ID { get; set; }
        public int ContentTypeID { get; set; }
        public string Name { get; set; }
        public PropertyDefinitionType Type { get; set; }
        public PropertyDefinitionKind Kind { get; set; }
        public bool LanguageSpecific { get; set; }
        public bool ExistsOnModel { get; set; }
        /// <summary>
        /// The CLR type of one item of a list property.
        /// </summary>
        public Type ItemType { get; set; }
    }

    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
        public string ModelTypeString { get; set; }
        public ContentTypeBase Base { get; set; }
        public IList<PropertyDefinition> PropertyDefinitions { get; } = new List<PropertyDefinition>();
        public IEnumerable<string> SupportedMediaExtensions { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(int id);
        ContentType Load(Type modelType);
        IEnumerable<ContentType> List();
    }

    public interface IPropertyDefinitionRepository
    {
        IEnumerable<PropertyDefinition> List(int contentTypeId);
    }

    /// <summary>
    /// The content types of this process, shared by every model instance: a model class gets its
    /// type the first time it is used or when the host registers the site's assemblies.
    /// </summary>
    public static class ContentTypeRegistry
    {
        private static readonly ConcurrentDictionary<Type, ContentType> Types = new();
        private static readonly ConcurrentDictionary<Type, Type> PropertyClasses = new();
        private static int _lastTypeId;
        private static int _lastPropertyId;

        public static ContentType For(Type modelType) => Types.GetOrAdd(modelType, Build);

        public static IEnumerable<ContentType> All => Types.Values.OrderBy(x => x.ID);

        public static ContentType ByName(string name) => All.FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// Registers every concrete model class of the given assemblies.
        /// </summary>
        public static void Register(IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(LoadableTypes).Where(x => x.IsClass && !x.IsAbstract && x.IsPublic && typeof(ContentData).IsAssignableFrom(x)))
                For(type);
        }

        /// <summary>
        /// An assembly whose references are missing still yields the types that do load.
        /// </summary>
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(x => x != null);
            }
        }

        private static ContentType Build(Type modelType)
        {
            var contentType = new ContentType
            {
                ID = Interlocked.Increment(ref _lastTypeId),
                Name = modelType.Name,
                ModelType = modelType,
                ModelTypeString = modelType.AssemblyQualifiedName,
                Base = typeof(ImageData).IsAssignableFrom(modelType) ? ContentTypeBase.Image
                    : typeof(VideoData).IsAssignableFrom(modelType) ? ContentTypeBase.Video
                    : typeof(MediaData).IsAssignableFrom(modelType) ? ContentTypeBase.Media
                    : typeof(ContentFolder).IsAssignableFrom(modelType) ? ContentTypeBase.Folder
                    : typeof(BlockData).IsAssignableFrom(modelType) ? ContentTypeBase.Block
                    : ContentTypeBase.Page,
                SupportedMediaExtensions = modelType.GetCustomAttribute<MediaDescriptorAttribute>()?.ExtensionString
                    ?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            };

            // Members of the CMS's own base classes (Name, ContentLink, ...) are not properties.
            foreach (var property in modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(x => x.CanRead && x.CanWrite && x.DeclaringType.Assembly != typeof(ContentData).Assembly))
            {
                var itemType = ListItemType(property.PropertyType);
                var kind = itemType != null && itemType != typeof(ContentReference) ? PropertyDefinitionKind.List : PropertyDefinitionKind.Value;
                var definitionType = PropertyClassFor(kind == PropertyDefinitionKind.List ? itemType : property.PropertyType);
                contentType.PropertyDefinitions.Add(new PropertyDefinition
                {
                    ID = Interlocked.Increment(ref _lastPropertyId),
                    ContentTypeID = contentType.ID,
                    Name = property.Name,
                    Type = new PropertyDefinitionType { Name = TypeName(definitionType), DefinitionType = definitionType },
                    Kind = kind,
                    ItemType = kind == PropertyDefinitionKind.List ? itemType : null,
                    LanguageSpecific = property.IsDefined(typeof(CultureSpecificAttribute)),
                    ExistsOnModel = true
                });
            }

            return contentType;
        }

        private static Type ListItemType(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() is var generic && (generic == typeof(IList<>) || generic == typeof(List<>) || generic == typeof(IEnumerable<>))
                ? type.GetGenericArguments()[0]
                : null;

        /// <summary>
        /// ContentArea, XhtmlString, ContentReferenceList: the PropertyData class name without its
        /// "Property" prefix, as the CMS names property types.
        /// </summary>
        private static string TypeName(Type propertyClass) =>
            propertyClass.Name.StartsWith("Property") ? propertyClass.Name["Property".Length..] : propertyClass.Name;

        /// <summary>
        /// An exact match wins over a base type, so a block model maps to PropertyBlock only when no
        /// class holds that model itself. Classes from other assemblies count when marked
        /// [PropertyDefinitionTypePlugIn].
        /// </summary>
        private static Type PropertyClassFor(Type valueType) => PropertyClasses.GetOrAdd(valueType, _ =>
        {
            var candidates = AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic)
                .SelectMany(LoadableTypes)
                .Where(x => typeof(PropertyData).IsAssignableFrom(x) && !x.IsAbstract && x.GetConstructor(Type.EmptyTypes) != null
                            && (x.Assembly == typeof(PropertyData).Assembly || x.IsDefined(typeof(PropertyDefinitionTypePlugInAttribute))))
                .Select(x => (PropertyClass: x, ValueType: ((PropertyData)Activator.CreateInstance(x)).PropertyValueType))
                .Where(x => x.ValueType.IsAssignableFrom(valueType))
                .ToList();
            return candidates.OrderBy(x => x.ValueType == valueType ? 0 : 1).Select(x => x.PropertyClass).FirstOrDefault()
                   ?? throw new NotSupportedException($"No property type holds values of type {valueType}");
        });
    }

    public class ContentTypeRepository : IContentTypeRepository, IPropertyDefinitionRepository
    {
        public ContentType Load(int id) => ContentTypeRegistry.All.FirstOrDefault(x => x.ID == id);

        public ContentType Load(Type modelType) => modelType == null ? null : ContentTypeRegistry.For(modelType);

        public IEnumerable<ContentType> List() => ContentTypeRegistry.All;

        IEnumerable<PropertyDefinition> IPropertyDefinitionRepository.List(int contentTypeId) =>
            Load(contentTypeId)?.PropertyDefinitions ?? Enumerable.Empty<PropertyDefinition>();
    }
}

namespace EPiServer.Web
{
    using EPiServer.DataAbstraction;

    /// <summary>
    /// Finds the media models registered for a file extension.
    /// </summary>
    public class ContentMediaResolver
    {
        public IEnumerable<Type> ListAllMatching(string extension)
        {
            var wanted = extension?.TrimStart('.');
            return ContentTypeRegistry.All
                .Where(x => x.SupportedMediaExtensions?.Contains(wanted, StringComparer.OrdinalIgnoreCase) == true)
                .Select(x => x.ModelType)
                .ToList();
        }
    }
}
