using System.Diagnostics;
using System.Text.Json;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

public record InstalledPrinterDto(string Name, bool Default, string PortName);

/// <summary>
/// Enumerates every printer installed on this computer. Only done on Windows and only for
/// requests from this same computer; otherwise an empty list is returned. Only names, ports
/// and default flags are reported.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/system/printers")]
[Authorize(Policy = "InternalStaff")]
public class SystemPrintersController : BaseApiController
{
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<InstalledPrinterDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<InstalledPrinterDto>>> GetInstalledPrinters(CancellationToken ct)
    {
        var printers = new List<InstalledPrinterDto>();
        // The same-computer check comes first, so a remote caller gets an empty list without any
        // process being started.
        if (!IsFromThisComputer(HttpContext))
        {
            return Ok(printers);
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Win32_Printer, queried via PowerShell and returned as JSON.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command " +
                                "\"Get-CimInstance Win32_Printer | Select-Object Name, Default, PortName | ConvertTo-Json -Compress\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(psi);
                if (process is not null)
                {
                    // Standard output is read to the end before waiting for exit; waiting first
                    // could stall once the output pipe fills. Standard error is redirected but
                    // never read.
                    var stdout = await process.StandardOutput.ReadToEndAsync(ct);
                    await process.WaitForExitAsync(ct);
                    if (!string.IsNullOrWhiteSpace(stdout))
                    {
                        // ConvertTo-Json emits a bare object (not an array) when exactly one
                        // printer matches - handle both shapes.
                        var trimmed = stdout.Trim();
                        // Output that starts with neither bracket, such as a warning text, adds
                        // nothing and leaves the list empty.
                        if (trimmed.StartsWith("["))
                        {
                            // Case-insensitive matching maps the PowerShell property names Name,
                            // Default and PortName onto the record's constructor parameters.
                            var list = JsonSerializer.Deserialize<List<InstalledPrinterDto>>(trimmed,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (list is not null)
                            {
                                printers.AddRange(list);
                            }
                        }
                        else if (trimmed.StartsWith("{"))
                        {
                            var single = JsonSerializer.Deserialize<InstalledPrinterDto>(trimmed,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (single is not null)
                            {
                                printers.Add(single);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore - an empty list is the fallback when printers cannot be enumerated.
        }

        return Ok(printers);
    }

    /// <summary>
    /// True only when the request came directly from a process running on this same computer:
    /// a loopback remote address, no forwarding header, and a loopback host name in the URL.
    /// </summary>
    public static bool IsFromThisComputer(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
        {
            return false;
        }

        // A forwarded request (reverse proxy or tunnel) carries this header, so its presence
        // rules out a direct same-machine request whatever the remote IP is.
        if (http.Request.Headers.ContainsKey("X-Forwarded-For"))
        {
            return false;
        }

        // The host being asked for must itself be a loopback name or address.
        var host = http.Request.Host.Host;
        // The Host value comes from the request, so this is checked in addition to the remote
        // address, not instead of it. Both bracketed and bare forms of the IPv6 loopback are
        // accepted.
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || host == "127.0.0.1"
               || host == "::1" || host == "[::1]";
    }
}
