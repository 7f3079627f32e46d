/*
 * Adds or removes a batch of items in an ObservableCollection while raising one round of change
 * notices instead of one per item. Each method uses reflection to call the collection's protected
 * reentrancy check and to reach the non-public Items list on its base type. It then edits that
 * list directly, which bypasses the per-item events. Finally it raises Count and Item[] property
 * changes and a single CollectionChanged event: Reset for AddRange, Remove for RemoveRange.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace RC600_Editor.Classes {
	public static class ObservableCollectionExtensions {
		public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items) {
			// Reads the source sequence once, so it can be tested for emptiness and then looped
			// over without enumerating it twice. A source that is already an array is used as is.
			var itemsList = items as T[] ?? items.ToArray();

			// An empty batch returns before any reflection, so listeners get no notices when
			// nothing changed.
			if (collection is null || !itemsList.Any()) {
				return;
			}

			var type = collection.GetType();

			if (type.BaseType is null) {
				return;
			}

			// Runs before the list is touched, so a change attempted from inside a
			// CollectionChanged handler fails with no items added.
			type.InvokeMember(
				"CheckReentrancy",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection, null, CultureInfo.InvariantCulture);
			var itemsProperty = type.BaseType.GetProperty(
				"Items",
				BindingFlags.NonPublic |
				BindingFlags.Instance | BindingFlags.FlattenHierarchy);

			if (itemsProperty is null) {
				return;
			}

			// Items is the inner list of the Collection<T> base type, which is why BaseType is
			// searched. Writing to it raises no events by itself.
			IList<T> list = (IList<T>)(itemsProperty.GetValue(collection) ??
							throw new FieldAccessException("list has no Items"));

			//Add the elements directly to the Items collection
			foreach (var item in itemsList) {
				list.Add(item);
			}
			//Now send the right notices through the usual method names
			type.InvokeMember(
				"OnPropertyChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] { new PropertyChangedEventArgs("Count") }, CultureInfo.InvariantCulture);

			type.InvokeMember(
				"OnPropertyChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] { new PropertyChangedEventArgs("Item[]") }, CultureInfo.InvariantCulture);
			// Reset tells bound views to reread the whole collection, so the newly added items
			// need no positions in the event.
			type.InvokeMember(
				"OnCollectionChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] {
					new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Reset)
				}, CultureInfo.InvariantCulture);
			
		}
		
		public static void RemoveRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items) {
			var itemsList = items as T[] ?? items.ToArray();

			if (collection is null || !itemsList.Any()) {
				return;
			}

			var type = collection.GetType();

			if (type.BaseType is null) {
				return;
			}
			
			type.InvokeMember(
				"CheckReentrancy",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection, null, CultureInfo.InvariantCulture);
			var itemsProperty = type.BaseType.GetProperty(
				"Items",
				BindingFlags.NonPublic |
				BindingFlags.Instance | BindingFlags.FlattenHierarchy);

			if (itemsProperty is null) {
				return;
			}

			IList<T> list = (IList<T>)(itemsProperty.GetValue(collection) ??
							throw new FieldAccessException("list has no Items"));

			//Remove the elements directly from the Items collection
			foreach (var item in itemsList) {
				// Each entry removes only the first equal item: with [a, b, a] and items [a], the
				// result is [b, a]. Entries not found are skipped without error.
				list.Remove(item);
			}
			//Now send the right notices through the usual method names
			type.InvokeMember(
				"OnPropertyChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] { new PropertyChangedEventArgs("Count") }, CultureInfo.InvariantCulture);

			type.InvokeMember(
				"OnPropertyChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] { new PropertyChangedEventArgs("Item[]") }, CultureInfo.InvariantCulture);
			// The event lists every requested item, including any that were not found, and gives
			// no index.
			type.InvokeMember(
				"OnCollectionChanged",
				BindingFlags.Instance |
				BindingFlags.NonPublic |
				BindingFlags.InvokeMethod,
				null, collection,
				new object[] {
					new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Remove, itemsList.ToList())
				}, CultureInfo.InvariantCulture);
		}
		
	}
}
