/*
 * Returns the element after an item's first occurrence. It returns default when the item is last,
 * and the first element when the item is absent.
 */
namespace UsageReminder.Services
{
	using System.Collections.Generic;

    public static class Extensions
	{
        public static T NextOf<T>(this List<T> list, T item)
        {
            return list.IndexOf(item) + 1 == list.Count ? default(T) : list[list.IndexOf(item) + 1 == list.Count ? -1 : list.IndexOf(item) + 1];
        }
    }
}
