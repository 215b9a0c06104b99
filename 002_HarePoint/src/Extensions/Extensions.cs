using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace HarePoint.Extensions
{
	internal static class Extensions
	{
		/// <summary>
		/// Compares with ordinal, case-sensitive string equality over every item in the collection.
		/// A field holding a non-string value throws on the cast; a null field matches only a null
		/// value.
		/// </summary>
		public static bool Contains(this SPListItemCollection items, Guid fieldId, string value)
		{
			IEnumerable<SPListItem> findedItems = from SPListItem item in items
			                                      where (string) item[fieldId] == value
			                                      select item;
			return findedItems.Any();
		}

		/// <summary>
		/// Matches on the feature definition id, so any activated instance of that definition
		/// counts.
		/// </summary>
		public static bool Contains(this SPFeatureCollection features, Guid featureId)
		{
			return features.Any(feature => feature.DefinitionId == featureId);
		}
	}
}
