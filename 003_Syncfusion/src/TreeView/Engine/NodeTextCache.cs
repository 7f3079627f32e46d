using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Cache for node text extraction to avoid repeated property reflection and ToString() calls during filtering operations.
    /// Improves performance by caching extracted text values.
    /// Thread-safety: Designed for single-threaded filtering operations within a TreeViewNodeCollection.
    /// Note: Per-TreeView instance caches assume single-threaded filtering within that TreeView.
    /// </summary>
    internal class NodeTextCache
    {
        #region Fields

        /// <summary>
        /// Internal cache storage mapping cache keys to extracted text values.
        /// </summary>
        private readonly Dictionary<CacheKey, string> cache;

        /// <summary>
        /// Maximum number of entries the cache can hold before being cleared.
        /// </summary>
        private readonly int maxCacheSize;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeTextCache"/> class.
        /// </summary>
        /// <param name="maxCacheSize">Maximum cache size; defaults to 10,000 entries.</param>
        public NodeTextCache(int maxCacheSize = 10000)
        {

            // A zero or negative size falls back to 10,000, and the dictionary is preallocated to
            // that capacity.
            this.maxCacheSize = maxCacheSize > 0 ? maxCacheSize : 10000;
            this.cache = new Dictionary<CacheKey, string>(this.maxCacheSize);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a cached value or extracts it using the provided extractor function.
        /// Includes culture in cache key to ensure culture-correct results.
        /// </summary>
        /// <param name="item">The data item to extract text from.</param>
        /// <param name="path">The property path (null for ToString()).</param>
        /// <param name="culture">The culture used during extraction.</param>
        /// <param name="extractor">Function to extract the value if not cached.</param>
        /// <returns>The extracted text value, or null if extraction fails.</returns>
        public string? GetOrAdd(object? item, string? path, CultureInfo culture, Func<string?> extractor)
        {
            // Null input returns null and adds no entry.
            if (item is null || extractor is null)
                return null;

            var key = new CacheKey(item, path, culture);

            // A stored null counts as a hit, so a null extraction is not retried until the cache
            // is cleared.
            if (this.cache.TryGetValue(key, out var cachedValue))
            {
                return cachedValue;
            }

            // Check if we should clear cache before adding new entry
            if (this.cache.Count >= this.maxCacheSize)
            {
                // The whole cache is dropped instead of evicting single entries. Example: with the
                // default 10,000, the next new key empties it, and the count is 1 after the add.
                Clear();
            }

            // Extract value and cache the result
            var extractedValue = extractor();
            // Stored even when null, so the lookup above returns it without calling the extractor
            // again.
            this.cache[key] = extractedValue!;

            return extractedValue;
        }

        /// <summary>
        /// Explicitly clears the cache to free memory.
        /// </summary>
        public void Clear()
        {
            try
            {
                this.cache.Clear();
            }
            catch (Exception)
            {
                // Clearing the cache must not throw; failures are ignored.
            }
        }

        #endregion

        #region Cache Key Structure

        /// <summary>
        /// Internal value-type key used for storing extracted text in the cache.
        /// Provides stable hashing and equality suitable for Dictionary usage in a single-threaded context.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            private readonly object item;
            private readonly string? path;
            private readonly string cultureName;

#pragma warning disable SA1204
            /// <summary>
            /// Initializes a new instance of the <see cref="CacheKey"/> struct.
            /// </summary>
            /// <param name="item">Reference to the data item being cached.</param>
            /// <param name="path">Property path used to extract text (null for item.ToString()).</param>
            /// <param name="culture">Culture used during extraction (null uses an empty culture name).</param>
            public CacheKey(object item, string? path, CultureInfo? culture)
            {
                this.item = item;
                this.path = path;
                // Only the culture name is kept, so two CultureInfo objects with the same name
                // share entries.
                this.cultureName = culture?.Name ?? string.Empty;
            }
#pragma warning restore SA1204

            /// <summary>
            /// Compares two CacheKey instances for equality.
            /// </summary>
            /// <param name="left">Left comparand.</param>
            /// <param name="right">Right comparand.</param>
            /// <returns>True if the keys refer to the same item, path and culture.</returns>
            public static bool operator ==(CacheKey left, CacheKey right) => left.Equals(right);

            /// <summary>
            /// Compares two CacheKey instances for inequality.
            /// </summary>
            public static bool operator !=(CacheKey left, CacheKey right) => !left.Equals(right);

            /// <summary>
            /// Type-safe equality check against another <see cref="CacheKey"/>.
            /// </summary>
            /// <param name="other">Other key to compare.</param>
            /// <returns>True when references, path and culture match.</returns>
            public bool Equals(CacheKey other)
            {
                // The item is compared by reference, not by its Equals. Two equal but distinct
                // items are cached separately, and a later change to an item's properties is not
                // seen until its entry is cleared. Paths compare ordinally, so "Name" and "name"
                // are separate entries even though property lookup ignores case.
                return ReferenceEquals(this.item, other.item) &&
                       string.Equals(this.path, other.path, StringComparison.Ordinal) &&
                       string.Equals(this.cultureName, other.cultureName, StringComparison.Ordinal);
            }

            /// <summary>
            /// Object-level equality override forwarding to the typed equality method.
            /// </summary>
            /// <param name="obj">Other object.</param>
            /// <returns>True when <paramref name="obj" /> is a <see cref="CacheKey" /> and is equal to this instance.</returns>
            public override bool Equals(object? obj) => obj is CacheKey other && Equals(other);

            /// <summary>
            /// Combines the hashcodes of the referenced item, optional path and culture name.
            /// </summary>
            /// <returns>A stable hash code for use in dictionaries.</returns>
            public override int GetHashCode()
            {
                // unchecked lets the multiplications wrap instead of throwing, even when overflow
                // checking is enabled for the project.
                unchecked
                {
                    // Identity hash, matching the ReferenceEquals check in Equals; the item's own
                    // GetHashCode is never called.
                    int hash = RuntimeHelpers.GetHashCode(this.item);
                    // A null path contributes 0. String hashes differ between process runs, so the
                    // combined value is stable only within one process.
                    hash = (hash * 397) ^ (this.path?.GetHashCode() ?? 0);
                    hash = (hash * 397) ^ this.cultureName.GetHashCode();
                    return hash;
                }
            }
        }
        #endregion
    }
}
