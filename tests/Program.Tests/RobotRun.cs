using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>
/// Runs the Robot's entry point in this process, with standard output and error captured.
/// </summary>
internal sealed class RobotRun
{
    private RobotRun(int exitCode, string output, string error)
    {
        ExitCode = exitCode;
        Output = output;
        Error = error;
    }

    public int ExitCode { get; }

    public string Output { get; }

    public string Error { get; }

    /// <summary>
    /// The values of the End_params line, by variable name.
    /// </summary>
    public Dictionary<string, string> Variables => JObject
        .Parse(Output.Split('\n').Single(line => line.StartsWith("------End_params ")).Substring("------End_params ".Length))["ScriptParameters"]!
        .ToDictionary(p => (string)p["Name"]!, p => (string)p["Value"]!);

    /// <summary>
    /// A variable's value as the last run left it.
    /// </summary>
    public static object? Value(string name) => Coder.Context[name].Value;

    public static async Task<RobotRun> StartAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (standardOutput, standardError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exitCode = await (Task<int>)typeof(global::Robot.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args })!;
            return new RobotRun(exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(standardOutput);
            Console.SetError(standardError);
        }
    }

    /// <summary>
    /// Writes a script file into a new temporary folder, or into the given one.
    /// </summary>
    public static string WriteScript(object[] variables, object[] steps, string? directory = null)
    {
        directory ??= Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "script.pix");
        File.WriteAllText(path, JsonConvert.SerializeObject(new { Variables = variables, Steps = steps }));
        return path;
    }

    public static object Variable(string name, string type, string? value = null) => new { Name = name, Type = type, Value = value };

    public static object Step(string activity, int? option, object input, object? output = null) =>
        new { Activity = activity, Option = option, In = input, Out = output ?? new { } };

    /// <summary>
    /// The text as a C# string literal.
    /// </summary>
    public static string Literal(string text) => JsonConvert.SerializeObject(text);
}
