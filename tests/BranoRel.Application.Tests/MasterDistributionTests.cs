/*
 * Tests master packages. HQ builds a package of stock items and ledgers and publishes it; each
 * enrolled branch then fetches it as pending and acknowledges delivery with its own device token.
 * The second test shows that a branch enrolled after publishing still gets the package, that
 * another branch's device or the owner cannot acknowledge for that branch, and that a package must
 * select something.
 */
using System.Security.Claims;
using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.MasterDistribution.Commands;
using BranoRel.Application.Features.MasterDistribution.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class MasterDistributionTests(ErpServer server)
{
    [Fact]
    public async Task Masters_built_at_hq_reach_the_branch_and_are_acknowledged()
    {
        var books = await SalesBooks.OpenAsync(server);
        // The branch is enrolled before the package is built.
        var pune = await BranchDevice.EnrolAsync(server, books, "PUN");

        var package = await server.SendAsync(new BuildMasterPackageCommand(books.Company.Id, "Fans and parties", null,
            AllStockItems: true, null, AllLedgers: true, null), books.Owner);
        await server.SendAsync(new PublishMasterPackageCommand(books.Company.Id, package.Id), books.Owner);
        // The pending list is fetched as the branch device, not as the owner.
        var pending = Assert.Single(await server.SendAsync(new GetBranchPendingPackagesQuery(books.Company.Id, pune.Branch.BranchId), pune.Device));
        await server.SendAsync(new AcknowledgeMasterDeliveryCommand(books.Company.Id, pune.Branch.BranchId, package.Id, Success: true), pune.Device);

        // The first package in the company is number 1.
        Assert.Equal(1, package.PackageNumber);
        Assert.Equal(package.Id, pending.PackageId);
        Assert.Contains("Ceiling Fan", pending.PayloadJson);
        Assert.Contains("Ravi Traders", pending.PayloadJson);
        // Once acknowledged, the package is no longer pending for the branch.
        Assert.Empty(await server.SendAsync(new GetBranchPendingPackagesQuery(books.Company.Id, pune.Branch.BranchId), pune.Device));
        var details = await server.SendAsync(new GetMasterPackageDetailsQuery(books.Company.Id, package.Id), books.Owner);
        // The package stays Published while its delivery to the branch moves to Acknowledged.
        Assert.Equal(MasterPackageStatus.Published, details.Package.Status);
        Assert.Equal(MasterDeliveryStatus.Acknowledged, Assert.Single(details.Deliveries).Status);
    }

    [Fact]
    public async Task A_branch_enrolled_after_publishing_still_gets_the_package_and_other_branches_cannot_answer_for_it()
    {
        var books = await SalesBooks.OpenAsync(server);
        var package = await server.SendAsync(new BuildMasterPackageCommand(books.Company.Id, "Items", null,
            AllStockItems: true, null, AllLedgers: false, null), books.Owner);
        await server.SendAsync(new PublishMasterPackageCommand(books.Company.Id, package.Id), books.Owner);

        var late = await BranchDevice.EnrolAsync(server, books, "LAT");
        var other = await BranchDevice.EnrolAsync(server, books, "OTH");

        // The branch enrolled after publishing still finds the package pending.
        Assert.Equal(package.Id, Assert.Single(await server.SendAsync(new GetBranchPendingPackagesQuery(books.Company.Id, late.Branch.BranchId), late.Device)).PackageId);
        // Another branch's device may not acknowledge on this branch's behalf.
        await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(
            new AcknowledgeMasterDeliveryCommand(books.Company.Id, late.Branch.BranchId, package.Id, Success: true), other.Device));
        // The owner is refused too, so this branch's own device is the only one of these three
        // callers that can acknowledge.
        await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(
            new AcknowledgeMasterDeliveryCommand(books.Company.Id, late.Branch.BranchId, package.Id, Success: true), books.Owner));
        // With no all-items or all-ledgers flag and an empty list, the package selects nothing and
        // fails validation.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(new BuildMasterPackageCommand(
            books.Company.Id, "Nothing", null, false, null, false, []), books.Owner));
    }
}

/// <summary>A branch of the company with a Sync Center enrolled through HQ's one-time code, signed in with its own token.</summary>
internal sealed record BranchDevice(BranchEnrollmentResultDto Branch, ClaimsPrincipal Device)
{
    /// <summary>
    /// Creates the branch as the owner and asks for a one-time challenge code, then claims the
    /// enrolment with that code and a device id and name without any user, exchanges the credential
    /// id and secret for a token, again without a user, and turns the token into the principal the
    /// branch uses for its calls.
    /// </summary>
    public static async Task<BranchDevice> EnrolAsync(ErpServer server, SalesBooks books, string code)
    {
        var branch = await server.SendAsync(new CreateBranchCommand(books.Company.Id, code, "Branch " + code), books.Owner);
        var challenge = await server.SendAsync(new CreateBranchEnrollmentChallengeCommand(books.Company.Id, branch.Id), books.Owner);
        var enrolled = await server.SendAsync(new ClaimBranchEnrollmentCommand(books.Company.Id, code, challenge.ChallengeCode,
            "device-" + code, "Counter PC " + code));
        var token = await server.SendAsync(new IssueBranchTokenCommand(books.Company.Id, enrolled.CredentialId, enrolled.CredentialSecret));
        return new BranchDevice(enrolled, await server.PrincipalAsync(token.AccessToken));
    }
}
