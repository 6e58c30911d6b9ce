/*
 * Applies service-desk rules to ServiceJob objects already held in memory and reads no storage. It
 * covers the next job number, filtering by a named view and by a search, mapping a job to a list
 * row, and dashboard totals. Callers pass in the used numbers, the jobs and the current date, so
 * each result depends only on those arguments.
 */
using System.Globalization;
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Features.ServiceDesk;

public static class ServiceDeskRules
{
    public const string NumberPrefix = "SJ/";

    /// <summary>
    /// Returns one more than the highest numeric suffix after the prefix, padded to four digits.
    /// With SJ/0007 and sj/0012 used, it returns SJ/0013; with none, SJ/0001. NumberStyles.None
    /// skips suffixes that have signs, spaces or letters, or that are too large for an int.
    /// </summary>
    public static string NextNumber(IEnumerable<string> used)
    {
        var max = 0;
        foreach (var n in used)
            if (n.StartsWith(NumberPrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(n[NumberPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v > max)
                max = v;
        return NumberPrefix + (max + 1).ToString("0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Ready " selects Ready jobs. A null, blank or
    /// unknown view falls back to jobs that are not closed.
    /// </summary>
    public static bool InView(ServiceJob j, string view, DateOnly today) => (view ?? "open").Trim().ToLowerInvariant() switch
    {
        "all" => true,
        "closed" => j.IsClosed,
        "received" => j.Status == ServiceJobStatus.Received,
        "inrepair" => j.Status == ServiceJobStatus.InRepair,
        "parts" => j.Status == ServiceJobStatus.WaitingForParts,
        "sentout" => j.Status == ServiceJobStatus.SentOut,
        "ready" => j.Status == ServiceJobStatus.Ready,
        "overdue" => j.IsOverdue(today),
        "warranty" => !j.IsClosed && j.Kind == ServiceJobKind.Warranty,
        _ => !j.IsClosed
    };

    public static bool Matches(ServiceJob j, string? search)
    {
        // Every space-separated word must match, and a null or empty search matches every job.
        var words = (search ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // String.Join turns null fields into empty text.
        var text = string.Join(' ', j.Number, j.CustomerName, j.CustomerPhone, j.ItemName, j.Brand, j.Model,
            j.SerialNumber, j.BillNumber, j.ExternalReference, j.SentTo, j.AssignedTo);
        // An all-digit word also matches the phone's digits alone, so 987654 finds a phone stored
        // as "987 654".
        var digits = new string(j.CustomerPhone.Where(char.IsDigit).ToArray());
        return words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)
                              || (w.All(char.IsDigit) && digits.Contains(w)));
    }

    /// <summary>
    /// AgeDays runs from the job date to the delivery date for closed jobs, or to today when that
    /// date is missing, and to today for open jobs, floored at zero. A job dated the 3rd and
    /// delivered the 10th is 7 days old.
    /// </summary>
    public static ServiceJobListItemDto ToListItem(ServiceJob j, DateOnly today) => new(
        j.Id, j.Number, j.JobDate, j.Kind, j.Status, ServiceJob.Label(j.Status), j.IsUrgent,
        j.CustomerName, j.CustomerPhone, j.ItemName, j.Brand, j.SerialNumber, j.AssignedTo,
        j.PromisedDate, j.IsOverdue(today), j.RepairBy, j.SentTo, j.UnderWarranty, j.BalanceDue,
        j.Resolution, j.DeliveredOnDate,
        Math.Max(0, ((j.IsClosed ? j.DeliveredOnDate ?? today : today).DayNumber - j.JobDate.DayNumber)));

    public static ServiceDeskSummaryDto Summary(IReadOnlyCollection<ServiceJob> jobs, DateOnly today)
    {
        var open = jobs.Where(j => !j.IsClosed).ToList();
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        return new ServiceDeskSummaryDto(
            open.Count,
            open.Count(j => j.Status == ServiceJobStatus.Received),
            open.Count(j => j.Status == ServiceJobStatus.InRepair),
            open.Count(j => j.Status == ServiceJobStatus.WaitingForParts),
            open.Count(j => j.Status == ServiceJobStatus.SentOut),
            open.Count(j => j.Status == ServiceJobStatus.Ready),
            open.Count(j => j.IsOverdue(today)),
            open.Count(j => j.Kind == ServiceJobKind.Warranty),
            jobs.Count(j => j.Status == ServiceJobStatus.Delivered && j.DeliveredOnDate >= monthStart),
            open.Where(j => j.Status == ServiceJobStatus.Ready).Sum(j => j.BalanceDue));
    }
}
