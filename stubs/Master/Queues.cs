// Part of the Master stand-in: the queues and their elements, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using BR.Master.Queues;
using Microsoft.AspNetCore.SignalR;

namespace Master;

public class Queues
{
    private readonly List<QueueItemData> _items = new();

    public QueueItemData Push(QueueItemPushApiInputData input, QueueItemStatus status = QueueItemStatus.New)
    {
        lock (_items)
        {
            if (input.IsReferenceUnique && _items.Any(item => item.QueueName == input.QueueName && item.Reference == input.Reference))
                throw new HubException($"Queue '{input.QueueName}' already has an element with the reference '{input.Reference}'");

            var item = new QueueItemData
            {
                Id = _items.Count + 1,
                QueueName = input.QueueName,
                Data = input.Data,
                Priority = input.Priority,
                PostponeDate = input.PostponeDate,
                DeadlineDate = input.DeadlineDate,
                Comment = input.Comment,
                Reference = input.Reference,
                InputData = input.InputData,
                Table = input.Table,
                SlaTotal = input.SlaTotal,
                Status = input.PostponeDate.HasValue ? QueueItemStatus.Postponed : status,
                CreationTime = DateTime.UtcNow
            };
            _items.Add(item);
            return item;
        }
    }

    /// <summary>
    /// Hands out the new (or postponed and due) element that matches, the lowest priority number
    /// first, and marks it in progress; null when there is none.
    /// </summary>
    public QueueItemData Take(string queueName, string reference, int? priority, string comment, bool useReferenceStartsWith)
    {
        lock (_items)
        {
            var filter = new QueueItemFilterApiInputData
            {
                QueueName = queueName,
                Statuses = "new,postponed",
                Reference = reference,
                Priority = priority,
                Comment = comment,
                UseReferenceStartsWith = useReferenceStartsWith,
                MaxItems = int.MaxValue
            };
            var item = Filter(filter)
                .Where(item => item.PostponeDate is null || item.PostponeDate <= DateTime.UtcNow)
                .OrderBy(item => item.Priority)
                .FirstOrDefault();

            if (item is not null)
            {
                item.Status = QueueItemStatus.InProgress;
                item.ProcessStartTime = DateTime.UtcNow;
            }

            return item;
        }
    }

    public List<QueueItemData> Filter(QueueItemFilterApiInputData filter)
    {
        var statuses = (filter.Statuses ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(status => Enum.Parse<QueueItemStatus>(status, true))
            .ToList();

        lock (_items)
        {
            return _items
                .Where(item => item.QueueName == filter.QueueName
                    && (statuses.Count == 0 || statuses.Contains(item.Status))
                    && (filter.CreationStartDate is null || item.CreationTime >= filter.CreationStartDate.Value.ToUniversalTime())
                    && (filter.CreationEndDate is null || item.CreationTime <= filter.CreationEndDate.Value.ToUniversalTime())
                    && (filter.Priority is null || item.Priority == filter.Priority)
                    && (filter.Reference is null || (filter.UseReferenceStartsWith == true ? item.Reference?.StartsWith(filter.Reference) == true : item.Reference == filter.Reference))
                    && (filter.Comment is null || item.Comment == filter.Comment)
                    && (filter.ErrorType is null || item.ErrorType == filter.ErrorType)
                    && (filter.ErrorComment is null || item.ErrorComment == filter.ErrorComment))
                .Skip(filter.SkipItems ?? 0)
                .Take(filter.MaxItems)
                .ToList();
        }
    }

    public QueueItemData Find(string itemId)
    {
        lock (_items)
        {
            return _items.SingleOrDefault(item => item.Id.ToString() == itemId)
                ?? throw new HubException($"Unknown queue element '{itemId}'");
        }
    }
}
