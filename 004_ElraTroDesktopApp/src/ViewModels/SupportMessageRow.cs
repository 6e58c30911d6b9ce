/*
 * Turns one support message into display-ready chat bubble values, with the sender label, local
 * time, alignment and colours all chosen by whether support sent it.
 */
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One chat bubble — wording only, no logic.</summary>
public sealed class SupportMessageRow
{
	public SupportMessageRow(SupportMessageDto m)
	{
		FromSupport = m.FromSupport;
		// A blank or whitespace author on a user message falls back to "You".
		var who = m.FromSupport ? "ElraTro support" : (string.IsNullOrWhiteSpace(m.Author) ? "You" : m.Author);
		// The UTC timestamp is shown in local time on a 12-hour clock with an AM/PM marker.
		Header = who + " · " + m.AtUtc.ToLocalTime().ToString("dd MMM, hh:mm tt");
		Text = m.Text;
	}

	public bool FromSupport { get; }
	public string Header { get; }
	public string Text { get; }

	// right-align our own messages, left-align support replies
	public HorizontalAlignment Align => FromSupport ? HorizontalAlignment.Left : HorizontalAlignment.Right;
	public string Background => FromSupport ? "#EFF6FF" : "#FFFFFF";
	public string Border => FromSupport ? "#BFDBFE" : "#E2E8F0";
}
