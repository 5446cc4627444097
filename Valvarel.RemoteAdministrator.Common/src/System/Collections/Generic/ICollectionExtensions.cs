/*
 * Adds AddRange and RemoveRange to any ICollection<T>; removal works either from a sequence of
 * items or from a predicate.
 */
namespace System.Collections.Generic
{    
    public static class ICollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                // Each item in items causes one Remove call, so an item listed twice removes up to
                // two matches.
                collection.Remove(item);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            // The loop walks a copy, so removing matches does not modify the collection being
            // enumerated.
            foreach (var item in new List<T>(collection))
            {
                if (predicate(item))
                {
                    collection.Remove(item);
                }
            }
        }
    }
}
