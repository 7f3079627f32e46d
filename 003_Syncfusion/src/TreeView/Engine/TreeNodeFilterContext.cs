/*
 * Carries one filter's text, a single property path, a list of paths and a culture as values set
 * once in the constructor and only read afterwards.
 */
using System.Globalization;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// The filter criteria shared by the evaluators of one filter pass.
    /// </summary>
    internal class TreeNodeFilterContext
    {
        public TreeNodeFilterContext(string? filterText, string? filterPath, IReadOnlyList<string>? filterPaths, CultureInfo culture)
        {
            this.FilterText = filterText;
            this.FilterPath = filterPath;
            this.FilterPaths = filterPaths;
            this.Culture = culture;
        }

        public string? FilterText { get; }

        public string? FilterPath { get; }

        /// <summary>
        /// No null checks are made, so this list may be null and need not match FilterPath.
        /// </summary>
        public IReadOnlyList<string>? FilterPaths { get; }

        public CultureInfo Culture { get; }
    }
}
