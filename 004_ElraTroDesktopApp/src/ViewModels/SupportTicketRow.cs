using ElraTro.Licensing;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// One ticket in the support portal list, already worked out into the text the window shows.
    /// </summary>
    public sealed class SupportTicketRow
    {
        public SupportTicketRow(SupportTicketDto t)
        {
            Ticket = t;

            Title = $"#{t.Number} · {t.Subject}";

            // What the person raising it needs to know, rather than the staff-side word for it.
            StatusText = t.Status switch
            {
                "Open" => "With support",
                "Answered" => "Reply received",
                _ => "Closed",
            };

            // The time is shown in the machine's local zone; hh with tt gives a 12-hour clock,
            // e.g. 02:30 PM.
            Updated = t.UpdatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt");
        }

        public SupportTicketDto Ticket { get; }

        public string Title { get; }

        public string StatusText { get; }

        public string Updated { get; }

        public bool HasNewReply => Ticket.HasNewReply;
    }
}
