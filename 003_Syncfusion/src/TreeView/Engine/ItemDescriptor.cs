using System;
using System.Collections.Generic;
using Syncfusion.Maui.Core;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Describes a hierarchical relationship between a type and a named child collection on the same type.
    /// Used when the child collection is nested on the item itself rather than as a separate object type.
    /// </summary>
    public class HierarchyPropertyDescriptor
    {
        /// <summary>
        /// Gets the CLR type that owns the child collection.
        /// </summary>
        /// <value>The target type.</value>
        public Type TargetType { get; }

        /// <summary>
        /// Gets the name of the collection property on <see cref="TargetType"/> representing children.
        /// </summary>
        /// <value>The child property name.</value>
        public string ChildPropertyName { get; }
    }

    /// <summary>
    /// A collection of <see cref="HierarchyPropertyDescriptor"/> objects.
    /// Used to describe hierarchical properties within a single type.
    /// </summary>
    public class HierarchyPropertyDescriptors : List<HierarchyPropertyDescriptor>
    {
    }
}
