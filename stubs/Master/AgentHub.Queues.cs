// Part of the Master stand-in: the agent hub's queue, data and task calls.
using System;
using System.Collections.Generic;
using Activities.Queues.Enums;
using BR.Master.Data;
using BR.Master.Queues;

namespace Master;

public partial class AgentHub
{
    private static QueueItem ToQueueItem(QueueItemData item) => item is null ? null : new QueueItem { Key = item.Id, Value = item.Data };

    public QueueItem PushElementToQueue(string queueName, string data) =>
        ToQueueItem(_store.Queues.Push(new QueueItemPushApiInputData { QueueName = queueName, Data = data, Priority = 1 }));

    public QueueItem PushElementToQueueExtended(string queueName, string data, int priority, DateTime? postponeDate, DateTime? deadlineDate, string comment, string reference, bool isReferenceUnique) =>
        ToQueueItem(_store.Queues.Push(new QueueItemPushApiInputData
        {
            QueueName = queueName,
            Data = data,
            Priority = priority,
            PostponeDate = postponeDate?.ToUniversalTime(),
            DeadlineDate = deadlineDate?.ToUniversalTime(),
            Comment = comment,
            Reference = reference,
            IsReferenceUnique = isReferenceUnique
        }));

    public QueueItemData PushElementToQueueExtendedV2(QueueItemPushApiInputData input) => _store.Queues.Push(input);

    public QueueItemData PushDraftElementToQueueExt(PushDraftElementToQueueRequest request) =>
        _store.Queues.Push(new QueueItemPushApiInputData { QueueName = request.QueueName, Data = request.Data, Priority = request.Priority, Reference = request.Reference, Comment = request.Comment }, QueueItemStatus.Draft);

    public QueueItem GetElementFromQueue(string queueName) => ToQueueItem(_store.Queues.Take(queueName, null, null, null, false));

    public QueueItem GetElementFromQueueExtended(string queueName, string reference, int? priority, string comment) =>
        ToQueueItem(_store.Queues.Take(queueName, reference, priority, comment, false));

    public QueueItemData GetElementFromQueueExtendedV2(string queueName, string reference, int? priority, string comment, bool useReferenceStartsWith) =>
        _store.Queues.Take(queueName, reference, priority, comment, useReferenceStartsWith);

    public List<QueueItemData> GetQueueItemsByFilters(string queueName, int? maxItems, string statuses, DateTime? creationStartDate, DateTime? creationEndDate) =>
        GetQueueItemsByFiltersExtended(queueName, maxItems, statuses, creationStartDate, creationEndDate, null, null, null, null, null);

    public List<QueueItemData> GetQueueItemsByFiltersExtended(string queueName, int? maxItems, string statuses, DateTime? creationStartDate, DateTime? creationEndDate, int? priority, string reference, string comment, QueueItemErrorType? errorType, string errorComment) =>
        _store.Queues.Filter(new QueueItemFilterApiInputData
        {
            QueueName = queueName,
            MaxItems = maxItems ?? 100,
            Statuses = statuses,
            CreationStartDate = creationStartDate,
            CreationEndDate = creationEndDate,
            Priority = priority,
            Reference = reference,
            Comment = comment,
            ErrorType = errorType,
            ErrorComment = errorComment
        });

    public List<QueueItemData> GetQueueItemsByFiltersExtendedV2(QueueItemFilterApiInputData input) => _store.Queues.Filter(input);

    public QueueItemStatus GetQueueItemStatus(int itemId) => _store.Queues.Find(itemId.ToString()).Status;

    public void ConfirmQueueItemProcessFinish(string itemId, bool isSuccess) =>
        ConfirmQueueItemProcessFinishExtendedV2(itemId, isSuccess, null, null, null, null);

    public void ConfirmQueueItemProcessFinishExtended(string itemId, bool isSuccess, string errorComment, int? errorType) =>
        ConfirmQueueItemProcessFinishExtendedV2(itemId, isSuccess, errorComment, errorType, null, null);

    public void ConfirmQueueItemProcessFinishExtendedV2(string itemId, bool isSuccess, string errorComment, int? errorType, string errorDetails, string outputData)
    {
        var item = _store.Queues.Find(itemId);
        item.Status = isSuccess ? QueueItemStatus.Success : QueueItemStatus.Failed;
        item.ErrorComment = errorComment;
        item.ErrorType = (QueueItemErrorType?)errorType;
        item.ErrorDetails = errorDetails;
        item.OutputData = outputData;
        item.ProcessEndTime = DateTime.UtcNow;
    }

    public void CancelQueueItem(string itemId, string comment)
    {
        var item = _store.Queues.Find(itemId);
        item.Status = QueueItemStatus.Canceled;
        item.Comment = comment;
    }

    public void PostponeElement(string itemId, DateTime postponeDate, int? priority)
    {
        var item = _store.Queues.Find(itemId);
        item.Status = QueueItemStatus.Postponed;
        item.PostponeDate = postponeDate.ToUniversalTime();
        item.Priority = priority ?? item.Priority;
    }

    public void SetCommentForElement(string itemId, string comment) => _store.Queues.Find(itemId).Comment = comment;

    public string GetValueById(int id) => _store.FindData(data => data.Id == id, $"id {id}", false).Value;

    public string GetValueByKey(string key) => _store.FindData(data => data.Key == key, $"key '{key}'", false).Value;

    public string GetCredentialById(int id) => _store.FindData(data => data.Id == id, $"id {id}", true).Value;

    public string GetCredentialByKey(string key) => _store.FindData(data => data.Key == key, $"key '{key}'", true).Value;

    public void SetValueById(int id, string value) => _store.FindData(data => data.Id == id, $"id {id}", false).Value = value;

    public void SetValueByKey(string key, string value) => _store.FindData(data => data.Key == key, $"key '{key}'", false).Value = value;

    public void UpdateDataById(DataModel data)
    {
        var kept = _store.FindData(kept => kept.Id == data.Id, $"id {data.Id}", null);
        kept.Value = data.Value;
        kept.Type = data.Type;
        kept.Description = data.Description;
    }

    public void UpdateOrCreateDataByKey(DataModel data) => _store.UpdateOrCreateData(data);

    public bool CheckSoftStopFlag() => Agent.SoftStop;
}
