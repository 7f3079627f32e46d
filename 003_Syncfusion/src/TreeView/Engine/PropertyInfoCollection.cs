/*
 * Indexes the properties that Type.GetProperties returns for a type, keyed by name, for reflection
 * lookups. The constructor fills the map once, and Find returns the entry for an exact key or
 * null.
 */
using System.Diagnostics;
using System.Reflection;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    [DebuggerDisplay("Count = {Count}")]
    internal class PropertyInfoCollection : Dictionary<string, PropertyInfo>
    {
        public PropertyInfoCollection(Type collectionType)
        {
            // A null type throws InvalidOperationException rather than producing an empty map.
            if (collectionType == null)
            {
                throw new InvalidOperationException("Type cannot be null");
            }

            foreach (var propInfo in collectionType.GetProperties())
            {
                // When two returned properties share a name, the first one is kept and later ones
                // are skipped, so Add never meets a duplicate key.
                if (!this.ContainsKey(propInfo.Name))
                {
                    this.Add(propInfo.Name, propInfo);
                }
            }
        }

        public PropertyInfo? Find(string propName, bool ignoreCase)
        {
            if (this.ContainsKey(propName))
            {
                return this[propName];
}

            return null;
        }
    }
}
