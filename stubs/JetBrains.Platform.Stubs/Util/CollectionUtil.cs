// Replacement for the vendor's collection helpers (namespace JetBrains.Util): EmptyArray, JetFunc and the
// enumerable extensions the debugger libraries call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util
{
  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class JetFunc<T>
  {
    public static readonly Func<T, bool> True = _ => true;
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(this IEnumerable<T> source) => source is ICollection<T> collection ? collection.Count == 0 : !source.Any();

    /// <summary>
    /// Projects each element and drops the null results.
    /// </summary>
    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector) where TResult : class =>
      source.Select(selector).Where(x => x != null);

    public static T FirstNotNull<T>(this IEnumerable<T> source) where T : class => source.FirstOrDefault(x => x != null);

    public static T[] WrapInArray<T>(this T item) => new[] {item};
  }
}
