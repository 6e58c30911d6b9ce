namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>What HQ's response has to say, already read by whichever call got it.</summary>
internal sealed record HqReply(string? Text, string? Code, bool IsErpProblem);
