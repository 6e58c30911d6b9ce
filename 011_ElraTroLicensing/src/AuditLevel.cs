namespace ElraTro.Licensing
{
    /// <summary>How one line of the hardware check came out.</summary>
    public enum AuditLevel
    {
        Ok,
        Info,
        Warn,
        Fail,
    }
}
