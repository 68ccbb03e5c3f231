// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixbelio
{
    /// <summary>
    /// Extension methods for collections.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds each item to the end of the collection, in order.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
