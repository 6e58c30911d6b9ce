namespace BranoRel.Application.Features.Companies;

/// <summary>Downloads a backup package from a link, so it can be previewed and restored like an uploaded one.</summary>
public static class BackupFromLink
{
    public static async Task<BackupFromLinkResultDto> DownloadAsync(HttpClient client, string url, CancellationToken ct)
    {
        using var response = await client.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The server's file name when it gives one, else the last segment of the link.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? Path.GetFileName(new Uri(url).AbsolutePath);
        return new BackupFromLinkResultDto(fileName, bytes.LongLength, System.Text.Encoding.UTF8.GetString(bytes));
    }
}
