/*
 * Three MediatR handlers let a signed-in user get approval to change an invoice voucher, either
 * through a manager's password typed on the same screen or through a six-digit code texted to a
 * chosen manager and then checked. Each handler first asks the gate whether the voucher needs
 * approval and which mode the company uses. Failed password tries, pending code challenges and
 * grants live in the shared approval store, looked up by company, voucher and asking user.
 * Verifying depends on sending first, because it reads the challenge that sending saved. Both
 * approval paths end the same way: grant, audit, then return the fresh status.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>The individual approval: a manager of the company signs in, and the change is allowed.</summary>
public sealed record ApproveInvoiceEditByManagerCommand(
	Guid CompanyId, Guid VoucherId, string ManagerLogin, string Password)
	: IRequest<InvoiceEditApprovalStatusDto>, ICompanyScopedRequest;

public sealed class ApproveInvoiceEditByManagerCommandValidator : AbstractValidator<ApproveInvoiceEditByManagerCommand>
{
	public ApproveInvoiceEditByManagerCommandValidator()
	{
		// Only emptiness is checked here; whether the login names a manager of the company is
		// decided in the handler, which reports every miss with one message.
		RuleFor(x => x.ManagerLogin).NotEmpty().WithMessage("Enter the manager's user name or mobile number.");
		RuleFor(x => x.Password).NotEmpty().WithMessage("Enter the manager's password.");
	}
}

public sealed class ApproveInvoiceEditByManagerCommandHandler(
	InvoiceEditGate gate,
	InvoiceEditApprovalStore store,
	ICurrentUserService user,
	IPasswordHasher hasher) : IRequestHandler<ApproveInvoiceEditByManagerCommand, InvoiceEditApprovalStatusDto>
{
	public async Task<InvoiceEditApprovalStatusDto> Handle(
		ApproveInvoiceEditByManagerCommand request, CancellationToken ct)
	{
		var userId = user.UserId ?? throw new ForbiddenException("Sign in first.");
		// Unchanged is not an edit — nothing asks for approval, and none may be invented by naming a manager.
		var target = await gate.CheckAsync(request.CompanyId, request.VoucherId, ct);
		// When no approval is needed, the current status is returned and nothing is granted or
		// counted as a failure.
		if (!target.Required) return await gate.StatusAsync(request.CompanyId, request.VoucherId, store, ct);

		if (target.Mode is not (InvoiceEditApprovalMode.ManagerPassword
			or InvoiceEditApprovalMode.ManagerPasswordOrOtp))
			throw new ForbiddenException(
				"This company approves invoice changes by a one-time code to the manager's mobile only.");

		// The lock is checked before any lookup, so a locked user cannot keep guessing. The wait
		// is rounded up with a floor of one minute: 90 seconds gives 1.5, shown as 2; 10 seconds
		// or zero shows 1.
		if (store.PasswordLocked(userId, out var wait))
			throw new ForbiddenException(
				$"Too many wrong manager passwords. Try again in {Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} " +
				"minute(s), or use the one-time code.");

		var key = IdentifierKey(request.ManagerLogin);
		var managers = await gate.ManagersAsync(request.CompanyId, ct);
		// The email form is tried first. The mobile is matched only when the key holds exactly ten
		// digits, so an email login, whose mobile key is empty, never falls back to phone
		// matching.
		var manager = managers.FirstOrDefault(m => m.NormalizedEmail == key.Email)
			?? (key.Mobile.Length == 10 ? managers.FirstOrDefault(m => PhoneNumbers.SameMobile(m.PhoneNumber, key.Mobile)) : null);
		// One message for every miss — wrong user, wrong password, not their company, themselves — so the screen cannot
		// be used to learn which logins exist.
		if (manager is null || manager.Id == userId || manager.IsLockedOut || !hasher.Verify(request.Password, manager.PasswordHash))
		{
			// The failure is counted against the asker's id, not the named manager, so the lockout
			// follows whoever is guessing.
			store.PasswordFailed(userId);
			throw new ForbiddenException(
				"Not approved - the user name / mobile or password is wrong, or that user is not a manager for this company.");
		}

		store.PasswordSucceeded(userId);
		// The grant records the asker, the approving manager and how approval was given; the
		// returned approval is what gets audited.
		var approval = store.Grant(request.CompanyId, request.VoucherId, userId, manager.Id, manager.FullName,
			"manager sign-in");
		await gate.AuditAsync(request.CompanyId, target.Voucher, approval, ct);
		return await gate.StatusAsync(request.CompanyId, request.VoucherId, store, ct);
	}

	private static (string Email, string Mobile) IdentifierKey(string login)
	{
		var trimmed = login.Trim();
		// The whole trimmed login, upper-cased, is the email key. A mobile key exists only when
		// the login has at least ten digits and no '@'; it is the last ten digits, so a
		// country-code prefix is dropped.
		return (trimmed.ToUpperInvariant(),
			PhoneNumbers.Digits(trimmed).Length >= 10 && !trimmed.Contains('@') ? PhoneNumbers.Last10(trimmed) : string.Empty);
	}
}

public sealed record SendInvoiceEditOtpCommand(Guid CompanyId, Guid VoucherId, Guid ManagerUserId)
	: IRequest<InvoiceEditOtpSentDto>, ICompanyScopedRequest;

public sealed class SendInvoiceEditOtpCommandHandler(
	IApplicationDbContext db,
	InvoiceEditGate gate,
	InvoiceEditApprovalStore store,
	ICurrentUserService user,
	IOtpSender sender) : IRequestHandler<SendInvoiceEditOtpCommand, InvoiceEditOtpSentDto>
{
	public async Task<InvoiceEditOtpSentDto> Handle(SendInvoiceEditOtpCommand request, CancellationToken ct)
	{
		var userId = user.UserId ?? throw new ForbiddenException("Sign in first.");
		var target = await gate.CheckAsync(request.CompanyId, request.VoucherId, ct);
		// Unlike the other two handlers, asking for a code when none is needed is an error rather
		// than a status reply.
		if (!target.Required) throw new ValidationException("This invoice can be changed without approval.");
		if (target.Mode is not (InvoiceEditApprovalMode.ManagerOtp
			or InvoiceEditApprovalMode.ManagerPasswordOrOtp))
			throw new ForbiddenException(
				"This company approves invoice changes by the manager signing in, not by a one-time code.");

		var existing = store.FindOtp(request.CompanyId, request.VoucherId, userId);
		// The pending challenge is looked up per asker, so one user's recent send never blocks
		// another user on the same voucher.
		if (existing is not null && store.Now() - existing.SentAtUtc < InvoiceEditApprovalStore.OtpResendGap)
			throw new ValidationException("A code was just sent. Wait half a minute before asking for a new one.");

		// The chosen manager is one of this company's, and is not the asker — asking yourself to approve yourself says
		// nothing about the change.
		var managers = await gate.ManagersAsync(request.CompanyId, ct);
		// A wrong id and picking yourself give the same error.
		var manager = managers.FirstOrDefault(m => m.Id == request.ManagerUserId && m.Id != userId)
			?? throw new ValidationException("Choose a manager of this company.");

		// The approver's mobile behaves exactly like the OTP mobile: SMS, and a masked form on the screen naming the number.
		var mobile = PhoneNumbers.Last10(manager.PhoneNumber);
		// A phone number with fewer than ten digits gives no usable mobile.
		if (mobile.Length != 10)
			throw new ValidationException(
				$"{manager.FullName} has no mobile number. Add it in Administration › User Accounts, or ask the " +
				"manager to sign in here.");

		// FirstAsync throws if the company row is missing.
		var company = await db.Companies.AsNoTracking().FirstAsync(c => c.Id == request.CompanyId, ct);
		// The approver must see a change is headed for them, and who asked — nothing they must approve may be opaque.
		var otp = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
		var message = $"{otp} is the code to approve a change to invoice {target.Voucher.VoucherNumber} at " +
			$"{Short(company.Name)}, asked by {Short(user.Email ?? "a user")}. " +
			"Valid 10 minutes. Share it only if you approve. - ElraTro";
		// The challenge is saved only after a successful send, so a failed send leaves nothing new
		// to verify against.
		var result = await sender.SendAsync(company, mobile, message, otp, ct);
		if (!result.Success)
			throw new ValidationException($"The code could not be sent: {result.Error}");
		// Only the salt and hash are stored, never the code itself.
		var (salt, hash) = InvoiceEditApprovalStore.HashOtp(otp);
		var sentAt = store.Now();
		var masked = InvoiceEditGate.MaskMobile(mobile);
		store.SaveOtp(request.CompanyId, request.VoucherId, userId, new InvoiceEditApprovalStore.OtpChallenge
		{
			ApproverId = manager.Id, ApproverName = manager.FullName, MaskedMobile = masked,
			Salt = salt, Hash = hash, SentAtUtc = sentAt, ExpiresAtUtc = sentAt + InvoiceEditApprovalStore.OtpLife,
		});
		// When the sender reports no channel, "SMS" is shown.
		return new InvoiceEditOtpSentDto(masked, result.Channel ?? "SMS", sentAt + InvoiceEditApprovalStore.OtpLife);
	}

	/// <summary>
	/// Names longer than 30 characters are cut to their first 30 to keep the text message short.
	/// </summary>
	private static string Short(string s) => s.Length > 30 ? s[..30] : s;
}

public sealed record VerifyInvoiceEditOtpCommand(Guid CompanyId, Guid VoucherId, string Otp)
	: IRequest<InvoiceEditApprovalStatusDto>, ICompanyScopedRequest;

public sealed class VerifyInvoiceEditOtpCommandHandler(
	InvoiceEditGate gate, InvoiceEditApprovalStore store, ICurrentUserService user)
	: IRequestHandler<VerifyInvoiceEditOtpCommand, InvoiceEditApprovalStatusDto>
{
	public async Task<InvoiceEditApprovalStatusDto> Handle(VerifyInvoiceEditOtpCommand request, CancellationToken ct)
	{
		var userId = user.UserId ?? throw new ForbiddenException("Sign in first.");
		var target = await gate.CheckAsync(request.CompanyId, request.VoucherId, ct);
		if (!target.Required) return await gate.StatusAsync(request.CompanyId, request.VoucherId, store, ct);

		var challenge = store.FindOtp(request.CompanyId, request.VoucherId, userId)
			?? throw new ValidationException("The code has expired or was never sent. Ask for a new code.");
		// Non-digits are stripped, so "123 456" becomes "123456"; a null code becomes empty and
		// fails the length check.
		var typed = new string((request.Otp ?? string.Empty).Where(char.IsDigit).ToArray());
		// FixedTimeEquals compares the hash bytes in a time that does not depend on where they
		// differ.
		if (typed.Length != 6 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
				InvoiceEditApprovalStore.HashOtp(typed, challenge.Salt), challenge.Hash))
		{
			// The count lives on the stored challenge. After four wrong codes the message says one
			// attempt is left; the fifth wrong code drops the challenge, and a new code must be
			// sent.
			challenge.Attempts++;
			if (challenge.Attempts >= 5)
			{
				store.DropOtp(request.CompanyId, request.VoucherId, userId);
				throw new ForbiddenException("Wrong code too many times. Ask for a new code.");
			}
			throw new ValidationException($"Wrong code. {5 - challenge.Attempts} attempt(s) left.");
		}

		var approval = store.Grant(request.CompanyId, request.VoucherId, userId, challenge.ApproverId,
			challenge.ApproverName, $"one-time code to {challenge.MaskedMobile}");
		await gate.AuditAsync(request.CompanyId, target.Voucher, approval, ct);
		return await gate.StatusAsync(request.CompanyId, request.VoucherId, store, ct);
	}
}

/// <summary>
/// Carries only the company id and, like the commands, is marked company-scoped.
/// </summary>
public sealed record GetInvoiceEditPolicyQuery(Guid CompanyId) : IRequest<InvoiceEditPolicyDto>, ICompanyScopedRequest;
