/*
 * Exception type for traffic assertion failures, recognised by full type name so that an instance
 * from another loaded copy still matches.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class AssertTrafficException : Exception
{
  protected AssertTrafficException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  public AssertTrafficException(string message) : base(message) { }
  internal static bool VersionSafeIs(object instance) =>
      instance != null && instance.GetType().FullName == typeof(AssertTrafficException).FullName;
}
