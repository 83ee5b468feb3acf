/*
 * Writes generated code line by line. Every line is a format string, so "}}" writes "}". The lines
 * between a line that ends with an opening brace and the line that starts with its closing brace
 * are indented one level deeper.
 */
using System.IO;

namespace JetBrains.ReSharper.Build.Tools
{
  public class FormattingWriter
  {
    private const string Indentation = "  ";

    private readonly TextWriter _writer;
    private int _level;

    public FormattingWriter(TextWriter writer)
    {
      _writer = writer;
    }

    public void WriteLine()
    {
      _writer.WriteLine();
    }

    public void WriteLine(string format, params object[] args)
    {
      var line = string.Format(format, args);
      if (line.StartsWith("}") && _level > 0)
        _level--;

      for (var i = 0; i < _level; i++)
        _writer.Write(Indentation);
      _writer.WriteLine(line);

      if (line.EndsWith("{"))
        _level++;
    }
  }
}
