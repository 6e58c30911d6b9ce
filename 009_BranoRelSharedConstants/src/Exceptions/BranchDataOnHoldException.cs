namespace BranoRel.Shared.Exceptions;

/// <summary>This branch's data is held for the restore check with HQ (HTTP 423).</summary>
public sealed class BranchDataOnHoldException : AppException
{
    public BranchDataOnHoldException(string message) : base(message) { }
}
