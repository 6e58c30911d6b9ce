namespace ElraTro.Desktop.Setup;

/// <summary>The outcome of checking a database.</summary>
/// <param name="State">Whether the database can be used.</param>
/// <param name="Message">What was found, in plain words.</param>
/// <param name="Companies">How many active companies it holds.</param>
public record DatabaseCheck(DatabaseState State, string Message, int Companies = 0);
