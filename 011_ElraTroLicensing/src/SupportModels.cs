/*
 * Data contracts for the support-desk exchange with the licence server: a SupportRequest goes out,
 * and a SupportResponse comes back whose optional members hold tickets with their messages,
 * knowledge articles, an assistant answer or the support configuration. Written and read through
 * LicenseJson, the JSON member names are the DataMember names and dates use its ISO 8601 format.
 * The data-contract serializer builds these objects without running their property initialisers,
 * and none of these classes has an OnDeserializing callback, so a member missing from the JSON
 * reads as null, false or zero, not as the empty string shown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>
    /// One call to the support desk on the licence server. Action picks what it does: list, get,
    /// create, reply, remote, close, assistant, article, article-feedback. Only what an action sets
    /// is written.
    /// </summary>
    [DataContract]
    public sealed class SupportRequest
    {
        /// <summary>
        /// Always written, even as an empty string, because it has no EmitDefaultValue = false;
        /// every other request member is written only when set.
        /// </summary>
        [DataMember(Name = "action")] public string Action { get; set; } = string.Empty;
        /// <summary>
        /// The same SignedLicense and MachineIdentity contracts the licence code uses; a null
        /// leaves the member out of the JSON instead of sending null.
        /// </summary>
        [DataMember(Name = "license", EmitDefaultValue = false)] public SignedLicense License { get; set; }
        [DataMember(Name = "machine", EmitDefaultValue = false)] public MachineIdentity Machine { get; set; }
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
        [DataMember(Name = "ticketId", EmitDefaultValue = false)] public string TicketId { get; set; }
        [DataMember(Name = "subject", EmitDefaultValue = false)] public string Subject { get; set; }
        [DataMember(Name = "category", EmitDefaultValue = false)] public string Category { get; set; }
        [DataMember(Name = "priority", EmitDefaultValue = false)] public string Priority { get; set; }
        [DataMember(Name = "text", EmitDefaultValue = false)] public string Text { get; set; }
        [DataMember(Name = "contactName", EmitDefaultValue = false)] public string ContactName { get; set; }
        [DataMember(Name = "phone", EmitDefaultValue = false)] public string Phone { get; set; }
        [DataMember(Name = "source", EmitDefaultValue = false)] public string Source { get; set; }
        /// <summary>Empty strings (not null) clear a shared remote session, so they are written.</summary>
        [DataMember(Name = "remoteId", EmitDefaultValue = false)] public string RemoteId { get; set; }
        /// <summary>
        /// Like RemoteId, an empty string is still written, because only null is a string's default
        /// value.
        /// </summary>
        [DataMember(Name = "remotePassword", EmitDefaultValue = false)] public string RemotePassword { get; set; }
        /// <summary>
        /// A null list is left out, while an empty list is written as [].
        /// </summary>
        [DataMember(Name = "history", EmitDefaultValue = false)] public List<string> History { get; set; }
        [DataMember(Name = "articleId", EmitDefaultValue = false)] public string ArticleId { get; set; }
        [DataMember(Name = "questionId", EmitDefaultValue = false)] public string QuestionId { get; set; }
        /// <summary>
        /// Nullable so that false is still written: only null counts as the default and is dropped,
        /// whereas a plain bool would lose false.
        /// </summary>
        [DataMember(Name = "helpful", EmitDefaultValue = false)] public bool? Helpful { get; set; }
    }

    /// <summary>
    /// Ok is the only member always written; every other member appears only when set, so a reader
    /// must expect each of them to be null.
    /// </summary>
    [DataContract]
    public sealed class SupportResponse
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        [DataMember(Name = "ticket", EmitDefaultValue = false)] public SupportTicketDto Ticket { get; set; }
        [DataMember(Name = "tickets", EmitDefaultValue = false)] public List<SupportTicketDto> Tickets { get; set; }
        [DataMember(Name = "config", EmitDefaultValue = false)] public SupportConfigDto Config { get; set; }
        [DataMember(Name = "assistant", EmitDefaultValue = false)] public AssistantAnswerDto Assistant { get; set; }
        [DataMember(Name = "articles", EmitDefaultValue = false)] public List<SupportArticleDto> Articles { get; set; }
        [DataMember(Name = "article", EmitDefaultValue = false)] public SupportArticleDto Article { get; set; }
    }

    /// <summary>
    /// Id, Number, Subject, Status and both dates are always written; a reply lacking id, subject
    /// or status still leaves null there, because the initialisers do not run during
    /// deserialisation.
    /// </summary>
    [DataContract]
    public sealed class SupportTicketDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = string.Empty;
        /// <summary>
        /// A missing number reads as 0.
        /// </summary>
        [DataMember(Name = "number")] public int Number { get; set; }
        [DataMember(Name = "subject")] public string Subject { get; set; } = string.Empty;
        [DataMember(Name = "category", EmitDefaultValue = false)] public string Category { get; set; }
        [DataMember(Name = "priority", EmitDefaultValue = false)] public string Priority { get; set; }
        /// <summary>Open, Answered or Closed.</summary>
        [DataMember(Name = "status")] public string Status { get; set; } = string.Empty;
        /// <summary>
        /// A missing date reads as DateTime.MinValue; a value with a Z suffix comes back with Kind
        /// Utc, because LicenseJson parses with RoundtripKind.
        /// </summary>
        [DataMember(Name = "createdAtUtc")] public DateTime CreatedAtUtc { get; set; }
        [DataMember(Name = "updatedAtUtc")] public DateTime UpdatedAtUtc { get; set; }
        /// <summary>
        /// False is left out when written, so a missing member and false read the same.
        /// </summary>
        [DataMember(Name = "hasNewReply", EmitDefaultValue = false)] public bool HasNewReply { get; set; }
        [DataMember(Name = "agentName", EmitDefaultValue = false)] public string AgentName { get; set; }
        [DataMember(Name = "remoteRequested", EmitDefaultValue = false)] public bool RemoteRequested { get; set; }
        [DataMember(Name = "remoteId", EmitDefaultValue = false)] public string RemoteId { get; set; }
        [DataMember(Name = "messages", EmitDefaultValue = false)] public List<SupportMessageDto> Messages { get; set; }
    }

    /// <summary>
    /// FromSupport, AtUtc and Text are always written, even when false, MinValue or empty; only
    /// Author is dropped when null.
    /// </summary>
    [DataContract]
    public sealed class SupportMessageDto
    {
        [DataMember(Name = "fromSupport")] public bool FromSupport { get; set; }
        [DataMember(Name = "author", EmitDefaultValue = false)] public string Author { get; set; }
        [DataMember(Name = "atUtc")] public DateTime AtUtc { get; set; }
        [DataMember(Name = "text")] public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body is dropped when null, so the same contract carries an article with or without its text.
    /// </summary>
    [DataContract]
    public sealed class SupportArticleDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = string.Empty;
        [DataMember(Name = "title")] public string Title { get; set; } = string.Empty;
        [DataMember(Name = "body", EmitDefaultValue = false)] public string Body { get; set; }
    }

    /// <summary>
    /// Answer is always written; QuestionId and the articles list are left out when null.
    /// </summary>
    [DataContract]
    public sealed class AssistantAnswerDto
    {
        [DataMember(Name = "questionId", EmitDefaultValue = false)] public string QuestionId { get; set; }
        [DataMember(Name = "answer")] public string Answer { get; set; } = string.Empty;
        [DataMember(Name = "articles", EmitDefaultValue = false)] public List<SupportArticleDto> Articles { get; set; }
    }

    /// <summary>The support contact and the remote-support relay and helper, as the server sets them.</summary>
    [DataContract]
    public sealed class SupportConfigDto
    {
        /// <summary>
        /// Every member is dropped when null, so a reader must expect any of them, relay and helper
        /// included, to be absent.
        /// </summary>
        [DataMember(Name = "phone", EmitDefaultValue = false)] public string Phone { get; set; }
        [DataMember(Name = "whatsApp", EmitDefaultValue = false)] public string WhatsApp { get; set; }
        [DataMember(Name = "email", EmitDefaultValue = false)] public string Email { get; set; }
        [DataMember(Name = "hours", EmitDefaultValue = false)] public string Hours { get; set; }
        [DataMember(Name = "relayHost", EmitDefaultValue = false)] public string RelayHost { get; set; }
        [DataMember(Name = "relayKey", EmitDefaultValue = false)] public string RelayKey { get; set; }
        [DataMember(Name = "helperUrl", EmitDefaultValue = false)] public string HelperUrl { get; set; }
        [DataMember(Name = "helperSha256", EmitDefaultValue = false)] public string HelperSha256 { get; set; }
    }
}
