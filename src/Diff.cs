using System;
using System.Collections.Generic;
using System.Linq;

namespace VTS_ServiceHost
{
    /// <summary>
    /// A generic helper class for calculating the difference between two collections
    /// </summary>
    /// <typeparam name="T">Collection Type</typeparam>
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class Diff<T>
    {
        /// <summary>
        /// Shown in the debugger as, for example, "Diff&lt;String&gt; HasChanges: True".
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                return string.Format("{0}<{1}> HasChanges: {2}", 
                    nameof(Diff<T>), 
                    typeof(T).Name, 
                    HasChanges);
            }
        }

        /// <summary>
        /// Gets the items that are the same in old and new collections
        /// </summary>
        public ISet<DiffPair<T>> Same { get; }

        /// <summary>
        /// Gets the items that are "different"
        /// </summary>
        public ISet<DiffPair<T>> Changed { get; }

        /// <summary>
        /// Gets the items that have been added to the new collection
        /// </summary>
        public ISet<T> Added { get; }

        /// <summary>
        /// Gets the items that are missing in the new collection
        /// </summary>
        public ISet<T> Removed { get; }

        /// <summary>
        /// Gets a value indicating if there are any changes between old and new collections
        /// </summary>
        /// <returns><c>true</c> if there are any added, removed, or changed items; Otherwise, <c>false</c></returns>
        public bool HasChanges
        {
            get
            {
                // Same is left out on purpose, so two collections whose items all match report no
                // changes.
                return Added.Count != 0 || Removed.Count != 0 || Changed.Count != 0;
            }
        }

        /// <summary>
        /// The sets are stored as given, so the caller of Compare owns fresh sets for each result.
        /// </summary>
        private Diff(ISet<DiffPair<T>> a_same, 
            ISet<T> a_added,
            ISet<T> a_removed, 
            ISet<DiffPair<T>> a_changed)
        {
            Same = a_same;
            Added = a_added;
            Removed = a_removed;
            Changed = a_changed;
        }

        /// <summary>
        /// Calculates the differences between two provided collections using the same comparer for identification and value comparison
        /// </summary>
        /// <param name="a_oldItems">The "old" collection</param>
        /// <param name="a_newItems">The "new" collection</param>
        /// <param name="a_idComparer">The comparer used to identify items in the collections</param>
        /// <returns>A <see cref="Diff{T}"/> diff class that represents differences between the two collections</returns>
        public static Diff<T> Compare(ICollection<T> a_oldItems, ICollection<T> a_newItems, IEqualityComparer<T> a_idComparer)
        {
            // Passing the id comparer twice means matched items always land in Same and Changed
            // stays empty.
            return Compare(a_oldItems, a_newItems, a_idComparer, a_idComparer);
        }

        /// <summary>
        /// Calculates the differences between two provided collections with provided comparer for identification and value comparison
        /// </summary>
        /// <param name="a_oldItems">The "old" collection</param>
        /// <param name="a_newItems">The "new" collection</param>
        /// <param name="a_idComparer">The comparer used to identify items in the collections</param>
        /// <param name="a_comparer">The comparer used to determine if the same item has been changed between oldItems and newItems</param>
        /// <returns>A <see cref="Diff{T}"/> diff class that represents differences between the two collections</returns>
        public static Diff<T> Compare(ICollection<T> a_oldItems, ICollection<T> a_newItems, IEqualityComparer<T> a_idComparer, IEqualityComparer<T> a_comparer)
        {
            // Intersect yields distinct old items by the id comparer, so if the old collection
            // holds two items with the same id only the first is kept and the rest appear in none
            // of the result sets.
            var sharedItems = a_oldItems.Intersect(a_newItems, a_idComparer).ToList();

            // Get added and removed
            var added = new HashSet<T>(a_newItems.Except(sharedItems, a_idComparer));
            // Except also yields distinct items, so id duplicates among removed or added items
            // collapse to one entry before reaching the HashSet.
            var removed = new HashSet<T>(a_oldItems.Except(sharedItems, a_idComparer));

            // Determine what items have changed
            var changed = new HashSet<DiffPair<T>>();
            var same = new HashSet<DiffPair<T>>();

            foreach (var el in sharedItems)
            {
                // Takes the first new item with a matching id, so later duplicates in the new
                // collection are ignored; the call cannot throw because every shared item came
                // from an id match.
                var newItem = a_newItems.First(x => a_idComparer.Equals(x, el));

                // The value comparer sees the old item first and the new item second; a one-sided
                // comparer may give a different result if the order is swapped.
                if (a_comparer.Equals(el, newItem))
                {
                    // DiffPair uses default struct equality, so two pairs holding equal Old and
                    // New values are stored once.
                    same.Add(new DiffPair<T>(el, newItem));
                }
                else
                {
                    changed.Add(new DiffPair<T>(el, newItem));
                }
            }            

            return new Diff<T>(same, added, removed, changed);
        }
    }

    /// <summary>
    /// A diff pair struct
    /// </summary>
    /// <typeparam name="T">The collection type</typeparam>
    public struct DiffPair<T>
    {
        /// <summary>
        /// Gets the old item
        /// </summary>
        public T Old { get; }

        /// <summary>
        /// Gets the new item
        /// </summary>
        public T New { get; }

        /// <summary>
        /// Internal so that only Compare builds pairs; Old is always the item from the old
        /// collection.
        /// </summary>
        internal DiffPair(T a_old, T a_new)
        {
            Old = a_old;
            New = a_new;
        }
    }
}
