/*
 * Tests the HTTPResponsesWithFile activity against the shared echo server. Each test writes a
 * script whose steps store the echo JSON, headers or status in variables, runs it, and reads those
 * variables back through Value. Option 0 returns the response body as text, and option 1 writes it
 * to PathToFile. A failed request leaves status 417 and the exception, while the script still
 * exits with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.ActivitiesHTTP;

public class HTTPResponsesWithFileTests : IClassFixture<EchoServer>
{
    private const string WithFile = "Activities.HTTP.HTTPResponsesWithFile";
    /// <summary>
    /// Prefix of the method values; the method name is appended to it.
    /// </summary>
    private const string Method = "Activities.HTTP.HTTPResponsesWithFile.TypeMethod.";
    private readonly EchoServer _server;

    public HTTPResponsesWithFileTests(EchoServer server)
    {
        _server = server;
    }

    /// <summary>
    /// Parses a string variable that a run has set as the echo server's JSON.
    /// </summary>
    private static JObject Echo(string variable) => JObject.Parse((string)Value(variable)!);

    [Fact]
    public async Task SendsEachMethod()
    {
        var methods = new[] { "Get", "Post", "Put", "Delete", "Patch" };
        // Option 0 without a body; only the method differs between the steps.
        var script = WriteScript(
            methods.Select(method => Variable(method, "System.String")).ToArray(),
            methods.Select(method => Step(WithFile, 0,
                new { Url = Literal(_server.Http), Method = Method + method },
                new { ContentResult = method })).ToArray());

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        Assert.All(methods, method => Assert.Equal(method.ToUpperInvariant(), (string)Echo(method)["Method"]!));
    }

    [Fact]
    public async Task SendsHeadersAndATextBodyWithItsEncodingAndContentType()
    {
        // token starts as abc, and the header value is the expression token + 1, evaluated at run
        // time, so the server should receive abc1. The body text is encoded as UTF-16 and sent as
        // text/plain.
        var script = WriteScript(
            new[] { Variable("token", "System.String", Literal("abc")), Variable("echo", "System.String") },
            new[] { Step(WithFile, 0, new
            {
                Url = Literal(_server.Http),
                Method = Method + "Post",
                Headers = "new BR.Collections.DictionarySettings { ArgumentsToCompile = { [\"X-Token\"] = \"token + 1\" } }",
                PostData = "new Activities.HTTP.Core.AbstractClasses.CollectionDataBase { Data = { new Activities.HTTP.Core.StringData(\"Grüße\") } }",
                DataEncode = Literal("utf-16"),
                ContenDataType = Literal("text/plain"),
            }, new { ContentResult = "echo" }) });

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        var echo = Echo("echo");
        Assert.Equal("abc1", (string)echo["Headers"]!["X-Token"]!);
        // The charset is sent with the content type, so the echo server decodes the body back to
        // Grüße.
        Assert.Equal("text/plain; charset=utf-16", (string)echo["Headers"]!["Content-Type"]!);
        Assert.Equal("Grüße", (string)echo["Body"]!);
    }

    [Fact]
    public async Task SendsTextAndFilesAsMultipartWithTheFileNames()
    {
        // Files in a new folder; their full paths replace the placeholder names in the PostData
        // expression.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "first file");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "second file");
        // FileNames renames the two files in order, so the server receives one.txt and two.txt
        // instead of a.txt and b.txt.
        var script = WriteScript(
            new[] { Variable("echo", "System.String") },
            new[] { Step(WithFile, 0, new
            {
                Url = Literal(_server.Http),
                Method = Method + "Post",
                PostData = "new Activities.HTTP.Core.AbstractClasses.CollectionDataBase { Data = { new Activities.HTTP.Core.StringData(\"note\"), new Activities.HTTP.Core.FileData(\"a.txt\"), new Activities.HTTP.Core.FileData(\"b.txt\") } }"
                    .Replace("a.txt", Path.Combine(folder, "a.txt")).Replace("b.txt", Path.Combine(folder, "b.txt")),
                FileNames = "new Activities.HTTP.Core.FileNamesToSend { FilesNames = { \"one.txt\", \"two.txt\" } }",
            }, new { ContentResult = "echo" }) }, folder);

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        // The text part arrives as the form field named data, and the files arrive as uploads.
        Assert.Equal("note", (string)Echo("echo")["Data"]!.Single()!);
        Assert.Equal(
            new[] { "one.txt: first file", "two.txt: second file" },
            Echo("echo")["Files"]!.Select(file => $"{file["Name"]}: {file["Content"]}"));
    }

    [Fact]
    public async Task Option1SavesTheBodyToTheFileAndReturnsHeadersAndStatus()
    {
        // Option 1 writes the response body to this file.
        var target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "body.json");
        var script = WriteScript(
            new[] { Variable("headers", "System.Collections.Generic.Dictionary`2[System.String,System.String]"), Variable("status", "System.Int32") },
            new[] { Step(WithFile, 1, new { Url = Literal(_server.Http), PathToFile = Literal(target) }, new { HeadersResult = "headers", Status = "status" }) });

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        Assert.Equal("GET", (string)JObject.Parse(File.ReadAllText(target))["Method"]!);
        // The X-Echo header that the echo server sets shows that the response headers come back.
        Assert.Equal("yes", ((Dictionary<string, string>)Value("headers")!)["X-Echo"]);
        Assert.Equal(200, Value("status"));
    }

    [Fact]
    public async Task UserAndPasswordInTheUrlBecomeBasicAuthorization()
    {
        var script = WriteScript(
            new[] { Variable("echo", "System.String") },
            new[] { Step(WithFile, 0, new { Url = Literal(_server.Http.Replace("://", "://user:secret@")) }, new { ContentResult = "echo" }) });

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        // Basic authorization carries user:secret in Base64.
        Assert.Equal("Basic " + Convert.ToBase64String("user:secret"u8.ToArray()), (string)Echo("echo")["Headers"]!["Authorization"]!);
    }

    [Fact]
    public async Task DisableSslValidationReachesASelfSignedServer()
    {
        var script = WriteScript(
            new[] { Variable("validated", "System.Int32"), Variable("unvalidated", "System.Int32") },
            new[]
            {
                Step(WithFile, 0, new { Url = Literal(_server.Https) }, new { Status = "validated" }),
                Step(WithFile, 0, new { Url = Literal(_server.Https), DisableSslValidation = "true" }, new { Status = "unvalidated" }),
            });

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        // The self-signed certificate fails validation, which gives 417; with validation off, the
        // same server answers 200.
        Assert.Equal(417, Value("validated"));
        Assert.Equal(200, Value("unvalidated"));
    }

    [Fact]
    public async Task AnUnreachableServerGives417AndTheException()
    {
        // Nothing is expected to listen on port 1, so the request fails.
        var script = WriteScript(
            new[] { Variable("status", "System.Int32"), Variable("exception", "System.Exception") },
            new[] { Step(WithFile, 0, new { Url = Literal("http://127.0.0.1:1/") }, new { Status = "status", RuntimeException = "exception" }) });

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        Assert.Equal(417, Value("status"));
        Assert.NotNull(Value("exception"));
    }
}
