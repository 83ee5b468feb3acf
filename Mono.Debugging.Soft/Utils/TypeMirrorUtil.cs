using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Mono.Debugger.Soft;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;

namespace Mono.Debugging.Soft.Utils
{
  public static class TypeMirrorUtil
  {
    /// <summary>
    /// Asks the debuggee for the types of that full name in all its assemblies, loading them if
    /// need be, and with updateTypes records them in their modules.
    /// </summary>
    [NotNull]
    public static IList<TypeMirror> ForceGetTypesForName([NotNull] SoftDebuggerAppDomainsManager manager, [NotNull] string typeName, bool ignoreCase, bool updateTypes)
    {
      var types = manager.Session.VirtualMachine.GetTypes(typeName, ignoreCase);
      if (updateTypes)
        manager.ProcessTypes(types);
      return types;
    }

    /// <summary>
    /// No parameter types match any overload; otherwise count and each type must match, by full
    /// name, short name or C# name (e.g. "int").
    /// </summary>
    public static bool CheckMethodParams([NotNull] MethodMirror method, [NotNull] string[] paramTypes)
    {
      if (paramTypes.Length == 0)
        return true;

      var parameters = method.GetParameters();
      if (parameters.Length != paramTypes.Length)
        return false;

      return parameters.Zip(paramTypes, (parameter, name) =>
        {
          var type = parameter.ParameterType;
          name = name.Trim();
          return name == type.FullName || name == type.Name || name == type.CSharpName;
        })
        .All(x => x);
    }
  }
}
