/*
 * Builds new arrays from old ones, leaving the old ones untouched, so query chains stay immutable.
 */
namespace JetBrains.dotMemoryUnit.Util
{
  internal static class Array
  {
    public static T[] CreateNew<T>(T[] first, params T[] second)
    {
      var result = new T[first.Length + second.Length];
      first.CopyTo(result, 0);
      second.CopyTo(result, first.Length);
      return result;
    }

    public static T[] Concat<T>(this T[] first, T item)
    {
      return CreateNew(first, item);
    }
  }
}
