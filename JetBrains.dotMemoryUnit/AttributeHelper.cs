/*
 * Reads a DotMemoryUnitAttribute value for a method: from the method, then its class and the
 * classes that enclose it, then its assembly. The first value that hasValue accepts is returned.
 */
using System;
using System.Reflection;

namespace JetBrains.dotMemoryUnit
{
  internal static class AttributeHelper
  {
    public static T GetValue<T>(MethodBase method, Func<DotMemoryUnitAttribute, T> getValue, Func<T, bool> hasValue)
    {
      if (method == null)
        return default(T);

      foreach (var attribute in method.GetCustomAttributes<DotMemoryUnitAttribute>(true))
        if (hasValue(getValue(attribute))) return getValue(attribute);

      for (var type = method.DeclaringType; type != null; type = type.DeclaringType)
        foreach (var attribute in type.GetCustomAttributes<DotMemoryUnitAttribute>(true))
          if (hasValue(getValue(attribute))) return getValue(attribute);

      foreach (var attribute in method.Module.Assembly.GetCustomAttributes<DotMemoryUnitAttribute>())
        if (hasValue(getValue(attribute))) return getValue(attribute);

      return default(T);
    }
  }
}
