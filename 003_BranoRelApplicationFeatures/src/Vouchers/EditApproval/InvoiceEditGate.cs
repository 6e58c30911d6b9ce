/*
 * Decides whether a change to a saved voucher needs a manager's sign-off, lists who may give it,
 * reports status and audits approvals. CheckAsync holds the core rule and is reused by StatusAsync
 * and the pipeline behavior. ManagersAsync resolves role permissions, including inherited ones, to
 * find eligible approvers. StatusAsync combines both with a caller-supplied
 * InvoiceEditApprovalStore, and AuditAsync writes an audit entry and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// Shared by the edit-approval pipeline behavior and the status/OTP endpoints, so the
/// gate rule lives in one place: which vouchers, which modes require a sign-in, and which
/// users count as managers.
/// </summary>
public sealed class InvoiceEditGate
{
    private readonly BranoRel.Application.Common.Interfaces.IApplicationDbContext _db;

    private readonly BranoRel.Application.Common.Interfaces.ICurrentUserService _user;

    public InvoiceEditGate(BranoRel.Application.Common.Interfaces.IApplicationDbContext db, BranoRel.Application.Common.Interfaces.ICurrentUserService user)
    {
        this._db = db;
        this._user = user;
    }

    /// <summary>Users with access to all companies, or holding the invoice-edit permission, edit saved invoices without approval.</summary>
    public bool UserIsManager
    {
        get
        {
            // CheckAsync tests this too, so a manager always gets Required false.
            return _user.HasAllCompanyAccess || _user.HasPermission("Vouchers.EditSavedInvoices");
        }
    }

    public async System.Threading.Tasks.Task<InvoiceEditGate.Target> CheckAsync(System.Guid companyId, System.Guid voucherId, System.Threading.CancellationToken ct)
    {
        // Matching on both ids means a voucher from another company is reported as not found on
        // the next line.
        Voucher? voucher = await _db.Vouchers.AsNoTracking().Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, ct);
        Voucher voucher2 = voucher ?? throw new NotFoundException("Voucher", (object)voucherId);
        // If no company row matches, FirstOrDefaultAsync yields the enum default, which the test
        // below treats as approval switched off.
        InvoiceEditApprovalMode invoiceEditApprovalMode = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.InvoiceEditApproval)
            .FirstOrDefaultAsync(ct);
        bool value;
        // Required needs a non-default mode, a signed-in user with an id, a non-manager, a loaded
        // voucher type and a Covered category; any failure gives false.
        if (invoiceEditApprovalMode != default && _user.IsAuthenticated && _user.UserId.HasValue && !UserIsManager && voucher2.VoucherType != null &&
            Covered.Contains(voucher2.VoucherType.Category))
        {
            // Drafts stay freely editable; every other status needs approval.
            value = voucher2.Status != VoucherStatus.Draft;
        }
        else
        {
            value = false;
        }

        return new InvoiceEditGate.Target(voucher2, invoiceEditApprovalMode, value);
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<BranoRel.Domain.Entities.Identity.ApplicationUser>> ManagersAsync(System.Guid companyId, System.Threading.CancellationToken ct)
    {
        // All roles are loaded with their permissions so inheritance can be resolved in memory
        // through the id dictionary.
        List<ApplicationRole> list = await _db.Roles.AsNoTracking().Include(r => r.RolePermissions).ToListAsync(ct);
        Dictionary<System.Guid, ApplicationRole> rolesById = list.ToDictionary(r => r.Id);
        // A role is a manager role if it is named Owner or its effective permissions, after
        // inheritance, include the invoice-edit permission.
        HashSet<System.Guid> managerRoles = list.Where(r => r.Name == "Owner" || BranoRel.Application.Features.Roles.Common.RoleInheritanceResolver.ResolveEffectivePermissions(r.Id, rolesById).Contains("Vouchers.EditSavedInvoices"))
            .Select(r => r.Id).ToHashSet();
        HashSet<System.Guid> ownerRoles = list.Where(r => r.Name == "Owner").Select(r => r.Id).ToHashSet();
        List<ApplicationUser> list2 = await _db.Users.AsNoTracking()
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .Where(u => u.IsActive && u.PartyLedgerId == null)
            .ToListAsync(ct);
        // A user qualifies by holding a manager role plus either an Owner role or an access row
        // for this company; owners need no access row.
        return list2.Where(u => u.UserRoles.Any(delegate (BranoRel.Domain.Entities.Identity.UserRole r) {
            return managerRoles.Contains(r.RoleId);
        }) && (u.UserRoles.Any(delegate (BranoRel.Domain.Entities.Identity.UserRole r) {
            return ownerRoles.Contains(r.RoleId);
        }) || u.CompanyAccess.Any(delegate (BranoRel.Domain.Entities.Identity.UserCompanyAccess a) {
            return a.CompanyId == companyId;
        }))).OrderBy(u => u.FullName)
            .ToList();
    }

    /// <summary>"••••••1234" - enough to tell two managers apart, not enough to know who they are.</summary>
    public static string MaskMobile(string phone)
    {
        // For example, a 10-character result ending 1234 becomes six bullets then 1234; fewer than
        // four characters gives an empty string.
        string text = BranoRel.Application.Features.Auth.PhoneNumbers.Last10(phone);
        if (text.Length >= 4)
        {
            return new string('•', text.Length - 4) + text[^4..];
        }

        return string.Empty;
    }

    public async System.Threading.Tasks.Task<InvoiceEditApprovalStatusDto> StatusAsync(System.Guid companyId, System.Guid voucherId,
        InvoiceEditApprovalStore store, System.Threading.CancellationToken ct)
    {
        InvoiceEditGate.Target target = await CheckAsync(companyId, voucherId, ct);
        List<InvoiceEditManagerDto> list;
        // Guid.Empty is never looked up: without a user id CheckAsync returns Required false, so
        // both store calls are skipped.
        Guid id = _user.UserId ?? Guid.Empty;
        BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStore.Approval approval =
            target.Required ? store.FindApproval(companyId, voucherId, id) : null;
        BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStore.OtpChallenge otp =
            target.Required ? store.FindOtp(companyId, voucherId, id) : null;
        if (target.Required)
        {
            IReadOnlyList<BranoRel.Domain.Entities.Identity.ApplicationUser> source = await ManagersAsync(companyId, ct);
            // The current user is left out; a masked mobile is included, and the last argument is
            // true, only when Last10 yields exactly ten characters.
            list = source.Where(m => m.Id != id).Select(m => new InvoiceEditManagerDto(m.Id, m.FullName,
                    BranoRel.Application.Features.Auth.PhoneNumbers.Last10(m.PhoneNumber).Length == 10 ? MaskMobile(m.PhoneNumber) : null,
                    BranoRel.Application.Features.Auth.PhoneNumbers.Last10(m.PhoneNumber).Length == 10)).ToList();
        }
        else
        {
            list = new List<InvoiceEditManagerDto>();
        }

        List<InvoiceEditManagerDto> managers = list;
        return new InvoiceEditApprovalStatusDto(target.Required, target.Mode, approval != null, approval?.ApproverName, approval?.UntilUtc, target.Voucher.VoucherNumber,
            managers, otp != null, otp?.MaskedMobile);
    }

    public async System.Threading.Tasks.Task AuditAsync(System.Guid companyId, BranoRel.Domain.Entities.Accounting.Voucher voucher,
        InvoiceEditApprovalStore.Approval approval, System.Threading.CancellationToken ct)
    {
        string text = System.Text.Json.JsonSerializer.Serialize(new
        {
            voucher.VoucherNumber,
            _user.Email,
            approval.ApproverName,
            approval.ApproverId,
            approval.Method,
            approval.UntilUtc
        });
        // SaveChangesAsync is called here, so the entry is written when this method completes, not
        // at a later save.
        _db.AuditLogs.Add(new AuditLog(_user.UserId, companyId, "Voucher", voucher.Id.ToString(), "InvoiceEditApproved", null, text, _user.IpAddress));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The voucher types the invoice-editing screen touches. An edit to, or a cancellation or
    /// deletion of, one of these requires approval whenever the company has the switch on.
    /// </summary>
    public static readonly IReadOnlySet<VoucherCategory> Covered = new HashSet<VoucherCategory>
    {
        VoucherCategory.Sales,
        VoucherCategory.Receipt,
        VoucherCategory.CreditNote
    };

    /// <summary>
    /// What CheckAsync returns: the loaded voucher, the company's mode, and whether the current
    /// user needs approval.
    /// </summary>
    public sealed record Target(Voucher Voucher, InvoiceEditApprovalMode Mode, bool Required);
}
