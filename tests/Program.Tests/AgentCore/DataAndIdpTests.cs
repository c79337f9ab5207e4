/*
 * Tests the agent's data calls: values and credentials read and written by id and by key. It also
 * tests the IDP calls that recognize uploaded files and the soft-stop flag, all against
 * MasterStandIn. Older Master versions turn these calls down with NotSupportedException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BR.Master.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.AgentCore;

public class DataAndIdpTests
{
    [Fact]
    public async Task Data_IsReadAndWrittenByIdAndByKey()
    {
        await using var master = await MasterStandIn.StartAsync();
        var data = (await master.ConnectAgentAsync()).Connection;

        // Ids follow creation order, as the later calls by id show: "city" gets 1 and "login" gets
        // 2.
        await data.UpdateOrCreateDataByKeyAsync("city", "Oslo", DataType.String);
        await data.UpdateOrCreateDataByKeyAsync("login", "{\"Login\":\"ann\"}", DataType.Credential);
        await data.SetValueByIdAsync(1, "Bergen");
        string byKey = await data.GetValueByKeyAsync("city");
        await data.SetValueByKeyAsync("city", "Molde");
        await data.UpdateDataByIdAsync(1, "7", DataType.Number, "count");
        // Updating an existing key replaces its value and keeps id 2.
        await data.UpdateOrCreateDataByKeyAsync("login", "{\"Login\":\"bob\"}", DataType.Credential);

        // byKey was read after id 1 was set to "Bergen" and before "Molde". Id 1 was later changed
        // to "7", typed Number and described "count".
        Assert.Equal("Bergen", byKey);
        Assert.Equal("7", await data.GetValueByIdAsync(1));
        Assert.Equal(("count", DataType.Number), (master.Store.Data[0].Description, master.Store.Data[0].Type));
        Assert.Equal("{\"Login\":\"bob\"}", await data.GetCredentialByIdAsync(2));
        Assert.Equal("{\"Login\":\"bob\"}", await data.GetCredentialByKeyAsync("login"));
        // Reads are checked against the stored type, and a missing id fails too; these come back
        // as HubException. Id 0 and a blank key fail with argument exceptions instead.
        await Assert.ThrowsAsync<HubException>(() => data.GetValueByKeyAsync("login"));
        await Assert.ThrowsAsync<HubException>(() => data.GetCredentialByKeyAsync("city"));
        await Assert.ThrowsAsync<HubException>(() => data.SetValueByIdAsync(3, "x"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(async () => await data.GetValueByIdAsync(0));
        await Assert.ThrowsAsync<ArgumentException>(async () => await data.GetCredentialByKeyAsync(" "));
    }

    [Fact]
    public async Task Data_OnOlderMasters_FailsWithTheVersionError()
    {
        // Version 1.20.0 is too old for credential reads by key and for update-or-create.
        await using var master = await MasterStandIn.StartAsync("1.20.0");
        var data = (await master.ConnectAgentAsync()).Connection;

        await Assert.ThrowsAsync<NotSupportedException>(async () => await data.GetCredentialByKeyAsync("login"));
        await Assert.ThrowsAsync<NotSupportedException>(async () => await data.UpdateOrCreateDataByKeyAsync("city", "Oslo", DataType.String));
    }

    /// <summary>
    /// Builds an in-memory upload named invoice.txt from the text given.
    /// </summary>
    private static IFormFile File(string text) =>
        new FormFile(new MemoryStream(Encoding.UTF8.GetBytes(text)), 0, Encoding.UTF8.GetByteCount(text), "file", "invoice.txt");

    [Fact]
    public async Task Idp_ReadsFilesThroughProcessesAndTemplates()
    {
        await using var master = await MasterStandIn.StartAsync();
        var idp = (await master.ConnectAgentAsync()).Connection;

        string id = await idp.SendToIDPProcessAsync("invoices", File("Total: 5\nDue: May"), CancellationToken.None);
        var result = JObject.Parse(await idp.GetFromIDPProcessAsync(id, CancellationToken.None));
        var recognized = JObject.Parse(await idp.RecognizeByTemplateAsync("invoices", File("Total: 6")));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => idp.RecognizeByTemplateAsync("receipts", File("x")));

        // The process id comes back as a raw JSON string, quotes included, and is passed on
        // unchanged. The server returns the uploaded text split into lines.
        Assert.StartsWith("\"", id);
        Assert.Equal(new[] { "Total: 5", "Due: May" }, result["Lines"]!.ToObject<string[]>());
        Assert.Equal("invoice.txt", (string)result["FileName"]!);
        Assert.Equal("Total: 6", (string)recognized["Lines"]![0]!);
        // The error text the server sends for an unknown template becomes the exception message.
        Assert.Equal("Unknown IDP template 'receipts'", error.Message);
        await idp.DisconnectAsync(false);
        // After disconnecting, IDP calls throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => idp.RecognizeByTemplateAsync("invoices", File("x")));
    }

    /// <summary>
    /// Only version 1.42.0 reads the flag from the Master. On 1.31.0 it stays false even after the
    /// flag is set.
    /// </summary>
    [Theory]
    [InlineData("1.42.0", true)]
    [InlineData("1.31.0", false)]
    public async Task SoftStopFlag_IsReadFromTheMaster(string version, bool honoured)
    {
        await using var master = await MasterStandIn.StartAsync(version);
        var task = (await master.ConnectAgentAsync()).Connection;
        Assert.False(await task.CheckSoftStopFlag());

        // Sets the flag through the server's own HTTP endpoint, not through the agent.
        using (var client = new HttpClient())
            (await client.PostAsync($"{master.Address}agents/{MasterStandIn.MachineKey}/soft-stop", null)).EnsureSuccessStatusCode();

        Assert.Equal(honoured, await task.CheckSoftStopFlag());
    }
}
