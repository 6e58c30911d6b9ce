/*
 * Describes one report by key, label and category; ServerEnforced defaults to false when omitted.
 */
namespace BranoRel.Application.Features.Roles.Common;

public record ReportKeyItem(string Key, string Label, string Category, bool ServerEnforced = false);
