namespace JetBrains.ReSharper.Build.Tools
{
  /// <summary>
  /// Converts one XML library description into one output file.
  /// </summary>
  public interface ILibGenerator
  {
    /// <summary>
    /// Returns false when the description could not be converted; the reason has been logged.
    /// </summary>
    bool Generate();
  }
}
