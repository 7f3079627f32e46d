/*
 * Reads, writes and looks up properties of data objects by a plain name or a path such as
 * "Customer.Address.City" or "Orders[2].Name", resolving each step through a
 * PropertyDescriptorCollection. GetValue sends plain names to one lookup and dotted or bracketed
 * paths to GetComplexPropertyValue. That method and SetComplexPropertyValue split each segment
 * with IsIndexerProperty and rebuild the descriptor collection from the value reached so far.
 * GetPropertyDescriptor resolves a path without instances, walking declared property types, and
 * hands bracketed paths on non-array types to a recursive private overload. EscapeSpecialChars is
 * separate and escapes backslashes and closing brackets.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Syncfusion.Maui.Data
{
    /// <summary>
    /// Provide helper methods to process the <see cref="PropertyDescriptorCollection"/>
    /// </summary>
    public static class PropertyDescriptorExtensions
    {
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="properties">The property descriptors of the data object.</param>
        /// <param name="dataObject">The data object.</param>
        /// <param name="propertyName">The property name or path.</param>
        /// <returns>Value as <see cref="Object"/></returns>
        public static object? GetValue(this PropertyDescriptorCollection? properties, object? dataObject, string propertyName)
        {
            // A null name, object or collection yields null rather than an exception.
            if (propertyName != null && dataObject != null && properties != null)
            {
                var pdc = properties;
                // A path counts as complex as soon as it holds a '.' or a '[', so "Orders[0]" with
                // no dot also takes the path walk.
                var isComplexProperty = propertyName.Contains('.') || propertyName.Contains('[');

                if (!isComplexProperty)
                {
                    // The ignoreCase flag is true here, so "name" finds "Name"; segment lookups on
                    // the complex path are case-sensitive.
                    var descriptor = pdc.Find(propertyName, true);

                    if (descriptor == null)
                        return null;

                    return descriptor.GetValue(dataObject);
                }
                else
                {
                    // Brackets stay inside their segment, so "Orders[2].Name" splits into
                    // "Orders[2]" and "Name".
                    var propertyNames = propertyName.Split('.');
                    return GetComplexPropertyValue(propertyNames, pdc, dataObject);
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Gets the complex property value.
        /// </summary>
        /// <param name="propertyNames">The property names of the path.</param>
        /// <param name="properties">The pdc.</param>
        /// <param name="dataObject">The data object.</param>
        /// <returns>Value as <see cref="Object"/></returns>
        public static object? GetComplexPropertyValue(string[] propertyNames, PropertyDescriptorCollection properties, object dataObject)
        {
            var value = dataObject;
            // The value is carried forward segment by segment; any missing descriptor or null
            // value along the way ends the walk with null.
            for (int i = 0; i < propertyNames.Length; i++)
            {
                var name = propertyNames[i];
                var indexValue = string.Empty;
                // The segment is reduced to its property name, and any bracket text is moved into
                // indexValue, e.g. "Orders[2]" gives "Orders" and "2".
                var isIndexer = IsIndexerProperty(ref name, ref indexValue);

                var descriptor = properties.Find(name, false);
                if (descriptor != null)
                    value = descriptor.GetValue(value)!;
                else
                    return null;

                if (value == null)
                    return null;

                if (isIndexer)
                {
                    try
                    {
                        if (value.GetType().IsArray)
                        {
                            var arrayIndex = Convert.ToInt32(indexValue);
                            var array = (Array)value;

                            value = array.GetValue(arrayIndex);
                        }
                        else
                        {
                            // Non-array values are indexed through the public property named
                            // "Item", the name C# gives indexers; the bracket text is converted to
                            // the first index parameter's type, so "2" becomes int 2 for a
                            // List<T>.
                            var indexerProperty = value.GetType().GetProperties().FirstOrDefault(item => item.Name == "Item");
                            var indexParameters = indexerProperty!.GetIndexParameters();
                            var index = Convert.ChangeType(indexValue, indexParameters[0].ParameterType);

                            value = indexerProperty.GetValue(value, [index]);
                        }
                    }
                    catch (Exception)
                    {
                        // Conversion and index errors propagate to the caller unchanged.
                        throw;
                    }

                    if (value == null)
                        return null;
                }

                // The next segment is looked up on the runtime instance, so members of a derived
                // type are found even when the declared type lacks them.
                properties = (PropertyDescriptorCollection)GetPropertiesInternal(value);
            }

            return value;
        }

        /// <summary>
        /// Sets the complex property value.
        /// </summary>
        /// <param name="propertyNames">The property names of the path.</param>
        /// <param name="properties">The pdc.</param>
        /// <param name="target">The target.</param>
        /// <param name="value">The value.</param>
        /// <returns>Value as <see cref="bool"/></returns>
        /// <exception cref="Exception">Rethrows the exception raised while reading the indexer value.</exception>
        public static bool SetComplexPropertyValue(string[] propertyNames, PropertyDescriptorCollection properties, object target, object value)
        {
            // Same walk as GetComplexPropertyValue, but it stops one step early so the last
            // segment can be written instead of read.
            var current = target;
            for (int i = 0; i < propertyNames.Length; i++)
            {
                var indexValue = string.Empty;
                var name = propertyNames[i];
                var isIndexer = IsIndexerProperty(ref name, ref indexValue);
                var descriptor = properties.Find(name, false);

                // A plain final segment is written through reflection on the runtime type; a
                // missing or read-only property returns false.
                if (i == propertyNames.Length - 1 && !isIndexer)
                {
                    var pi = current.GetType().GetProperty(name);
                    if (pi == null || !pi.CanWrite)
                        return false;

                    pi.SetValue(current, value);
                    return true;
                }

                // Intermediate segments are read; a missing descriptor or null value returns
                // false.
                if (descriptor != null)
                    current = descriptor.GetValue(current)!;
                else
                    return false;

                if (current == null)
                    return false;

                if (isIndexer)
                {
                    try
                    {
                        if (current.GetType().IsArray)
                        {
                            var arrayIndex = Convert.ToInt32(indexValue);
                            var array = (Array)current;

                            current = array.GetValue(arrayIndex)!;
                        }
                        else
                        {
                            var pi = current.GetType().GetProperties().FirstOrDefault(item => item.Name == "Item");
                            var indexParameters = pi!.GetIndexParameters();
                            var index = Convert.ChangeType(indexValue, indexParameters[0].ParameterType);

                            // A final indexed segment on a non-array writes through the indexer,
                            // e.g. "Tags[1]" on a list sets element 1 if the indexer has a setter.
                            if (i == propertyNames.Length - 1)
                            {
                                if (!pi.CanWrite)
                                    return false;

                                pi.SetValue(current, value, [index]);
                                return true;
                            }

                            current = pi!.GetValue(current, [index])!;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    if (current == null)
                        return false;
                }

                properties = TypeDescriptor.GetProperties(current);
            }

            // Reached only when no branch returned, for example for an empty name array.
            return false;
        }

        /// <summary>
        /// Get the specific property descriptor that matches with the given path.
        /// </summary>
        /// <param name="properties">The property descriptors to search.</param>
        /// <param name="path">Complex property path</param>
        /// <returns>Matched <see cref="PropertyDescriptor"/></returns>
        /// <exception cref="System.InvalidOperationException">Thrown when the path is null</exception>
        public static PropertyDescriptor? GetPropertyDescriptor(this PropertyDescriptorCollection properties, string path)
        {
            // The path is checked before the collection, so a null path throws even when the
            // collection is empty.
            if (path == null)
            {
                throw new System.InvalidOperationException("ColumnName cannot be NULL");
            }

            if (properties.Count == 0)
                return null;

            var isComplexProp = path.Contains('.') || path.Contains('[');

            // A plain name is tried directly, case-sensitively; if it is not found, it falls
            // through to the split below, which repeats the same lookup.
            if (!isComplexProp)
            {
                var prop = properties.Find(path, false);
                if (prop != null)
                    return prop;
            }

            var arr = path.Split('.');
            var length = arr.Count();
            if (!path.Contains('['))
            {
                // The path is walked by declared property types, not instances, e.g.
                // "Customer.Address.City" moves to Customer's type, then Address's, then returns
                // City.
                for (int i = 0; i < length; i++)
                {
                    if (i == length - 1)
                        return properties.Find(arr[length - 1], false);

                    var prop = properties.Find(arr[i], false);
                    // An intermediate segment that is not found leaves the collection unchanged,
                    // so the next segment is searched in the same collection.
                    if (prop != null)
                    {
                        properties = TypeDescriptor.GetProperties(prop.PropertyType);
                    }
                }
            }
            else
            {
                int i = 0;
                // The loop stops at the first segment that holds a '['; the segments before it
                // move down by declared type and return null if missing.
                for (; i < length; i++)
                {
                    if ((arr[i].Contains('[') && path.Contains('.')) || (arr[i].Contains('[') && length == 1))
                    {
                        break;
                    }

                    var index = arr[i].IndexOf('[');
                    var complexPropName = arr[i];
                    if (index > -1)
                    {
                        complexPropName = complexPropName.Substring(0, index);
                    }

                    var prop = properties.Find(complexPropName, false);
                    if (prop == null)
                        return null;
                    properties = TypeDescriptor.GetProperties(prop.PropertyType);

                    if (i == length - 1 && properties != null)
                    {
                        foreach (var item in properties)
                        {
                            return item as PropertyDescriptor;
                        }
                    }
                }

                // The indexed segment's name is the text before '['.
                var propName = arr[i].Substring(0, arr[i].IndexOf('['));
                var property = properties!.Find(propName, false);
                if (property == null)
                    return null;

                if (property.PropertyType.IsArray)
                {
                    properties = TypeDescriptor.GetProperties(property.PropertyType.GetElementType()!);
                    // The rest of the whole path after its first '.' is matched against the
                    // element type's descriptors, so "Orders[0].Total" on an Order[] looks for
                    // "Total".
                    var prop = path.Remove(0, path.IndexOf('.') + 1);
                    foreach (var item in properties)
                    {
                        var propertyDescriptor = item as PropertyDescriptor;
                        if (prop.Equals(propertyDescriptor!.Name))
                            return propertyDescriptor;
                    }
                }
                else
                {
                    // Non-array indexed types are resolved by looking one level into their member
                    // types.
                    var propertyDescriptor = GetPropertyDescriptor(property, length, arr, i, path);
                    return propertyDescriptor;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the member property types of the descriptor's type for the next name. For
        /// "Orders[0].Total" on List&lt;Order&gt;, the Item property's type Order holds "Total" and
        /// is the first member type that matches.
        /// </summary>
        private static PropertyDescriptor? GetPropertyDescriptor(
            PropertyDescriptor descriptor,
            int length,
            string[] names,
            int currentIndex,
            string path)
        {
            // Reflection order decides which member type is tried first; the first one that
            // contains the name wins.
            var props = descriptor.PropertyType.GetProperties();
            PropertyDescriptor? property = null;

            foreach (var item in props)
            {
                var pdc = TypeDescriptor.GetProperties(item.PropertyType);
                // The next segment is used unless the current one is already the last.
                var nextIndex = length - 1 != currentIndex ? currentIndex + 1 : currentIndex;
                var index = names[nextIndex].IndexOf('[');
                var complexPropName = names[nextIndex];
                if (index > -1)
                {
                    complexPropName = complexPropName.Substring(0, index);
                }

                property = pdc.Find(complexPropName, false);

                if (property != null)
                {
                    // Only an exact match with the last segment ends the search; otherwise the
                    // search moves one segment on and recurses into the matched property.
                    if (complexPropName == names[length - 1])
                        return property;

                    currentIndex++;

                    property = GetPropertyDescriptor(property, length, names, currentIndex, path);
                    return property;
                }
            }

            // Null when no member type contains the name.
            return property;
        }

        /// <summary>
        /// Determines whether the property is indexer property or not
        /// </summary>
        /// <param name="propertyName">the property name; the indexer part is removed from it.</param>
        /// <param name="indexValue">the index value inside the brackets.</param>
        /// <returns>Value as <see cref="bool"/></returns>
        public static bool IsIndexerProperty(ref string propertyName, ref string indexValue)
        {
            // Only the first '[' and first ']' are used, and text after ']' is dropped. A '[' with
            // no ']' gives Substring a negative length, which throws.
            var sIndex = propertyName.IndexOf('[');

            if (sIndex > -1)
            {
                var eIndex = propertyName.IndexOf(']');
                indexValue = propertyName.Substring(sIndex + 1, eIndex - sIndex - 1);
                propertyName = propertyName.Substring(0, sIndex);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// A character class that matches any of -, _, &amp;, ], \, *, %, # or [.
        /// </summary>
        private static string pattern = @"([-_&\]\\*\\%\\#\\[\\\\])";

        /// <summary>
        /// Escapes the special characters.
        /// </summary>
        /// <param name="value">The text to escape.</param>
        /// <returns>Value as <see cref="string"/></returns>
        public static string? EscapeSpecialChars(this string value)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(value, pattern))
            {
                // The '|' binds tighter than '&&', so this reads (has ']' or '\') and has no "\]".
                // Backslashes are doubled before ']' is escaped, e.g. "a]b" becomes "a\]b" and
                // "c:\d" becomes "c:\\d". Text already holding "\]" stays as it is.
                if (value.Contains("]") | value.Contains(@"\") && !value.Contains(@"\]"))
                {
                    value = value.Replace(@"\", @"\\");
                    value = value.Replace("]", @"\]");
                }
            }

            return value;
        }

        #region Internal methods

        /// <summary>
        /// Gets the <see cref="System.Type"/> of the current instance.
        /// </summary>
        /// <param name="source">Any object used to get Type</param>
        /// <returns>The exact runtime <see cref="System.Type"/> of the current instance.</returns>
        internal static Type GetTypeInternal(object source)
        {
            var type = source.GetType();
            return type;
        }

        /// <summary>
        /// Returns the public property with this name and return type, or null if none matches.
        /// </summary>
        internal static PropertyInfo? GetPropertyInternal(Type type, string name, Type returnType)
        {
            var pi = type.GetProperty(name, returnType);
            return pi;
        }

        internal static object GetPropertiesInternal(Type type)
        {
            var pdc = TypeDescriptor.GetProperties(type);
            return pdc;
        }

        /// <summary>
        /// The instance overload lets TypeDescriptor return descriptors for the object itself,
        /// where the Type overload uses the type alone; callers cast the result back to
        /// PropertyDescriptorCollection.
        /// </summary>
        internal static object GetPropertiesInternal(object source)
        {
            var pdc = TypeDescriptor.GetProperties(source);
            return pdc;
        }

        #endregion Internal methods
    }
}
