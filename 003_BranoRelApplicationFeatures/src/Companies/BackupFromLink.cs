namespace BranoRel.Application.Features.Companies;

/// <summary>Downloads a backup package from a link, so it can be previewed and restored like an uploaded one.</summary>
public static class BackupFromLink
{
    /// <summary>The file id of a Google Drive share link (<c>/file/d/{id}/…</c> or <c>?id={id}</c>); null for any other text.</summary>
    public static string? FileIdOf(string? link)
    {
        var m = System.Text.RegularExpressions.Regex.Match(link ?? string.Empty,
            @"^https?://(drive|docs)\.google\.com/.*?(/d/|[?&]id=)([A-Za-z0-9_-]{10,})");
        return m.Success ? m.Groups[3].Value : null;
    }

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
