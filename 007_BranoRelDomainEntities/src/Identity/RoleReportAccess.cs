using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// One "Report Access Only" entry: the role may view the report whose key equals
/// <see cref="ReportKey"/>. Created only through <see cref="ApplicationRole.AllowReportKey"/>.
/// </summary>
public class RoleReportAccess : BaseEntity
{
    public Guid RoleId { get; private set; }
    public string ReportKey { get; private set; } = null!;

    private RoleReportAccess() { }   // EF Core + seed data

    internal RoleReportAccess(Guid roleId, string reportKey)
    {
        // Id is reset to the default Guid, leaving key generation to persistence.
        Id = Guid.Empty;
        RoleId = roleId;
        // The report key is stored unvalidated, exactly as passed.
        ReportKey = reportKey;
    }
}
