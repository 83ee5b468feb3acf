/*
 * Reads one XML library description and writes it out as a JavaScript stub wrapped in a function
 * expression that is called immediately, with the local name as its single parameter and the
 * global identifier as its argument. Generate walks each class element and passes its static
 * members, then its instance properties, then its methods to FormatProperty and FormatMethod. All
 * of them append to one FormattingWriter, so the output keeps the document's order.
 * FormatValueOfType turns type names into placeholder values, and FormatType rewrites parameter
 * types for annotations.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JetBrains.ReSharper.Build.Tools
{
  public class JsLibGenerator : ILibGenerator
  {
    /// <summary>
    /// Splits "Array[T]" strings, so "Array[Foo]" gives array "Array" and type "Foo". Only an array
    /// group equal to "Array" is treated as an array by FormatValueOfType.
    /// </summary>
    private static readonly Regex _arrayTypeRegex = new Regex(@"(?<array>.*)\[(?<type>.*)\]");
    /// <summary>
    /// Marker for the class being generated. FormatType replaces it with the class name, and
    /// FormatValueOfType replaces it with "this".
    /// </summary>
    private const string ContainingTypeReference = "$__Type__$";

    private readonly string _inputFile;
    private readonly string _outputFile;
    private readonly Action<string> _logerror;
    private readonly string _windowNameLocal;
    private readonly string _windowName;


    public JsLibGenerator(string inputFile, string outputFile, Action<string> logerror)
    {
      _inputFile = inputFile;
      _outputFile = outputFile;
      _logerror = logerror;
      _windowNameLocal = "w";
      _windowName = "_$_$RsRpGlbl$_$_";
    }


    /// <summary>
    /// Returns false only when the root is not Library, and by then the output directory may
    /// already exist. Parse errors and missing name attributes surface as exceptions.
    /// </summary>
    public bool Generate()
    {
      var xml = File.ReadAllText(_inputFile);
      var doc = XDocument.Parse(xml);

      var dirName = Path.GetDirectoryName(_outputFile);
      if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName)) Directory.CreateDirectory(dirName);

      var library = doc.Element("Library");
      if (library == null)
      {
        _logerror("Library element not found.");
        return false;
      }

      // FileMode.Create overwrites an existing stub. FileShare.Read lets other processes read the
      // file while it is being written.
      using (var stream = new StreamWriter(new FileStream(_outputFile, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8))
      {
        var formattingWriter = new FormattingWriter(stream);

        formattingWriter.WriteLine("// ReSharper disable InconsistentNaming");
        formattingWriter.WriteLine("// ReSharper disable StatementTermination");
        formattingWriter.WriteLine("// ReSharper disable UnusedParameter");
        formattingWriter.WriteLine("(function({0}) {{", _windowNameLocal);

        var entities = library.Elements("class");
        foreach (var entity in entities)
        {
          formattingWriter.WriteLine();

          // constructor
          var attribute = entity.Attribute("createStaticVar");
          // createStaticVar counts as true when it is absent, but isGlobal counts only when it is
          // explicitly "true".
          var isIncludeStatic = attribute == null || attribute.Value == "true";

          attribute = entity.Attribute("isGlobal");
          var isGlobal = attribute != null && attribute.Value == "true";

          var entityName = entity.Attribute("name").Value;
          // A non-global class "Foo" with the default createStaticVar gets "w.Foo = {};" before
          // any of its members.
          if (!isGlobal)
            if (isIncludeStatic)
              formattingWriter.WriteLine("{0}.{1} = {{}};", _windowNameLocal, entityName);

          // base
          var extendsAttribute = entity.Attribute("extends");
          if (extendsAttribute != null)
          {
            var extendsValue = extendsAttribute.Value;
            // extends is converted, so "Base" becomes "Foo.prototype = new Base();". extendsStatic
            // is copied verbatim, and when both are present its assignment comes later.
            formattingWriter.WriteLine("{0}.prototype = {1};", entityName, FormatValueOfType(extendsValue));
          }

          var extendsStaticAttribute = entity.Attribute("extendsStatic");
          if (extendsStaticAttribute != null)
          {
            var extendsValue = extendsStaticAttribute.Value;
            formattingWriter.WriteLine("{0}.prototype = {1};", entityName, extendsValue);
          }

          // static
          var staticEntity = entity.Element("static");
          // Static members are passed with isStatic true, so they attach to the class itself
          // rather than to its prototype.
          if (staticEntity != null)
          {
            var staticProperties = staticEntity.Elements("property").ToList();
            foreach (var property in staticProperties)
              FormatProperty(property, formattingWriter, entityName, true, isGlobal);
            var staticMethods = staticEntity.Elements("method").ToList();
            foreach (var method in staticMethods)
              FormatMethod(method, formattingWriter, entityName, true, isGlobal);
          }

          // properties
          var properties = entity.Elements("property").ToList();
          foreach (var property in properties)
            FormatProperty(property, formattingWriter, entityName, false, isGlobal);

          // methods
          var methods = entity.Elements("method").ToList();
          foreach (var method in methods)
            FormatMethod(method, formattingWriter, entityName, false, isGlobal);
        }

        formattingWriter.WriteLine("}})({0});", _windowName);
      }
      return true;
    }


    /// <summary>
    /// The return type comes from returnType, or from type when returnType is missing, and "return
    /// null;" is used when neither is set. Parameter annotations are written before the function.
    /// For instance method "get(a)" returning "Foo" in "Bar", the output is "Bar.prototype.get =
    /// function(a) {", then "return new Foo();", then "}".
    /// </summary>
    private static void FormatMethod(XElement method, FormattingWriter formattingWriter, string className, bool isStatic, bool isGlobal)
    {
      formattingWriter.WriteLine();

      var returnTypeAttribute = method.Attribute("returnType") ?? method.Attribute("type");
      var returnType = returnTypeAttribute != null ? returnTypeAttribute.Value : "";
      var returnValue = "null";

      if (!string.IsNullOrEmpty(returnType))
      {
        returnValue = FormatValueOfType(returnType);
      }

      var parameters = new List<string>();
      var annotationLines = new List<string>();
      foreach (var param in method.Elements("param"))
      {
        var name = param.Attribute("name").Value;
        parameters.Add(name);
        var typeAttribute = param.Attribute("type");
        if (typeAttribute != null)
        {
          var type = typeAttribute.Value;
          annotationLines.Add(string.Format("/// <param name=\"{0}\" type=\"{1}\"/>", name, FormatType(type, className)));
        }
      }
      foreach (var line in annotationLines)
      {
        formattingWriter.WriteLine(line);
      }

      var methodName = method.Attribute("name").Value;
      var paramList = string.Join(", ", parameters.ToArray());
      // A global class puts its members at top level, so its method "f" becomes "f = function()
      // ...", with neither a class prefix nor "prototype.".
      var memberAccess = isStatic || isGlobal ? "" : "prototype.";
      var classPrefix = isGlobal ? "" : className + ".";
      // The constructor replaces the class name itself with an empty function and ignores the
      // prefix and the member access.
      if (methodName == "__constructor__")
      {
        formattingWriter.WriteLine("{0} = function({1}) {{ }}", className, paramList);
      }
      else if (returnType != "void")
      {
        formattingWriter.WriteLine("{0}{3}{1} = function({2}) {{", classPrefix, methodName, paramList, memberAccess);
        formattingWriter.WriteLine("return {0};", returnValue);
        formattingWriter.WriteLine("}}");
      }
      else
      {
        formattingWriter.WriteLine("{0}{3}{1} = function({2}) {{ }}", classPrefix, methodName, paramList, memberAccess);
      }
    }


    /// <summary>
    /// type takes precedence over defaultValue. A defaultValue is inserted verbatim as a JavaScript
    /// expression, and a property with neither gets null. Static property "count" of type "int" in
    /// "Bar" becomes "Bar.count = new Number();".
    /// </summary>
    private static void FormatProperty(XElement property, FormattingWriter formattingWriter, string className, bool isStatic, bool isGlobal)
    {
      var defaultValueAttribute = property.Attribute("defaultValue");
      var defaultValue = defaultValueAttribute != null ? defaultValueAttribute.Value : "";

      var typeAttribute = property.Attribute("type");
      var type = typeAttribute != null ? typeAttribute.Value : "";

      var returnValue = "null";
      if (!string.IsNullOrEmpty(type))
      {
        returnValue = FormatValueOfType(type);
      }
      else if (!string.IsNullOrEmpty(defaultValue))
      {
        returnValue = defaultValue;
      }

      var propertyName = property.Attribute("name").Value;
      var classPrefix = isGlobal ? "" : className + ".";
      var memberAccess = isStatic || isGlobal ? "" : "prototype.";
      formattingWriter.WriteLine("{0}{3}{1} = {2};", classPrefix, propertyName, returnValue, memberAccess);
    }


    /// <summary>
    /// Only the containing-type marker changes here. Every other type string goes into the
    /// annotation unchanged.
    /// </summary>
    private static string FormatType(string type, string className)
    {
      if (type == ContainingTypeReference)
        return className;
      return type;
    }


    /// <summary>
    /// The checks run in order, so exact names win over the generic rules below. For example,
    /// "Array[Foo]" becomes "[new Foo()]", "int" becomes "new Number()", "double" becomes the bare
    /// "Number", and "Foo" becomes "new Foo()".
    /// </summary>
    private static string FormatValueOfType(string typeValue)
    {
      var arrayMatch = _arrayTypeRegex.Match(typeValue);
      if (arrayMatch.Success && arrayMatch.Groups["array"].Value == "Array")
      {
        return string.Format("[new {0}()]", arrayMatch.Groups["type"].Value);
      }

      if (typeValue == "*" || typeValue == "any") return "{}";
      if (typeValue == ContainingTypeReference) return "this";
      if (typeValue == "long") return "new Number()";
      if (typeValue.StartsWith("function")) return "new Function()";
      if (typeValue == "undefined") return "{}";
      if (typeValue == "int") return "new Number()";
      if (typeValue == "void") return "void";
      if (typeValue == "double") return "Number";
      if (typeValue == "byte") return "Number";
      if (typeValue == "window") return "window";
      if (typeValue == "boolean") return "new Boolean()";
      
      // Object-literal types such as "{a: 1}" are copied through as written.
      if (typeValue.StartsWith("{")) return typeValue;
      if (typeValue.Contains("|"))
      {
        // Each alternative is formatted recursively, and any "{}" result from "*", "any" or
        // "undefined" is dropped. So "Foo|undefined" becomes "new Foo()", and "Foo|Bar" becomes
        // "new Foo()|new Bar()".
        return string.Join("|", typeValue.Split('|').Select(FormatValueOfType).Where(x => x != "{}").ToArray());
      }

      // A nullable suffix is removed first, so "Foo?" becomes "new Foo()".
      if (typeValue.EndsWith("?"))
        typeValue = typeValue.Substring(0, typeValue.Length - 1);

      // A remaining name whose first character changes when uppercased, such as "foo", throws and
      // aborts the whole file.
      if (typeValue[0].ToString().ToUpper() != typeValue[0].ToString())
        throw new Exception(string.Format("Ogh!{0}", typeValue));
      return string.Format("new {0}()", typeValue);
    }
  }
}
