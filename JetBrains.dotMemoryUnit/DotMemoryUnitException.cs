/*
 * Builds failure messages for this library's exceptions. A given message, or the default resource
 * text, is followed by one block for each exception down the inner chain. If the wrapped exception
 * is itself a DotMemoryUnitException, its message, stack trace and inner chain are copied in
 * instead. The internal constructor also keeps a second exception aside from the text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using JetBrains.dotMemoryUnit.Properties;

[Serializable]
public class DotMemoryUnitException : Exception {
  protected DotMemoryUnitException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  public DotMemoryUnitException(string message) : base(message) { }

  public DotMemoryUnitException(Exception innerException) : base(FormatMessage(innerException)) { }

  public DotMemoryUnitException(string message, Exception innerException) : base(FormatMessage(message, innerException)) { }

  internal DotMemoryUnitException(string message, Exception formatException, Exception preserveException)
      : base(FormatMessage(message, formatException)) {
    PreservedException = preserveException;
  }

  internal Exception PreservedException { get; private set; }

  static string FormatMessage(Exception innerException) {
    if (!(innerException is DotMemoryUnitException)) {
      return FormatMessage(Resources.DotMemoryUnitException_DefaultMessage, innerException);
    }

    var sb = new StringBuilder(innerException.Message);
    sb.AppendLine();
    sb.AppendLine();
    sb.AppendLine("Stack trace:");
    sb.AppendLine();
    sb.AppendLine(innerException.StackTrace);
    AppendInnerExceptions(innerException.InnerException, sb);
    return sb.ToString();
  }

  /// <summary>
  /// If the inner exception is a DotMemoryUnitException, the given message is dropped and the
  /// one-argument overload formats the inner exception instead.
  /// </summary>
  static string FormatMessage(string message, Exception innerException) {
    if (innerException is DotMemoryUnitException) {
      return FormatMessage(innerException);
    }

    var sb = new StringBuilder(message);
    sb.AppendLine();
    sb.AppendLine();
    AppendInnerExceptions(innerException, sb);
    return sb.ToString();
  }

  /// <summary>
  /// Adds one block per exception from the given one down the InnerException links; a null start
  /// adds nothing.
  /// </summary>
  static void AppendInnerExceptions(Exception innerException, StringBuilder sb) {
    for (var exception = innerException; exception != null; exception = exception.InnerException) {
      sb.AppendLine("Inner exception");
      sb.AppendLine();
      sb.AppendLine(exception.ToString());
      sb.AppendLine();
      sb.AppendLine();
    }
  }
}
