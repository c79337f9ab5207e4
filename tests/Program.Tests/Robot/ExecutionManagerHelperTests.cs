/*
 * Checks that FillScriptParams copies values from a JSON object into the script parameters with
 * the same names, converting each value by the parameter's type.
 */
using System.Collections.Generic;
using System.Linq;
using BR.Logic;
using Newtonsoft.Json.Linq;
using Robot.Helpers;
using Xunit;

namespace Program.Tests.Robot;

public class ExecutionManagerHelperTests
{
    [Fact]
    public void FillScriptParamsConvertsEachValueByTheTypeOfItsVariable()
    {
        var script = new Script();
        foreach (var (name, type) in new[]
        {
            ("objects", typeof(List<object>)), ("strings", typeof(List<string>)), ("flag", typeof(bool)),
            ("ratio", typeof(double)), ("Name", typeof(string)), ("untouched", typeof(string)),
        })
            script.Params.Add(new ScriptParam { Name = name, Type = type, Value = "before" });

        // Names match by case: "name" doesn't fill "Name". List<object> keeps JValue items, with 1
        // read as a long, while List<string> turns 1 into "1". The double parameter receives the
        // text "2.5", and a parameter absent from the JSON keeps its value.
        ExecutionManagerHelper.FillScriptParams(script, """{"objects":[1,"a"],"strings":[1,"a"],"flag":true,"ratio":2.5,"name":"lower case"}""");

        var values = script.Params.ToDictionary(p => p.Name, p => p.Value);
        Assert.Equal(new object[] { 1L, "a" }, ((List<object>)values["objects"]!).Select(item => ((JValue)item).Value));
        Assert.Equal(new List<string> { "1", "a" }, values["strings"]);
        Assert.Equal(true, values["flag"]);
        Assert.Equal("2.5", values["ratio"]);
        Assert.Equal("before", values["Name"]);
        Assert.Equal("before", values["untouched"]);
    }
}
