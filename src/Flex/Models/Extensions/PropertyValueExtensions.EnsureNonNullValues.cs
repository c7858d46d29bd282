using Flex.Models;
using System.Collections.Generic;

namespace Flex.Models.Extensions
{
	/// <summary>
	/// Provides extension methods for EF core objects
	/// </summary>
	public static class PropertyValueExtensions
	{
		/// <summary>
		/// Sets properties to prepare them for EF commit
		/// </summary>
		public static void EnsureNonNullValues(this ItemProperty property)
		{
			// A null item is skipped, so callers can pass optional properties without checking
			// them first.
			if (property == null)
				return;

			// Only null becomes an empty string; existing text, including whitespace, is left as
			// it is.
			property.PropertyValue = property.PropertyValue ?? string.Empty;
		}

		/// <summary>
		/// Sets properties to prepare them for EF commit
		/// </summary>
		public static void EnsureNonNullValues(this IEnumerable<ItemProperty> properties)
		{
			if (properties == null)
				return;

			foreach (var p in properties)
			{
				// A null element is passed through here as well and skipped by the single-item
				// overload.
				p.EnsureNonNullValues();
			}
		}

		/// <summary>
		/// Sets the item's property values to prepare it for EF commit
		/// </summary>
		public static void EnsureNonNullValues(this BundleTemplateItem item)
		{
			if (item == null)
				return;

			// Properties and ChildItems are each checked for null on their own, so an item can
			// have either one without the other.
			if (item.Properties != null)
				item.Properties.EnsureNonNullValues();

			// Recursing through each child fills template items nested at any depth.
			if (item.ChildItems != null)
				foreach (var c in item.ChildItems)
					c.EnsureNonNullValues();
		}
	}
}
