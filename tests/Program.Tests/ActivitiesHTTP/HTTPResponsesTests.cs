/*
 * Tests the HTTPResponses activity against the shared echo server in one script. One step per
 * method stores the echoed JSON in a variable named after the method, and a last step to an
 * unreachable address stores its status in failed.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.ActivitiesHTTP;

public class HTTPResponsesTests : IClassFixture<EchoServer>
{
    private const string Responses = "Activities.HTTP.HTTPResponses";
    private readonly EchoServer _server;

    public HTTPResponsesTests(EchoServer server)
    {
        _server = server;
    }

    [Fact]
    public async Task SendsEachMethodWithItsBodyAndGives417OnFailure()
    {
        var methods = new[] { "Get", "Post", "Put", "Delete" };
        var script = WriteScript(
            methods.Select(method => Variable(method, "System.String")).Append(Variable("failed", "System.Int32")).ToArray(),
            methods.Select(method => Step(Responses, null, new
            {
                Url = Literal(_server.Http),
                Method = "Activities.HTTP.HTTPResponses.TypeMethod." + method,
                PostData = Literal("body of " + method),
                ContenDataType = Literal("text/plain"),
            }, new { ContentResult = method }))
            .Append(Step(Responses, null, new { Url = Literal("http://127.0.0.1:1/") }, new { Status = "failed" }))
            .ToArray());

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);
        Assert.All(methods, method =>
        {
            var echo = JObject.Parse((string)Value(method)!);
            // The server receives the method in upper case; for example, Post arrives as POST.
            Assert.Equal(method.ToUpperInvariant(), (string)echo["Method"]!);
            Assert.Equal("body of " + method, (string)echo["Body"]!);
        });
        Assert.Equal(417, Value("failed"));
    }
}
