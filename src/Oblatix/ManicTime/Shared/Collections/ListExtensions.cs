/*
 * Removes the first occurrence of each given item; items not in the list are skipped.
 */
namespace Oblatix.ManicTime.Shared.Collections;

public static class ListExtensions
{
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
            list.Remove(item);
    }
}
