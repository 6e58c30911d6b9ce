/*
 * Tests stock transfers between two branches of one company. A transfer is created in Draft with a
 * number and its lines, and is then moved one step at a time with UpdateTransferWorkflowCommand.
 * The tests cover the full path from Submit to Reconcile, numbering in turn, filling in a zero
 * rate, refusing a step out of order, cancelling, and refusing a transfer whose source and
 * destination are the same branch.
 */
using System.Security.Claims;
using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.InterBranchTransfers.Commands;
using BranoRel.Application.Features.InterBranchTransfers.Queries;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class InterBranchTransfersTests(ErpServer server)
{
    [Fact]
    public async Task Transfer_goes_from_request_through_approval_dispatch_and_receipt()
    {
        var books = await SalesBooks.OpenAsync(server);
        var (pune, nashik) = await BranchesAsync(books);
        var userId = UserId(books.Owner);

        var transfer = await server.SendAsync(new CreateInterBranchTransferCommand(books.Company.Id, pune, nashik, userId,
            [new(books.ItemId, "", "", 5m, "", 0m)], "Festival stock"), books.Owner);
        // The steps are sent in this order, and only the Dispatch step carries a voucher number.
        foreach (var step in new[] { "Submit", "Approve", "Dispatch", "Receive", "Reconcile" })
            await server.SendAsync(new UpdateTransferWorkflowCommand(books.Company.Id, transfer.Id, step, userId,
                VoucherNumber: step == "Dispatch" ? "DC/1" : null), books.Owner);

        // transfer is the response to the create and is not reloaded, so it still shows Draft; the
        // final state is read back through the query below.
        Assert.Equal(InterBranchTransferStatus.Draft, transfer.Status);
        Assert.Matches(@"^TRF-\d{6}-0001$", transfer.TransferNumber);
        var line = Assert.Single(InterBranchTransferMapping.Lines(transfer.ItemsJson));
        Assert.Equal("Ceiling Fan", line.ItemName);
        // The rate sent as 0 comes back as 80.
        Assert.Equal(80m, line.Rate);
        // Filtering by the destination branch finds the transfer.
        var done = Assert.Single(await server.SendAsync(new GetInterBranchTransfersQuery(books.Company.Id, nashik), books.Owner));
        Assert.Equal(InterBranchTransferStatus.Reconciled, done.Status);
        Assert.Equal("DC/1", done.DispatchVoucherNumber);
        Assert.Equal(userId, done.ApprovedByUserId);
    }

    [Fact]
    public async Task Transfers_are_numbered_in_turn_and_steps_out_of_order_are_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        var (pune, nashik) = await BranchesAsync(books);
        var userId = UserId(books.Owner);
        CreateInterBranchTransferCommand Request() => new(books.Company.Id, pune, nashik, userId, [new(books.ItemId, "", "", 1m, "", 95m)]);

        var first = await server.SendAsync(Request(), books.Owner);
        var second = await server.SendAsync(Request(), books.Owner);

        // The second transfer in the same company gets the next number.
        Assert.EndsWith("-0002", second.TransferNumber);
        // A rate that is not zero is kept as sent.
        Assert.Equal(95m, InterBranchTransferMapping.Lines(second.ItemsJson).Single().Rate);
        // A Draft transfer cannot go straight to Dispatch.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            server.SendAsync(new UpdateTransferWorkflowCommand(books.Company.Id, first.Id, "Dispatch", userId), books.Owner));
        await server.SendAsync(new UpdateTransferWorkflowCommand(books.Company.Id, first.Id, "Cancel", userId), books.Owner);
        var cancelled = (await server.SendAsync(new GetInterBranchTransfersQuery(books.Company.Id, Status: InterBranchTransferStatus.Cancelled), books.Owner)).Single();
        // Cancelling writes this text into the transfer's notes.
        Assert.Equal("Cancelled: Cancelled at HQ", cancelled.Notes);
        // A transfer whose destination is its own source branch fails validation.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            server.SendAsync(Request() with { DestinationBranchId = pune }, books.Owner));
    }

    private async Task<(Guid Pune, Guid Nashik)> BranchesAsync(SalesBooks books)
    {
        var pune = await server.SendAsync(new CreateBranchCommand(books.Company.Id, "PUN", "Pune"), books.Owner);
        var nashik = await server.SendAsync(new CreateBranchCommand(books.Company.Id, "NSK", "Nashik"), books.Owner);
        return (pune.Id, nashik.Id);
    }

    /// <summary>
    /// Takes the user id from the "sub" claim, or else from NameIdentifier; it throws if neither
    /// claim is present.
    /// </summary>
    private static Guid UserId(ClaimsPrincipal user) =>
        Guid.Parse(user.FindFirst("sub")?.Value ?? user.FindFirst(ClaimTypes.NameIdentifier)!.Value);
}
