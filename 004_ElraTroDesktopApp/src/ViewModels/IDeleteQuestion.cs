namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A screen that names what its delete command is about to remove, so the question asked
/// before it runs says what is going.
/// </summary>
public interface IDeleteQuestion
{
    /// <summary>The question for the named command, or null to ask nothing.</summary>
    string? DeleteQuestion(string commandName);
}
