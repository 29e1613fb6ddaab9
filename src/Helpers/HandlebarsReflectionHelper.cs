using System.Reflection;
using Talrenia.EmailTemplate.Angular.Models;

namespace Talrenia.EmailTemplate.Angular.Helpers
{
    /// <summary>
    /// Helper class for extracting field metadata using Handlebars conventions.
    /// Uses simple reflection to discover template fields.
    /// </summary>
    public static class HandlebarsReflectionHelper
    {
        /// <summary>
        /// Determines if a type is a primitive type that can be used directly in templates.
        /// </summary>
        public static bool IsHandlebarsPrimitiveType(Type type)
        {
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
            return underlyingType.IsPrimitive
                || underlyingType == typeof(string)
                || underlyingType == typeof(decimal)
                || underlyingType == typeof(DateTime)
                || underlyingType == typeof(DateTimeOffset)
                || underlyingType == typeof(TimeSpan)
                || underlyingType == typeof(Guid)
                || underlyingType.IsEnum;
        }

        /// <summary>
        /// Extracts fields from an object using Handlebars-friendly conventions.
        /// Prefers properties over fields and uses simple path traversal.
        /// </summary>
        public static Dictionary<string, FieldMetadata> ExtractHandlebarsFields(
            object? obj, 
            string prefix = "", 
            HashSet<object>? visitedObjects = null, 
            int depth = 0)
        {
            var fields = new Dictionary<string, FieldMetadata>();

            // Past depth 5 nothing is returned, so the deeper paths are missing from the result.
            if (obj == null || depth > 5) // Prevent infinite recursion
                return fields;

            visitedObjects ??= new HashSet<object>(ReferenceEqualityComparer.Instance);

            var objType = obj.GetType();
            
            // Check for circular references
            if (!visitedObjects.Add(obj))
                return fields;

            try
            {
                // Handle primitive types at root level
                if (IsHandlebarsPrimitiveType(objType))
                {
                    // A primitive at the root with no prefix has no name to list under, so nothing
                    // is returned for it.
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        fields[prefix] = new FieldMetadata
                        {
                            Name = prefix,
                            Type = objType.Name,
                            Value = obj,
                            Category = GetCategoryFromPath(prefix)
                        };
                    }
                    return fields;
                }

                // Handle dictionaries
                if (obj is System.Collections.IDictionary dict)
                {
                    foreach (System.Collections.DictionaryEntry entry in dict)
                    {
                        // Only string keys with non-null values become fields; any other entry is
                        // skipped without a trace.
                        if (entry.Key is string keyStr && entry.Value != null)
                        {
                            var fieldPath = string.IsNullOrEmpty(prefix) ? keyStr : $"{prefix}.{keyStr}";
                            var valueType = entry.Value.GetType();

                            if (IsHandlebarsPrimitiveType(valueType))
                            {
                                fields[fieldPath] = new FieldMetadata
                                {
                                    Name = fieldPath,
                                    Type = valueType.Name,
                                    Value = entry.Value,
                                    Category = GetCategoryFromPath(fieldPath)
                                };
                            }
                            else
                            {
                                var nestedFields = ExtractHandlebarsFields(entry.Value, fieldPath, visitedObjects, depth + 1);
                                foreach (var kvp in nestedFields)
                                {
                                    fields[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                    }
                    return fields;
                }

                // Handle collections
                if (obj is System.Collections.IEnumerable enumerable && !(obj is string))
                {
                    // At the root, a collection is named after its runtime type, such as "List`1".
                    var collectionName = string.IsNullOrEmpty(prefix) ? objType.Name : prefix;
                    
                    Type? itemType = null;
                    if (objType.IsGenericType && objType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        itemType = objType.GetGenericArguments()[0];
                    }
                    else if (objType.IsArray)
                    {
                        itemType = objType.GetElementType();
                    }
                    
                    // Non-List generic collections still report "Array" here, even though their
                    // item fields are read from the first item.
                    var typeDescription = itemType != null ? $"List<{itemType.Name}>" : "Array";
                    
                    fields[collectionName] = new FieldMetadata
                    {
                        Name = collectionName,
                        Type = typeDescription,
                        Value = obj,
                        Category = GetCategoryFromPath(collectionName),
                        IsCollection = true,
                        ParentCollection = null,
                        ItemTypeName = null
                    };

                    // For strongly-typed collections, use type information
                    if (itemType != null && !IsHandlebarsPrimitiveType(itemType))
                    {
                        var itemFields = ExtractFieldsFromType(itemType, collectionName);
                        foreach (var kvp in itemFields)
                        {
                            // Item fields are keyed by bare property name, so the first key wins
                            // over later clashes, and item fields can shadow each other between
                            // collections.
                            if (!fields.ContainsKey(kvp.Key))
                            {
                                fields[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                    // For object[] collections, try to get field info from first item
                    else if (itemType == null)
                    {
                        var enumerator = enumerable.GetEnumerator();
                        // Untyped collections are described from their first item only; an empty
                        // collection or a null first item lists just the collection itself.
                        if (enumerator.MoveNext() && enumerator.Current != null)
                        {
                            var firstItemType = enumerator.Current.GetType();
                            if (!IsHandlebarsPrimitiveType(firstItemType))
                            {
                                var itemFields = ExtractFieldsFromType(firstItemType, collectionName);
                                foreach (var kvp in itemFields)
                                {
                                    if (!fields.ContainsKey(kvp.Key))
                                    {
                                        fields[kvp.Key] = kvp.Value;
                                    }
                                }
                            }
                        }
                    }
                    
                    return fields;
                }

                // Handle object properties using reflection
                var properties = objType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0);

                // Filter out properties with JsonIgnoreAttribute
                properties = properties.Where(p => !p.GetCustomAttributes().Any(attr => attr.GetType().Name == "JsonIgnoreAttribute"));

                foreach (var property in properties)
                {
                    try
                    {
                        // Paths are dotted, for example "Order.Customer.Name", and the first
                        // segment becomes the category.
                        var propertyPath = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
                        var propertyType = property.PropertyType;
                        var propertyValue = property.GetValue(obj);

                        if (propertyValue == null)
                        {
                            // Null values are still listed with a "(nullable)" type suffix, so
                            // authors see fields that are empty in the sample.
                            fields[propertyPath] = new FieldMetadata
                            {
                                Name = propertyPath,
                                Type = $"{propertyType.Name} (nullable)",
                                Value = null,
                                Category = GetCategoryFromPath(propertyPath)
                            };
                            continue;
                        }

                        // Handle primitive properties directly
                        if (IsHandlebarsPrimitiveType(propertyType))
                        {
                            fields[propertyPath] = new FieldMetadata
                            {
                                Name = propertyPath,
                                Type = propertyType.Name,
                                Value = propertyValue,
                                Category = GetCategoryFromPath(propertyPath)
                            };
                        }
                        else
                        {
                            // Recursively process complex properties
                            var nestedFields = ExtractHandlebarsFields(propertyValue, propertyPath, visitedObjects, depth + 1);
                            foreach (var kvp in nestedFields)
                            {
                                // Nested entries overwrite existing ones with the same path; the
                                // collection branches above keep the first entry instead.
                                fields[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                    catch
                    {
                        // Skip properties that can't be accessed
                        continue;
                    }
                }
            }
            finally
            {
                visitedObjects.Remove(obj);
            }

            return fields;
        }

        /// <summary>
        /// Gets category from field path for organizational purposes.
        /// </summary>
        private static string GetCategoryFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            var parts = path.Split('.');
            return parts[0];
        }

        /// <summary>
        /// Extracts field information from a type for strongly-typed collections.
        /// </summary>
        private static Dictionary<string, FieldMetadata> ExtractFieldsFromType(Type type, string parentCollectionName, HashSet<Type>? visitedTypes = null)
        {
            var fields = new Dictionary<string, FieldMetadata>();
            visitedTypes ??= new HashSet<Type> { type };
            
            // Filter out properties with JsonIgnoreAttribute
            var properties = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => !p.GetCustomAttributes().Any(attr => attr.GetType().Name == "JsonIgnoreAttribute"));

            // Extract properties individually, handling nested collections
            foreach (var property in properties)
            {
                try
                {
                    var propertyType = property.PropertyType;

                    // Item fields take placeholder values from GetDefaultValue rather than real
                    // data, since only the type is known here.
                    if (IsHandlebarsPrimitiveType(propertyType))
                    {
                        // For primitive properties, create a simple field
                        var simpleField = new FieldMetadata
                        {
                            Name = property.Name, // Store just the property name
                            Type = propertyType.Name,
                            Value = GetDefaultValue(propertyType),
                            Category = "Item Property",
                            ParentCollection = parentCollectionName, // Store parent collection info separately
                            ItemTypeName = type.Name // Store type information separately
                        };

                        // Keys are bare names, not paths, so a nested item's field can clash with
                        // its parent's field of the same name; the parent's field is added first
                        // and the nested one is then skipped.
                        fields[property.Name] = simpleField; // Use property name as key
                    }
                    // Handle nested List<T> properties
                    else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nestedItemType = propertyType.GetGenericArguments()[0];
                        
                        // Create metadata for the nested collection
                        var nestedCollectionField = new FieldMetadata
                        {
                            Name = property.Name, // Store just the property name
                            Type = $"List<{nestedItemType.Name}>",
                            Value = null, // Don't show nested values as they would all be null
                            Category = "Item Property",
                            IsCollection = true,
                            ParentCollection = parentCollectionName,
                            ItemTypeName = type.Name
                        };
                        
                        fields[property.Name] = nestedCollectionField;
                        
                        // Recursively extract fields from nested collection item type, once per
                        // item type on the path, so an item type that refers back to itself stops
                        if (!IsHandlebarsPrimitiveType(nestedItemType) && visitedTypes.Add(nestedItemType))
                        {
                            var nestedFields = ExtractFieldsFromType(nestedItemType, property.Name, visitedTypes);
                            visitedTypes.Remove(nestedItemType);
                            foreach (var nestedField in nestedFields)
                            {
                                if (!fields.ContainsKey(nestedField.Key))
                                {
                                    fields[nestedField.Key] = nestedField.Value;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Skip properties that can't be processed
                    continue;
                }
            }

            return fields;
        }

        /// <summary>
        /// Gets a default value for a type to use in template field metadata.
        /// </summary>
        private static object? GetDefaultValue(Type type)
        {
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

            if (underlyingType == typeof(string))
                return "Sample text";
            // long also yields an int 123, and float and double yield a decimal 123.45, so Value's
            // runtime type can differ from the Type that is listed.
            if (underlyingType == typeof(int) || underlyingType == typeof(long))
                return 123;
            if (underlyingType == typeof(decimal) || underlyingType == typeof(double) || underlyingType == typeof(float))
                return 123.45m;
            if (underlyingType == typeof(bool))
                return true;
            if (underlyingType == typeof(DateTime))
                return DateTime.Now;
            if (underlyingType == typeof(DateTimeOffset))
                return DateTimeOffset.Now;
            if (underlyingType == typeof(Guid))
                return Guid.NewGuid();
            // An enum with no values makes GetValue(0) throw; the caller's catch then drops that
            // property.
            if (underlyingType.IsEnum)
                return Enum.GetValues(underlyingType).GetValue(0);

            return null;
        }
    }

    /// <summary>
    /// Represents metadata about a field in the context.
    /// </summary>
    public class FieldMetadata
    {
        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the type of the field.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the category of the field.
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the value of the field for sample purposes.
        /// </summary>
        public object? Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is a collection field.
        /// </summary>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Gets or sets the parent collection name for strongly-typed collection items.
        /// </summary>
        public string? ParentCollection { get; set; }

        /// <summary>
        /// Gets or sets type information for strongly-typed collection items.
        /// </summary>
        public string? ItemTypeName { get; set; }

        /// <summary>
        /// Gets the description for this field.
        /// </summary>
        public string GetDescription()
        {
            if (IsCollection)
            {
                // Collections are described by category, which for a dotted path is the first
                // segment and not the collection's own name.
                return $"{Category} collection";
            }

            return $"{Name.Split('.').Last()} ({Type})";
        }

        /// <summary>
        /// Gets an example value for this field.
        /// </summary>
        public string GetExample()
        {
            if (Value == null)
                return "null";

            if (Value is string str)
                return $"\"{str}\"";

            if (Value is DateTime dt)
                return dt.ToString("yyyy-MM-dd HH:mm:ss");

            if (Value is DateTimeOffset dto)
                return dto.ToString("yyyy-MM-dd HH:mm:ss");

            // Lowercased so the example reads as "true" or "false", as in JSON.
            if (Value is bool b)
                return b.ToString().ToLower();

            if (Value is System.Collections.IEnumerable && !(Value is string))
                return "[...]";

            return Value.ToString() ?? "null";
        }
    }
}
