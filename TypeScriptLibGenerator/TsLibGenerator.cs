/*
 * Turns an XML library description into TypeScript declaration text and writes it to a file. The
 * TsLibGen MSBuild task resolves the full paths of its two items, checks that the input exists and
 * passes them to TsLibGenerator. Generate loads the document and walks each class element through
 * WriteClass into an in-memory writer, then saves the text once every class has been written.
 * WriteClass builds each member line with FormatMember, which maps type names through FormatType,
 * and FormatType recurses for arrays, unions and optional types.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using JetBrains.ReSharper.Build.Tools;

using Microsoft.Build.Utilities;

namespace TypeScriptLibGenerator
{
    internal class Program
    {
        #region Methods

        private static void Main(string[] args)
        {
             
        }

        #endregion
    }  

    /// <summary>
    /// Reads the XML library description that JsLibGenerator reads and writes a TypeScript declaration
    /// file: for each class an interface with its instance members and a declared variable with its
    /// constructor and static members. A global class puts its members at top level instead.
    /// </summary>
    public class TsLibGenerator : ILibGenerator
    {
        /// <summary>
        /// Placeholder type name that stands for the class being declared; FormatType replaces it,
        /// so a method returning $__Type__$ on class Node gets the return type Node.
        /// </summary>
        private const string ContainingTypeReference = "$__Type__$";
        /// <summary>
        /// A method with this name is a constructor: it is written as new(...) on the static
        /// variable and left out of the interface.
        /// </summary>
        private const string Constructor = "__constructor__";
        /// <summary>
        /// The capture is greedy, so Array[Array[int]] captures Array[int], which recurses to
        /// number[] and then gives number[][].
        /// </summary>
        private static readonly Regex ArrayTypeRegex = new Regex(@"^Array\[(?<type>.*)\]$");

        private readonly string _inputFile;
        private readonly string _outputFile;
        private readonly TaskLoggingHelper _log;

        public TsLibGenerator(string inputFile, string outputFile, TaskLoggingHelper log)
        {
            _inputFile = inputFile;
            _outputFile = outputFile;
            _log = log;
        }

        /// <summary>
        /// Logs and returns false on any failure; the output file is written only on success.
        /// </summary>
        public bool Generate()
        {
            try
            {
                // Element gives null when the root is not named Library, which is checked next; a
                // missing file or bad XML throws and ends up in the catch.
                var library = XDocument.Load(_inputFile).Element("Library");
                if (library == null)
                {
                    _log.LogError("Library element not found.");
                    return false;
                }

                // All text is buffered, so an exception in any class leaves the output file
                // unwritten.
                var text = new StringWriter();
                var writer = new FormattingWriter(text);
                foreach (var entity in library.Elements("class"))
                {
                    WriteClass(entity, writer);
                }

                var dirName = Path.GetDirectoryName(_outputFile);
                // GetDirectoryName gives null or empty for a bare file name, so no folder is
                // created then; CreateDirectory accepts an existing folder.
                if (!string.IsNullOrEmpty(dirName)) Directory.CreateDirectory(dirName);
                File.WriteAllText(_outputFile, text.ToString());
                return true;
            }
            catch (Exception ex)
            {
                _log.LogErrorFromException(ex);
                return false;
            }
        }

        /// <summary>
        /// createStaticVar counts as true when absent and isGlobal only when "true", as in JsLibGenerator.
        /// </summary>
        private static void WriteClass(XElement entity, FormattingWriter writer)
        {
            // Value on a missing name attribute throws a NullReferenceException, which Generate
            // catches and logs.
            var name = entity.Attribute("name").Value;
            var staticMembers = entity.Elements("static").Elements().ToList();
            // Properties come before methods whatever their order in the XML.
            var members = entity.Elements("property").Concat(entity.Elements("method")).ToList();
            // A global class declares each non-constructor member at top level, so a method alert
            // with one param msg of type string and no return type becomes declare function
            // alert(msg: string): any;
            if ((string)entity.Attribute("isGlobal") == "true")
            {
                foreach (var member in staticMembers.Concat(members).Where(m => !IsConstructor(m)))
                {
                    writer.WriteLine("declare {0}{1};", member.Name == "method" ? "function " : "var ", FormatMember(member, name));
                }

                writer.WriteLine();
                return;
            }

            var extendsValue = (string)entity.Attribute("extends");
            // The braces are doubled like those in a composite format string, next to the {0} and
            // {1} placeholders.
            writer.WriteLine("interface {0}{1} {{", name, extendsValue == null ? "" : " extends " + FormatType(extendsValue, name));
            foreach (var member in members.Where(m => !IsConstructor(m)))
            {
                writer.WriteLine("{0};", FormatMember(member, name));
            }

            writer.WriteLine("}}");
            // The static variable is written unless createStaticVar is exactly "false"; its object
            // type lists prototype, then constructors, then static members.
            if ((string)entity.Attribute("createStaticVar") != "false")
            {
                var extendsStatic = (string)entity.Attribute("extendsStatic");
                // With extendsStatic Base on class Derived this gives declare var Derived: typeof
                // Base & {, and the value is used as written, without FormatType.
                writer.WriteLine("declare var {0}: {1}{{", name, extendsStatic == null ? "" : "typeof " + extendsStatic + " & ");
                writer.WriteLine("prototype: {0};", name);
                // A constructor with one param x of type int on class Point gives new(x: number):
                // Point;
                foreach (var member in members.Where(IsConstructor).Concat(staticMembers))
                {
                    writer.WriteLine("{0};", FormatMember(member, name));
                }

                writer.WriteLine("}};");
            }

            writer.WriteLine();
        }

        private static bool IsConstructor(XElement member)
        {
            return (string)member.Attribute("name") == Constructor;
        }

        /// <summary>
        /// A property or parameter gives "name: type", a method "name(params): returnType" with its
        /// return type from returnType or else type, and the constructor "new(params): Class".
        /// </summary>
        private static string FormatMember(XElement member, string className)
        {
            var name = member.Attribute("name").Value;
            // returnType takes precedence over type; when both are missing FormatType receives
            // null and returns any.
            var type = FormatType((string)member.Attribute("returnType") ?? (string)member.Attribute("type"), className);
            if (member.Name != "method")
            {
                return name + ": " + type;
            }

            // Each param element goes through FormatMember as well, so it needs a name and becomes
            // name: type; a method with no params gives ().
            var parameters = string.Join(", ", member.Elements("param").Select(p => FormatMember(p, className)));
            return IsConstructor(member) ? string.Format("new({0}): {1}", parameters, className) : string.Format("{0}({1}): {2}", name, parameters, type);
        }

        /// <summary>
        /// Maps the type names that JsLibGenerator's FormatValueOfType reads to TypeScript types;
        /// any other name is kept as written.
        /// </summary>
        private static string FormatType(string type, string className)
        {
            // Empty, *, any and undefined all become any, which the union branch below then drops.
            if (string.IsNullOrEmpty(type) || type == "*" || type == "any" || type == "undefined") return "any";
            var arrayMatch = ArrayTypeRegex.Match(type);
            if (arrayMatch.Success)
            {
                var elementType = FormatType(arrayMatch.Groups["type"].Value, className);
                // A union element type gets parentheses, so Array[int|string] gives (number |
                // string)[] and not number | string[].
                return (elementType.Contains("|") ? "(" + elementType + ")" : elementType) + "[]";
            }

            if (type == ContainingTypeReference) return className;
            if (type == "int" || type == "long" || type == "double" || type == "byte") return "number";
            // Any name beginning with function, such as a written-out signature, becomes Function.
            if (type.StartsWith("function")) return "Function";
            if (type == "window") return "Window";
            // A name starting with { is an inline object type and is kept as it is; this check
            // runs before the union split, so a | inside it is not split.
            if (type.StartsWith("{")) return type;
            if (type.Contains("|"))
            {
                // As in JsLibGenerator, "any" alternatives are dropped, so "Foo|undefined" gives "Foo".
                var alternatives = type.Split('|').Select(t => FormatType(t, className)).Where(t => t != "any").Distinct().ToArray();
                // Distinct removes repeats, so int|double gives number; when all alternatives were
                // any, the result is any.
                return alternatives.Length == 0 ? "any" : string.Join(" | ", alternatives);
            }

            // A trailing ? is removed and the rest formatted again, so int? gives number and no
            // optional marker is written.
            return type.EndsWith("?") ? FormatType(type.Substring(0, type.Length - 1), className) : type;
        }
    }
}

namespace JetBrains.ReSharper.Build.Tools
{
    using Microsoft.Build.Framework;

    using TypeScriptLibGenerator;

    /// <summary>
    /// MSBuild task that checks its two items and runs TsLibGenerator on their full paths.
    /// </summary>
    public class TsLibGen : Task
    {
        #region Public Properties

        [Required]
        public ITaskItem InputFile { get; set; }

        [Required]
        public ITaskItem OutputFile { get; set; }

        #endregion

        #region Public Methods and Operators

        public override bool Execute()
        {
            try
            {
                // FullPath metadata gives the item's absolute path.
                var inputFile = this.InputFile.GetMetadata("FullPath");
                if (string.IsNullOrEmpty(inputFile))
                {
                    throw new InvalidOperationException("The InputFile is required.");
                }

                if (!File.Exists(inputFile))
                {
                    throw new InvalidOperationException(string.Format("The input file “{0}” could not be found.", inputFile));
                }

                var outputFile = this.OutputFile.GetMetadata("FullPath");
                if (string.IsNullOrEmpty(outputFile))
                {
                    throw new InvalidOperationException("The OutputFile is required.");
                }

                var generator = new TsLibGenerator(inputFile, outputFile, this.Log);
                // Generate logs its own failures through this task's Log and does not throw, so
                // the catch below only receives the checks' exceptions above.
                generator.Generate();
            }
            catch (Exception ex)
            {
                // The exception text and its stack trace are logged as two separate errors, and
                // the task then reports failure.
                this.Log.LogError("Exception:" + ex);
                this.Log.LogError(ex.StackTrace);
                return false;
            }

            return true;
        }

        #endregion
    }
}
