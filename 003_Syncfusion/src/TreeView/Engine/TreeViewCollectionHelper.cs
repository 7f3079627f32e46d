using System.Dynamic;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Reads and writes a property, or a property path, of a data item.
    /// </summary>
    internal static class TreeViewCollectionHelper
    {
        public static object? GetValue(object item, string propertyName)
        {
            return item == null ? null : new PropertyInfoCollection(item.GetType()).GetValue(item, propertyName);
        }

        public static bool SetValue(object? item, string propertyName, object value)
        {
            return item != null && new PropertyInfoCollection(item.GetType()).SetValue(item, value, propertyName);
        }
    }

    internal static class DynamicHelper
    {
        /// <summary>
        /// Gets whether objects of the type resolve their members at run time.
        /// </summary>
        public static bool CheckIsDynamicObject(Type type)
        {
            return typeof(IDynamicMetaObjectProvider).IsAssignableFrom(type);
        }
    }
}
