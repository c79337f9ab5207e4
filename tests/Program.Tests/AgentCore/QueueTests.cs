/*
 * Tests the queue calls across Master API versions. On the newest API, elements are pushed, taken,
 * confirmed, filtered, postponed and cancelled. Older APIs either drop fields, take their own
 * branch or throw NotSupportedException. Version 1.4.0 has no queues at all. Items whose JSON
 * fields are malformed still keep their other fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Activities.Queues.Enums;
using BR.Master.Queues;
using Xunit;

namespace Program.Tests.AgentCore;

public class QueueTests
{
    [Fact]
    public async Task Queue_OnTheNewestApi_PushesTakesAndFinishesElements()
    {
        await using var master = await MasterStandIn.StartAsync();
        var queue = (await master.ConnectAgentAsync()).Connection;
        var table = new DataTable();
        table.Columns.Add("x");
        table.Rows.Add("1");

        // The pair's Key holds the id and data. Its Value holds the full item on this API, which
        // is why InputDataDeserialized can be checked.
        var first = (await queue.PushElementToQueueAsync("q", "one", 2, comment: "c", reference: "inv-1", inputData: new Dictionary<string, object> { ["a"] = 1L }, table: table))!.Value;
        await queue.PushElementToQueueAsync("q", "two", 1, reference: "inv-2", isReferenceUnique: true);
        // A second element with a reference already marked unique is turned down.
        await Assert.ThrowsAnyAsync<Exception>(() => queue.PushElementToQueueAsync("q", "again", reference: "inv-2", isReferenceUnique: true));
        var draft = (await queue.PushDraftElementToQueueAsync(new PushDraftElementToQueueRequest { QueueName = "q", Data = "draft" }))!.Value;
        // Both "inv" references match. The element taken is "two" with priority 1, ahead of "one"
        // with priority 2, and the draft is not taken.
        var byPrefix = (await queue.GetElementFromQueueAsync("q", "inv", null, null, true))!.Value;
        var byComment = (await queue.GetElementFromQueueAsync("q", null, null, "c", false))!.Value;
        // "one" was already taken by its comment, so no element with priority 2 is left to take.
        var none = await queue.GetElementFromQueueAsync("q", null, 2, null, false);

        Assert.Equal(1L, first.Value.InputDataDeserialized["a"]);
        Assert.Equal("1", first.Value.TableDeserialized.Rows[0]["x"]);
        Assert.Equal(QueueItemStatus.Draft, draft.Value.Status);
        Assert.Equal("two", byPrefix.Key.Value);
        Assert.Equal(first.Key.Key, byComment.Value.Id);
        Assert.Null(none);
        // A taken element is InProgress. An unknown id such as 99 gives null rather than an error.
        Assert.Equal(QueueItemStatus.InProgress, await queue.GetQueueItemStatusAsync(byComment.Key.Key));
        Assert.Null(await queue.GetQueueItemStatusAsync(99));

        // The arguments are the id as a string, success, error comment, error type as an int,
        // error details, and output data.
        await queue.ConfirmElementOfQueueAsync(byComment.Key.Key.ToString(), true, null, null, null, new Dictionary<string, object> { ["done"] = true });
        await queue.ConfirmElementOfQueueAsync(byPrefix.Key.Key.ToString(), false, "bad", (int)QueueItemErrorType.Business, "details", null);
        var done = Assert.Single(await queue.GetQueueElementsByFilters("q", statuses: "success"));
        // Statuses is a comma-separated list. The error type narrows "failed,success" down to the
        // failed element.
        var failed = Assert.Single(await queue.GetQueueElementsByFilters("q", statuses: "failed,success", errorType: QueueItemErrorType.Business));
        Assert.Equal(true, done.OutputDataDeserialized["done"]);
        Assert.Equal(("bad", "details"), (failed.ErrorComment, failed.ErrorDetails));

        await queue.SetCommentForQueueItemAsync(draft.Key.Key.ToString(), "later");
        await queue.PostponeQueueItemAsync(draft.Key.Key.ToString(), DateTime.Now.AddHours(1), 5);
        var postponed = Assert.Single(await queue.GetQueueElementsByFilters("q", statuses: "postponed", comment: "later", priority: 5));
        await queue.CancelElementOfQueueAsync(postponed.Id.ToString(), "gone");
        Assert.Equal(QueueItemStatus.Canceled, await queue.GetQueueItemStatusAsync(postponed.Id));
        // An empty status string applies no status filter. Of three elements, skipping one and
        // taking at most two leaves two.
        Assert.Equal(2, (await queue.GetQueueElementsByFilters("q", statuses: "", maxItems: 2, skipItems: 1)).Count);
    }

    /// <summary>
    /// Version 1.26.0 filters by error comment. On 1.20.0 the filter runs but the comment is not
    /// applied, so "ignored" still matches. Version 1.10.0 stores reference and error comment but
    /// has no filter call, and 1.5.0 keeps neither.
    /// </summary>
    [Theory]
    [InlineData("1.26.0")]
    [InlineData("1.20.0")]
    [InlineData("1.10.0")]
    [InlineData("1.5.0")]
    public async Task Queue_OnOlderApis_TakesTheirBranchOrFailsWithTheVersionError(string version)
    {
        await using var master = await MasterStandIn.StartAsync(version);
        var queue = (await master.ConnectAgentAsync()).Connection;
        var api = Version.Parse(version);

        var pushed = (await queue.PushElementToQueueAsync("q", "one", 3, reference: "r", comment: "c"))!.Value;
        var taken = (await queue.GetElementFromQueueAsync("q", "r", 3, "c", false))!.Value;
        await queue.ConfirmElementOfQueueAsync(taken.Key.Key.ToString(), false, "bad", 1, null, null);

        // On these APIs the push returns no full item, only the id and data.
        Assert.Null(pushed.Value);
        Assert.Equal((1, "one"), (taken.Key.Key, taken.Key.Value));
        var item = master.Store.Queues.Find("1");
        Assert.Equal(QueueItemStatus.Failed, item.Status);
        // Below 1.10 the reference and error comment are not stored.
        Assert.Equal(api >= new Version(1, 10) ? ("r", "bad") : (null, null), (item.Reference, item.ErrorComment));
        if (api >= new Version(1, 20))
            Assert.Single(await queue.GetQueueElementsByFilters("q", statuses: "failed", errorComment: api >= new Version(1, 26) ? "bad" : "ignored"));
        else
            await Assert.ThrowsAsync<NotSupportedException>(() => queue.GetQueueElementsByFilters("q"));
        // Cancel and draft push need a newer API than any of these versions.
        await Assert.ThrowsAsync<NotSupportedException>(() => queue.CancelElementOfQueueAsync("1", "x"));
        await Assert.ThrowsAsync<NotSupportedException>(() => queue.PushDraftElementToQueueAsync(new PushDraftElementToQueueRequest { QueueName = "q" }));
    }

    [Fact]
    public async Task Queue_OnAMasterWithoutQueues_FailsWithTheVersionError()
    {
        await using var master = await MasterStandIn.StartAsync("1.4.0");
        var queue = (await master.ConnectAgentAsync()).Connection;

        await Assert.ThrowsAsync<NotSupportedException>(() => queue.PushElementToQueueAsync("q", "one"));
        await Assert.ThrowsAsync<NotSupportedException>(() => queue.GetElementFromQueueAsync("q", null, null, null, false));
    }

    [Fact]
    public async Task QueueItems_WithMalformedJsonFields_KeepTheOtherFields()
    {
        await using var master = await MasterStandIn.StartAsync();
        var queue = (await master.ConnectAgentAsync()).Connection;
        // The item is put straight into the store. Its InputData is not valid JSON and, after the
        // next lines, its OutputData is an array rather than an object.
        master.Store.Queues.Push(new QueueItemPushApiInputData { QueueName = "q", Data = "d", InputData = "{bad", Table = "[{\"x\":\"1\"},{\"x\":\"2\"}]" });
        var item = master.Store.Queues.Find("1");
        item.OutputData = "[1]";

        var read = Assert.Single(await queue.GetQueueElementsByFilters("q"));

        Assert.Equal(("d", "{bad"), (read.Data, read.InputData));
        // A field that cannot be read as an object comes back null, but its raw string is still
        // kept.
        Assert.Null(read.InputDataDeserialized);
        Assert.Null(read.OutputDataDeserialized);
        Assert.Equal(new object[] { "1", "2" }, read.TableDeserialized.Rows.Cast<DataRow>().Select(row => row["x"]));
        // The creation time is returned in local time.
        Assert.Equal(item.CreationTime.ToLocalTime(), read.CreationTime);
    }
}
