using System;
using System.Collections.Generic;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Specialized evaluator for text-based filtering operations.
    /// Handles string matching with case-insensitive comparison.
    /// </summary>
    internal class TextEvaluator
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TextEvaluator"/> class.
        /// </summary>
        /// <param name="context">The filter context containing filter criteria and culture.</param>
        /// <param name="cache">Optional cache for text extraction.</param>
        public TextEvaluator(TreeNodeFilterContext context, NodeTextCache? cache = null)
        {
            this.context = context;
            this.cache = cache;
            // Comparisons are ordinal and case-insensitive. The context culture plays no part in
            // matching, only in cache keys.
            this.comparisonType = StringComparison.OrdinalIgnoreCase;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Evaluates whether an item matches text-based filter criteria.
        /// </summary>
        /// <param name="item">The data item to evaluate.</param>
        /// <param name="filterMode">The filter comparison mode.</param>
        /// <returns>True if item matches text filter criteria, false otherwise.</returns>
        public bool Evaluate(object? item, TreeViewFilterMode filterMode)
        {
            // An empty filter text matches nothing, so in text modes every node fails.
            if (item == null || string.IsNullOrEmpty(this.context.FilterText))
                return false;

            // Check if property paths are specified
            IReadOnlyList<string>? pathsToSearch = this.GetPathsToSearch();

            // When paths are given, the item's ToString is never tried. A match on any one path is
            // enough.
            if (pathsToSearch is not null && pathsToSearch.Count > 0)
            {
                // Try paths in order until one matches
                foreach (var path in pathsToSearch)
                {
                    if (EvaluatePath(item, path, filterMode))
                        return true;
                }
                return false;
            }

            // Use different evaluation based on filter mode
            string? textValue;

            // The null path keeps ToString text apart from per-path entries for the same item.
            if (this.cache != null)
            {
                // Use cache for ToString() extraction
                textValue = this.cache.GetOrAdd(item, null, this.context.Culture, () => item?.ToString());
            }
            else
            {
                // Direct extraction
                textValue = item.ToString();
            }

            return EvaluateString(textValue, filterMode);
        }

        /// <summary>
        /// Evaluates filter match using string representation (for unbound mode).
        /// </summary>
        /// <param name="itemText">The string representation of the node content.</param>
        /// <param name="filterMode">The filter comparison mode.</param>
        /// <returns>True if string matches filter criteria, false otherwise.</returns>
        public bool EvaluateString(string? itemText, TreeViewFilterMode filterMode)
        {
            // Empty item text never matches, even in Contains mode.
            if (string.IsNullOrEmpty(itemText) || string.IsNullOrEmpty(this.context.FilterText))
                return false;

            // Trim data before comparison
            string itemTextTrimmed = itemText!.Trim();
            // Both sides are trimmed. Example: item " Apple " with filter " app" passes
            // StartsWith, and "APPLE" passes Equals.
            string filterTextTrimmed = this.context.FilterText!.Trim();

            // A filter made only of whitespace matches nothing.
            if (string.IsNullOrEmpty(filterTextTrimmed))
                return false;

            return filterMode switch
            {
                TreeViewFilterMode.Contains => itemTextTrimmed.Contains(filterTextTrimmed, this.comparisonType),
                TreeViewFilterMode.StartsWith => itemTextTrimmed.StartsWith(filterTextTrimmed, this.comparisonType),
                TreeViewFilterMode.Equals => itemTextTrimmed.Equals(filterTextTrimmed, this.comparisonType),
                _ => false
            };
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Gets the property paths to search in a specific order.
        /// </summary>
        /// <returns>Ordered list of property paths.</returns>
        private IReadOnlyList<string>? GetPathsToSearch()
        {
            // Priority: FilterPaths > FilterPath
            if (this.context.FilterPaths is not null && this.context.FilterPaths.Count > 0)
            {
                // FilterPaths wins over FilterPath, which is ignored whenever FilterPaths has
                // entries.
                return this.context.FilterPaths;
            }

            if (!string.IsNullOrEmpty(this.context.FilterPath))
            {
                return [this.context.FilterPath!];
            }

            return null;
        }

        /// <summary>
        /// Evaluates text on a single property path.
        /// </summary>
        /// <param name="item">The data item.</param>
        /// <param name="path">The property path to evaluate.</param>
        /// <param name="filterMode">The filter mode.</param>
        /// <returns>True if text found at path, false otherwise.</returns>
        private bool EvaluatePath(object? item, string? path, TreeViewFilterMode filterMode)
        {
            // An empty entry in FilterPaths counts as a non-match rather than an error.
            if (string.IsNullOrEmpty(path))
                return false;

            string? propertyValue;

            if (this.cache != null)
            {
                // Use cache for property value extraction
                propertyValue = this.cache.GetOrAdd(item, path, this.context.Culture, () =>
                {
                    var value = GetPropertyValue(item, path!);
                    return value?.ToString();
                });
            }
            else
            {
                // Direct extraction
                var value = GetPropertyValue(item, path!)!;
                propertyValue = value?.ToString();
            }

            // A null property value fails this path, and the caller then tries the next one.
            if (propertyValue == null)
                return false;

            return EvaluateString(propertyValue, filterMode);
        }
        /// <summary>
        /// Gets the value of a property from an item.
        /// </summary>
        /// <param name="item">The data item.</param>
        /// <param name="propertyPath">The dot-separated path to the property.</param>
        /// <returns>The property value, or null if property doesn't exist.</returns>
        private object? GetPropertyValue(object? item, string? propertyPath)
        {
            if (item == null || string.IsNullOrEmpty(propertyPath))
                return null;

            object? current = item;
            // Dot-separated and walked left to right. Example: "Address.City" reads Address on the
            // item, then City on that value.
            string[] pathParts = propertyPath!.Split('.');

            foreach (string part in pathParts!)
            {
                // A null value partway along the path gives null, so the path does not match.
                if (current == null)
                    return null;

                var type = current.GetType();
                // Looks up public instance properties, ignoring case, on the runtime type of the
                // current value.
                var property = type.GetProperty(part,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.IgnoreCase);

                if (property == null)
                    return null;

                current = property.GetValue(current);
            }

            return current;
        }
        #endregion

        #region Fields

        /// <summary>
        /// The filter context containing all filter parameters.
        /// </summary>
        private readonly TreeNodeFilterContext context;

        /// <summary>
        /// The string comparison type for filtering (OrdinalIgnoreCase, culture-agnostic).
        /// </summary>
        private readonly StringComparison comparisonType;

        /// <summary>
        /// Optional cache for text and property value extraction.
        /// </summary>
        private readonly NodeTextCache? cache;

        #endregion
    }
}
