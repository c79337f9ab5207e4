// Stand-in for the Master server that agents connect to: the token endpoint, the agent and
// project hubs, project download, IDP endpoints, and in-memory queues, data and credentials.
// Its licence answer always refuses.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Core.Master.Projects;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Master;

/// <summary>
/// Settings (section "Master"): Version, the API version it reports (1.42.0); MachineKeys, the
/// keys it gives tokens to, separated by commas (agent-1); TokenMinutes, how long a token lasts
/// (60); WebSockets, false to serve the hubs without WebSockets; ProjectHub, false to serve no
/// project hub.
/// </summary>
public static class MasterServer
{
    private static readonly string[] CallsWithResult = { "GetState", "RequestScreenshot", "RequestDiagnosticData" };

    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<MasterStore>();
        builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = null);

        var app = builder.Build();
        var settings = app.Configuration.GetSection("Master");
        var transports = settings.GetValue("WebSockets", true)
            ? HttpTransportType.WebSockets | HttpTransportType.LongPolling
            : HttpTransportType.LongPolling;

        app.UseWebSockets();
        app.Use(app.Services.GetRequiredService<MasterStore>().Tokens.AuthorizeAsync);

        app.MapPost("/token", async (HttpRequest request, MasterStore store) =>
        {
            string key = (await request.ReadFormAsync())["machinekey"];
            return store.Tokens.IsKnown(key)
                ? Results.Json(new { access_token = store.Tokens.Create(key) })
                : Results.Text($"Unknown machine key '{key}'", statusCode: StatusCodes.Status401Unauthorized);
        });

        app.MapHub<AgentHub>("/agentHub", options => options.Transports = transports);
        if (settings.GetValue("ProjectHub", true))
            app.MapHub<ProjectHub>("/projectHub", options => options.Transports = transports);

        app.MapPost("/projects", async (HttpRequest request, MasterStore store) =>
        {
            using var data = new MemoryStream();
            await request.Body.CopyToAsync(data);
            var project = store.AddProject(data.ToArray());
            return Results.Json(new { fileId = project.Id, hash = project.Hash });
        });

        app.MapGet("/api/Projects/DownloadProjectVersion", (string fileId, MasterStore store) =>
            store.Projects.TryGetValue(fileId, out ProjectVersionFile project) ? Results.Json(project) : Results.NotFound());

        app.MapPost("/api/Idp/Files/{process}", async (string process, HttpRequest request, MasterStore store) =>
            await store.Idp.ReadAsync(process, request) is { } result ? Results.Json(store.Idp.Keep(result)) : store.Idp.Unknown("process", process));

        app.MapGet("/api/Idp/ResultById/{id}", (string id, MasterStore store) =>
            store.Idp.Results.TryGetValue(id, out string result) ? Results.Text(result, "application/json") : Results.NotFound($"Unknown IDP result '{id}'"));

        app.MapPost("/api/Idp/Recognize/{template}", async (string template, HttpRequest request, MasterStore store) =>
            await store.Idp.ReadAsync(template, request) is { } result ? Results.Text(result, "application/json") : store.Idp.Unknown("template", template));

        app.MapPost("/agents/{key}/soft-stop", (string key, MasterStore store) => store.Agent(key).SoftStop = true);

        app.MapGet("/agents/{key}", (string key, MasterStore store) =>
            store.Agents.TryGetValue(key, out var agent) ? Results.Json(agent) : Results.NotFound());

        // Sends a server call to a connected agent, with the JSON array of the body as its
        // arguments; calls that the agent answers return its answer.
        app.MapPost("/agents/{key}/{method}", async (string key, string method, HttpRequest request, MasterStore store, IHubContext<AgentHub> hub, CancellationToken cancellationToken) =>
        {
            if (!store.Agents.TryGetValue(key, out var agent) || agent.ConnectionId is null)
                return Results.NotFound($"Agent '{key}' is not connected");

            string body = await new StreamReader(request.Body).ReadToEndAsync(cancellationToken);
            var arguments = string.IsNullOrWhiteSpace(body)
                ? Array.Empty<object>()
                : JsonSerializer.Deserialize<JsonElement[]>(body).Cast<object>().ToArray();
            var client = hub.Clients.Client(agent.ConnectionId);

            if (CallsWithResult.Contains(method))
                return Results.Json(await client.InvokeCoreAsync<JsonElement>(method, arguments, cancellationToken));

            await client.SendCoreAsync(method, arguments, cancellationToken);
            return Results.Ok();
        });

        return app;
    }
}
