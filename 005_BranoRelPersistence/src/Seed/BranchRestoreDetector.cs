/*
 * Flags each active branch sync identity whose stored database stamp no longer matches the SQL
 * Server database it is running on. DetectAsync reads the current stamp and latest restore date
 * through ReadStampAsync, then gives unstamped identities a baseline and places a hold on
 * mismatched ones. Changes are saved once at the end, and the number of new holds is returned. Any
 * failure returns zero so startup is not blocked.
 */
using System.Data;
using System.Data.Common;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BranoRel.Persistence.Seed;

public static class BranchRestoreDetector
{
    public static async Task<int> DetectAsync(ApplicationDbContext db, CancellationToken ct = default)
    {
        try
        {
            // Only SQL Server providers are checked, because the queries below read sys.databases
            // and msdb; any other provider, or a null provider name, gives zero holds.
            if (db.Database.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) != true)
                return 0;
            var identities = await db.BranchSyncIdentities.Where(i => i.IsActive).ToListAsync(ct);
            if (identities.Count == 0)
                return 0;

            // A null stamp, e.g. when the query finds no row, leaves every identity untouched and
            // saves nothing.
            var (stamp, restoredAt) = await ReadStampAsync(db, ct);
            if (stamp is null)
                return 0;

            var now = DateTimeOffset.UtcNow;
            var held = 0;
            foreach (var identity in identities)
            {
                // An identity with no recorded stamp takes the current one as its baseline and is
                // never held on this first sighting.
                if (identity.VerifiedDatabaseStamp is null)
                {
                    identity.SetBaseline(stamp);
                    continue;
                }
                if (string.Equals(identity.VerifiedDatabaseStamp, stamp, StringComparison.Ordinal))
                    continue;
                // Identities already on hold are skipped, so their existing message stays and they
                // are not counted again.
                if (identity.IntegrityHold)
                    continue;

                // restoredAt is null when msdb was unreadable or has no restore under this name,
                // so the message falls back to the generic wording.
                var when = restoredAt.HasValue
                    ? $"This database was restored from a backup on {restoredAt.Value.ToLocalTime():dd-MMM-yyyy HH:mm}."
                    : "This database was restored, copied or re-attached since it was last checked.";
                identity.PlaceHold(
                    $"{when} It may be missing vouchers and masters that HQ already has. " +
                    "Data entry is paused until Sync Center has checked it against HQ and downloaded what is missing.",
                    now);
                held++;
            }

            // Saved even when nothing was held, so that baselines set above persist; the result
            // counts only newly placed holds.
            await db.SaveChangesAsync(ct);
            return held;
        }
        catch (Exception)
        {
            // Never let a detection problem block startup; the next run retries.
            return 0;
        }
    }

    public static async Task<(string? Stamp, DateTimeOffset? RestoredAt)> ReadStampAsync(ApplicationDbContext db, CancellationToken ct = default)
    {
        var conn = db.Database.GetDbConnection();
        // opened records whether this method opened the connection, so the finally block closes
        // only that case and leaves a caller's open connection as it was.
        var opened = false;
        try
        {
            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync(ct);
                opened = true;
            }

            string? stamp = null;
            await using (var cmd = conn.CreateCommand())
            {
                // The stamp joins the database name, a bar and create_date in ISO 8601 form, so a
                // change to either value gives a different string.
                cmd.CommandText =
                    "SELECT DB_NAME() + N'|' + CONVERT(nvarchar(30), create_date, 126) FROM sys.databases WHERE database_id = DB_ID();";
                Enlist(db, cmd);
                stamp = await cmd.ExecuteScalarAsync(ct) as string;
            }

            DateTimeOffset? restoredAt = null;
            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT MAX(restore_date) FROM msdb.dbo.restorehistory WHERE destination_database_name = DB_NAME();";
                Enlist(db, cmd);
                var result = await cmd.ExecuteScalarAsync(ct);
                // MAX over no rows returns NULL, which is not a DateTime and leaves restoredAt
                // null; a found value is marked as this machine's local time.
                if (result is DateTime restored)
                    restoredAt = new DateTimeOffset(DateTime.SpecifyKind(restored, DateTimeKind.Local));
            }
            catch (DbException)
            {
                // No permission on msdb is normal on many SQL editions; the stamp comparison
                // is still reliable and only the restored-at date goes missing.
            }

            return (stamp, restoredAt);
        }
        finally
        {
            if (opened)
                await conn.CloseAsync();
        }
    }

    private static void Enlist(ApplicationDbContext db, DbCommand cmd)
    {
        // Join the ambient EF transaction when there is one, otherwise the command
        // dies in "a transaction has completed" the moment startup opened one.
        var tx = db.Database.CurrentTransaction?.GetDbTransaction();
        if (tx is not null)
            cmd.Transaction = tx;
    }
}
