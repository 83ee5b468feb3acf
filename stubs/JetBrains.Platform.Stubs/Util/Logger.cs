// Replacement for the vendor's logging (namespaces JetBrains.Util, JetBrains.Util.Logging): a logger per
// category that writes its messages, with level and exception, to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace JetBrains.Util
{
  /// <summary>
  /// Where a logged exception comes from: the product's own code or code outside it.
  /// </summary>
  public enum ExceptionOrigin
  {
    CommercialInternalError,
    External
  }

  public interface ILogger
  {
    void Verbose(string message);
    void Warn(string message);
    void Warn(Exception exception, ExceptionOrigin origin, string message);
    void Error(string message, Exception exception);
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    public static ILogger GetLogger<T>() => new TraceLogger(typeof(T).FullName);

    private sealed class TraceLogger : ILogger
    {
      private readonly string myCategory;

      public TraceLogger(string category)
      {
        myCategory = category;
      }

      public void Verbose(string message) => Write("VERBOSE", message, null);

      public void Warn(string message) => Write("WARN", message, null);

      public void Warn(Exception exception, ExceptionOrigin origin, string message) => Write("WARN", $"{message} ({origin})", exception);

      public void Error(string message, Exception exception) => Write("ERROR", message, exception);

      private void Write(string level, string message, Exception exception)
      {
        Trace.WriteLine(exception == null ? $"{level} {message}" : $"{level} {message}{Environment.NewLine}{exception}", myCategory);
      }
    }
  }
}
