/*
 * Reads and writes values on an object through a property path string, using a
 * PropertyInfoCollection built for the object's type. A plain name is looked up directly in that
 * collection. A path containing '.' or '[' is split on '.' and walked one segment at a time:
 * IsIndexerProperty peels an index such as "[2]" off each segment, and the collection is rebuilt
 * from the runtime type of every value reached. A missing property or a null value partway along a
 * nested path ends the walk, with null on read and false on write.
 */
using System.Reflection;

namespace Syncfusion.TreeView.Engine
{
    internal static class PropertyInfoExtensions
    {
        /// <summary>
        /// Splits a segment such as "Items[2]" into name and index text. Here i = 5 and j = 7, so
        /// index becomes Substring(6, 1) = "2" and propName becomes "Items". A segment without '['
        /// leaves both arguments unchanged and returns false.
        /// </summary>
        public static bool IsIndexerProperty(ref string propName, ref string index)
        {
            int i;
            i = propName.IndexOf('[');
            if (i > -1)
            {
                int j;
                j = propName.IndexOf(']');
                index = propName.Substring(i + 1, j - i - 1);
                propName = propName.Substring(0, i);
                return true;
            }
            return false;
        }


        public static object? GetValue(this PropertyInfoCollection c, object item, string propName)
        {
            // A null path, item or collection gives null instead of an exception, unlike SetValue,
            // which throws.
            if (!(propName != null && item != null) || c == null)
            {
                return null;
            }
            var prop = c;

            // A '[' alone also selects the nested path, so "Items[0]" with no dot is handled as a
            // one-segment walk.
            var hasNestedProperty = propName.Contains(".") || propName.Contains("[");

            if (!hasNestedProperty)
            {
                PropertyInfo? propInfo = prop.Find(propName, true);
                if (propInfo == null)
                    return null;
                return propInfo.GetValue(item);
            }

            else
            {
                var propertyName = propName.Split('.');
                return GetComplexPropertyValue(propertyName, c, item);
            }
        }

        /// <summary>
        /// Walks the segments in order starting from item, using descriptors only for the first
        /// segment. Each later segment is resolved against a collection built from the previous
        /// value's runtime type, so properties declared only on a derived type are still found.
        /// Example "Address.Lines[1]": Address is read from item, a collection for its runtime type
        /// is built, Lines is read from that value, and element 1 is taken.
        /// </summary>
        public static object? GetComplexPropertyValue(string[] segment, PropertyInfoCollection descriptors, object item)
        {
            object value = item;

            for (var i = 0; i < segment.Length; i++)
            {
                var index = string.Empty;
                var segments = segment[i];
                bool isIndexerProperty = IsIndexerProperty(ref segments, ref index);

                // The segment has already lost its bracket part here, so only the property name is
                // looked up.
                var property = descriptors.Find(segments, true);

                if (property != null)
                    value = property.GetValue(value)!;
                else
                {
                    return null;
                }

                if (value == null)
                {
                    return null;
                }

                if (isIndexerProperty)
                {
                    // Arrays are indexed by converting the index text to int. Other objects use
                    // the property named "Item", the name C# gives a default indexer, with the
                    // text converted to the type of its first index parameter. For example, "key"
                    // stays a string for a Dictionary<string, T>.
                    if (value.GetType().IsArray)
                    {
#pragma warning disable IL2062 // The annotation of this parameter is too less than the one in the override.
                        var indexItem = Convert.ToInt32(index);
                        value = ((Array)value).GetValue(indexItem);
#pragma warning restore IL2062 // The annotation of this parameter is too less than the one in the override.
                    }
                    else
                    {
                            var indexedProperty = value.GetType().GetProperties().FirstOrDefault(item => item.Name == "Item");
                            var indexParameters = indexedProperty?.GetIndexParameters();
                            var convrtedValue = Convert.ChangeType(index, indexParameters?[0].ParameterType!);
                            value = indexedProperty!.GetValue(value, new object[] { convrtedValue });                       
                    }

                    if (value == null)
                    {
                        return null;
                    }
                }

                if (i == segment.Length)
                {
                    break;
                }

                // The next segment is looked up on the runtime type of the value just reached, not
                // on the declared property type.
                descriptors = new PropertyInfoCollection(value.GetType());
            }

            return value;
        }


        /// <summary>
        /// A null path, collection or item throws InvalidOperationException. On the plain-name
        /// path, a name that c does not contain leaves item unchanged and the method still returns
        /// true. Nested paths return whatever SetComplexPropertyValue reports.
        /// </summary>
        public static bool SetValue(this PropertyInfoCollection c, object item, object value, string propName)
        {
            if (!(propName != null && c != null) || item == null)
            {
                throw new InvalidOperationException("ColumnName, Record and PropertyInfoCollection should not be NULL");
            }
            var prop = c;
            var hasNestedProperty = propName.Contains(".") || propName.Contains("[");

            if (!hasNestedProperty)
            {
                PropertyInfo? propInfo = prop.Find(propName, true);
                propInfo?.SetValue(item, value);
            }
            else
            {
                var propertyName = propName.Split('.');
                return SetComplexPropertyValue(propertyName, c, item, value);
            }

            return true;
        }

        /// <summary>
        /// Walks the path like GetComplexPropertyValue, but assigns at the last segment instead of
        /// reading it. A final segment without an index is written through the current object's
        /// runtime type, and a final indexed segment on a non-array is written through the "Item"
        /// indexer. True is returned only right after an assignment. A missing or read-only target,
        /// a missing intermediate property, or a null value on the way gives false.
        /// </summary>
        public static bool SetComplexPropertyValue(string[] segment, PropertyInfoCollection descriptors, object item, object value)
        {
            object rootValue = item;

            for (var i = 0; i < segment.Length; i++)
            {
                var index = string.Empty;
                var segments = segment[i];
                bool isIndexerProperty = IsIndexerProperty(ref segments, ref index);

                var property = descriptors.Find(segments, true);

                // The last plain segment is resolved with Type.GetProperty on the object reached
                // so far rather than through descriptors, and CanWrite is checked before setting.
                if (i == segment.Length - 1 && !isIndexerProperty)
                {
                    var propInfo = rootValue.GetType().GetProperty(segments);

                    if (propInfo == null || !propInfo.CanWrite)
                    {
                        return false;
                    }

                    propInfo.SetValue(rootValue, value);

                    return true;
                }

                if (property != null)
                    rootValue = property.GetValue(rootValue)!;
                else
                {
                    return false;
                }

                if (rootValue == null)
                {
                    return false;
                }

                if (isIndexerProperty)
                {
                    if (rootValue.GetType().IsArray)
                    {
#pragma warning disable IL2062 // The annotation of this parameter is too less than the one in the override.
                        var indexItem = Convert.ToInt32(index);
                        rootValue = ((Array)rootValue).GetValue(indexItem);
#pragma warning restore IL2062 // The annotation of this parameter is too less than the one in the override.
                    }
                    else
                    {
                            var indexedProperty = rootValue.GetType().GetProperties().FirstOrDefault(item => item.Name == "Item");
                            var indexParameters = indexedProperty?.GetIndexParameters();
                            var convrtedValue = Convert.ChangeType(index, indexParameters?[0].ParameterType!);

                            // Only at the final segment is the indexer written instead of read. A
                            // read-only indexer returns false before any set is attempted.
                            if (i == segment.Length - 1)
                            {
                                if (indexedProperty is not null && !indexedProperty.CanWrite)
                                {
                                    return false;
                                }
                                indexedProperty!.SetValue(rootValue, value, new object[] { convrtedValue });
                                return true;
                            }

                            rootValue = indexedProperty!.GetValue(rootValue, new object[] { convrtedValue });
                       
                    }

                    if (rootValue == null)
                    {
                        return false;
                    }
                }
                // Later segments are resolved against the runtime type of the object just reached.
                descriptors = new PropertyInfoCollection(rootValue.GetType());
            }
            return false;
        }
    }
}
