using System.Linq;

internal static class ArrayHelpers
{
    /// <summary>
    /// The first item of the array, or the default value for an empty array.
    /// </summary>
    public static T FirstOrDefaultItem<T>(T[] items)
    {
        return items.FirstOrDefault();
    }
}
