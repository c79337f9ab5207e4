using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BR.Engine;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace BR;

/// <summary>
/// Evaluates the C# expressions of a script with Roslyn scripting. The variables of Context are
/// visible by name, every loaded assembly is referenced, and the namespaces are the default set
/// plus those given to SetNamespaces.
/// </summary>
public static class Coder
{
    private static readonly string[] _defaultNamespaces = { "System", "System.Collections.Generic", "System.IO", "System.Linq", "System.Text" };
    private static readonly ConcurrentDictionary<string, ScriptRunner<object>> _runners = new();
    private static string[] _namespaces = _defaultNamespaces;

    public static Context Context { get; set; } = new();

    public static void SetNamespaces(IEnumerable<string> namespaces)
    {
        _namespaces = _defaultNamespaces.Union(namespaces).ToArray();
        _runners.Clear();
    }

    /// <summary>
    /// Returns the value of the expression, converted to type as a C# cast would when type is
    /// given. An expression that does not compile throws CompilationErrorException.
    /// </summary>
    public static object Evaluate(string expression, Type type = null)
    {
        var code = new StringBuilder();
        foreach (var variable in Context)
        {
            // A value that is not of the declared type, such as one given as JSON text, is seen
            // with its own type.
            var variableType = variable.Value is null || variable.Type.IsInstanceOfType(variable.Value) ? variable.Type : variable.Value.GetType();
            code.AppendLine($"{CSharpName(variableType)} {variable.Name} = ({CSharpName(variableType)})Variables[\"{variable.Name}\"].Value;");
        }
        code.Append(type is null ? $"return {expression};" : $"return ({CSharpName(type)})({expression});");

        var runner = _runners.GetOrAdd(code.ToString(), text => CSharpScript
            .Create<object>(text, ScriptOptions.Default
                .AddReferences(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.Length > 0))
                .AddImports(_namespaces), typeof(Globals))
            .CreateDelegate());
        return runner(new Globals { Variables = Context }).GetAwaiter().GetResult();
    }

    private static string CSharpName(Type type)
    {
        if (type.IsArray)
            return $"{CSharpName(type.GetElementType())}[{new string(',', type.GetArrayRank() - 1)}]";
        var name = "global::" + (type.IsGenericType ? type.GetGenericTypeDefinition() : type).FullName.Replace('+', '.');
        if (!type.IsGenericType)
            return name;
        return $"{name[..name.IndexOf('`')]}<{string.Join(", ", type.GetGenericArguments().Select(CSharpName))}>";
    }

    public class Globals
    {
        public Context Variables { get; set; }
    }
}
