/*
 * Immutable details of one share action: party, phone, values and default message. Mutable hooks
 * cover confirmation, lazy HTML generation and the output file name, which defaults to "document".
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.Infrastructure;

public sealed record ShareRequest(
    string Title,
    string Category,
    string PartyName,
    string Phone,
    IReadOnlyDictionary<string, string> Values,
    string DefaultMessage)
{
    public Guid? VoucherId { get; init; }
    public Guid? PartyLedgerId { get; init; }
    public bool WantsConfirmation { get; set; }
    public Func<Task<string>>? MakeHtml { get; set; }
    public Func<Task<string>>? FindPhone { get; init; }
    public string FileName { get; set; } = "document";
}
