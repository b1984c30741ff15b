// Stand-in for the HandyControl library: only the members this project calls.
using System.Collections.Generic;

namespace HandyControl.Tools.Extension
{
    public static class CollectionExtension
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
