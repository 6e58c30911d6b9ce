using System.Text;

namespace ElraTro.Desktop.Core.Backup;

/// <summary>
/// A backup file as the restore endpoints take it: a .zip package as base64 (the server unwraps
/// it), any other file (the JSON backup, plain or encrypted) as its text.
/// </summary>
public static class BackupPayload
{
    public static string From(byte[] file)
    {
        // "PK\x03\x04" opens every zip file.
        if (file.Length >= 4 && file[0] == 0x50 && file[1] == 0x4B && file[2] == 0x03 && file[3] == 0x04)
            return Convert.ToBase64String(file);
        return Encoding.UTF8.GetString(file).TrimStart('\uFEFF');
    }
}
