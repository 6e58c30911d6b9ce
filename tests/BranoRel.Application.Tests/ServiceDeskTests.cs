/*
 * Two repair jobs are booked and numbered in turn. The second is moved to Ready with a 650 charge,
 * and the list filtered by "ready" is checked for its single item and its summary counts.
 */
using BranoRel.Application.Features.ServiceDesk;
using BranoRel.Domain.Entities.Service;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class ServiceDeskTests(ErpServer server)
{
    [Fact]
    public async Task Repair_job_is_booked_numbered_moved_to_ready_and_listed_with_its_balance()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var first = await server.SendAsync(new CreateServiceJobCommand(company.Id, Job("Fan hums")), owner);
        var second = await server.SendAsync(new CreateServiceJobCommand(company.Id, Job("Mixer stops")), owner);
        // The 650 given with the Ready status is what later shows as the item's balance due and
        // the summary's DueOnReady.
        await server.SendAsync(new ChangeServiceJobStatusCommand(company.Id, second.Id, new ChangeServiceJobStatusInput(
            ServiceJobStatus.Ready, new DateOnly(2025, 6, 2), "Motor rewound", null, null, null, null, null, 650m, null, null)), owner);

        var ready = await server.SendAsync(new ListServiceJobsQuery(company.Id, "ready"), owner);

        // Jobs are numbered per company in booking order, so a new company starts at SJ/0001.
        Assert.Equal(("SJ/0001", "SJ/0002"), (first.Number, second.Number));
        var item = Assert.Single(ready.Items);
        Assert.Equal((second.Id, 650m), (item.Id, item.BalanceDue));
        // The summary is not narrowed by the "ready" filter: it reports 2 open and 1 ready while
        // Items holds a single job.
        Assert.Equal((2, 1, 650m), (ready.Summary.Open, ready.Summary.Ready, ready.Summary.DueOnReady));
    }

    /// <summary>
    /// Every job is for the same customer and appliance, with zero amounts, and only the problem
    /// text differs.
    /// </summary>
    private static SaveServiceJobInput Job(string problem) => new(ServiceJobKind.Repair, false, null, "Sunita Patil", "9822012345", null,
        null, "Mixer", "Bajaj", null, null, null, null, null, null, null, 0, problem, null, null, null, 0m, 0m, new DateOnly(2025, 6, 1));
}
