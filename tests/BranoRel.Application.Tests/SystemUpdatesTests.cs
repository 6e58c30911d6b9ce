/*
 * A local HttpListener serves one version document, and its address is put in the
 * ELRATRO_DOWNLOAD_FEED environment variable. The app-version query is then expected to fetch it
 * and report the newer release with its note. A second test checks the system version info when no
 * update has been completed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BranoRel.Application.Features.SystemUpdates.Queries;
using BranoRel.Application.Features.SystemUpdates.Release;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class SystemUpdatesTests(ErpServer server)
{
    [Fact]
    public async Task App_version_reports_the_newer_release_the_feed_holds_with_its_note()
    {
        // The release site, stood in for by a local listener serving its version file.
        var port = FreePort();
        // The listener answers under /Download/ on the port found free by FreePort.
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/Download/");
        feed.Start();
        // Serves exactly one request and returns the path asked for, so the test can confirm which
        // file was fetched.
        var serving = Task.Run(async () =>
        {
            var context = await feed.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{"version":"99.1.0","releaseNotes":"Faster day close."}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        // The variable is set after the listener has started and before the query runs, so the
        // fetch finds it answering.
        Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", $"http://127.0.0.1:{port}/Download/");

        var version = await server.SendAsync(new GetAppVersionQuery(), await server.OwnerAsync());

        // The query appends version.json to the feed address it was given.
        Assert.Equal("/Download/version.json", await serving);
        // 99.1.0 is newer than the running version, so an update is flagged and no check problem
        // is reported.
        Assert.Equal((ReleaseNotes.Current.Version, "99.1.0", true, null), (version.RunningVersion, version.LatestVersion, version.UpdateAvailable, version.CheckProblem));
        Assert.Equal(["Faster day close."], Assert.Single(version.LatestNotes).Highlights);
        Assert.Single(version.Notes);
    }

    [Fact]
    public async Task Version_info_without_a_completed_update_offers_the_first_patch()
    {
        var info = await server.SendAsync(new GetSystemVersionInfoQuery(), await server.OwnerAsync());

        // With no completed update, the current version is v2.0.0, v2.0.1 is offered, and zero
        // updates are counted.
        Assert.Equal(("v2.0.0", "v2.0.1", 0, false), (info.CurrentVersion, info.AvailableVersion, info.TotalUpdates, info.HasActiveUpdate));
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free loopback port. The probe is disposed on return,
        // releasing the port for the HttpListener.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
