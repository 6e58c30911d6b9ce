using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// <c>&lt;ERP&gt;_SyncCenter</c> — one database next to the ERP database. It stores the
/// staged package queue, the staged transfers, the sync settings, the action log and
/// provides the cycle lock.
/// </summary>
public sealed class SyncCenterDatabase
{
    public string ConnectionString { get; }
    public string DatabaseName { get; }
    public string ServerName { get; }

    public SyncCenterDatabase(string elraTroionString)
    {
        var erp = new SqlConnectionStringBuilder(elraTroionString);
        // With no catalog in the ERP connection string the name falls back to ElraTro, giving
        // ElraTro_SyncCenter; a catalog of Shop gives Shop_SyncCenter.
        var erpDb = string.IsNullOrWhiteSpace(erp.InitialCatalog) ? "ElraTro" : erp.InitialCatalog;
        DatabaseName = erpDb + "_SyncCenter";
        ServerName = erp.DataSource;

        // Starting from the full ERP string keeps server and credentials; only catalog, MARS and
        // application name change.
        var b = new SqlConnectionStringBuilder(erp.ConnectionString)
        {
            InitialCatalog = DatabaseName,
            MultipleActiveResultSets = false,
            ApplicationName = "ElraTro Sync Center",
        };
        ConnectionString = b.ConnectionString;
    }

    /// <summary>
    /// Creates the database on <c>master</c>. Safe to call on every start — each statement
    /// checks before creating.
    /// </summary>
    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // The database may not exist yet, so the first connection goes to master.
        var masterCs = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master" }.ConnectionString;
        await using (var conn = new SqlConnection(masterCs))
        {
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            // CREATE DATABASE takes no parameter, so the name is escaped for the brackets and the string literal.
            cmd.CommandText = $"IF DB_ID(@name) IS NULL EXEC(N'CREATE DATABASE [{DatabaseName.Replace("]", "]]").Replace("'", "''")}]');";
            cmd.Parameters.AddWithValue("@name", DatabaseName);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Tables are only created when missing; a table that already exists keeps its old columns
        // even if the definitions here change.
        await ExecAsync(@"
IF OBJECT_ID(N'dbo.Settings', N'U') IS NULL
    CREATE TABLE dbo.Settings ([Key] nvarchar(100) NOT NULL PRIMARY KEY, [Value] nvarchar(max) NULL);
IF OBJECT_ID(N'dbo.StagedPackages', N'U') IS NULL
    CREATE TABLE dbo.StagedPackages (
        Id uniqueidentifier NOT NULL PRIMARY KEY,
        PackageNumber bigint NOT NULL,
        Title nvarchar(250) NOT NULL,
        ChecksumSha256 nvarchar(100) NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        ReceivedAtUtc datetimeoffset NOT NULL,
        Status int NOT NULL,
        StatusMessage nvarchar(max) NULL,
        ImportedAtUtc datetimeoffset NULL,
        AckSent bit NOT NULL DEFAULT 0);
IF OBJECT_ID(N'dbo.StagedTransfers', N'U') IS NULL
    CREATE TABLE dbo.StagedTransfers (
        Id uniqueidentifier NOT NULL PRIMARY KEY,
        TransferNumber nvarchar(100) NOT NULL,
        Direction nvarchar(20) NOT NULL,
        CounterpartName nvarchar(250) NOT NULL,
        LinesJson nvarchar(max) NOT NULL,
        Notes nvarchar(1000) NULL,
        DispatchVoucherNumber nvarchar(100) NULL,
        ReceivedAtUtc datetimeoffset NOT NULL,
        Status int NOT NULL,
        InboxId uniqueidentifier NULL,
        ErpVoucherNumber nvarchar(100) NULL,
        StatusMessage nvarchar(max) NULL);
IF OBJECT_ID(N'dbo.SyncLog', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SyncLog (
        Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
        AtUtc datetimeoffset NOT NULL,
        Level nvarchar(20) NOT NULL,
        Message nvarchar(max) NOT NULL);
END;", ct);
    }

    // ------------------------------------------------------------ Settings

    public async Task<Dictionary<string, string?>> GetSettingsAsync(CancellationToken ct = default)
    {
        // Keys match regardless of case. MERGE matching in SaveSettingsAsync follows the column
        // collation, which may differ.
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT [Key], [Value] FROM dbo.Settings";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetString(1);
        return result;
    }

    public async Task SaveSettingsAsync(IReadOnlyDictionary<string, string?> values, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        // All keys are written in one transaction, so a failure part way leaves no partial save.
        // An empty dictionary commits with no writes.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        foreach (var (key, value) in values)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"MERGE dbo.Settings AS t USING (SELECT @k AS [Key]) AS s ON t.[Key] = s.[Key]
WHEN MATCHED THEN UPDATE SET [Value] = @v WHEN NOT MATCHED THEN INSERT ([Key], [Value]) VALUES (@k, @v);";
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", (object?)value ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    // ------------------------------------------------------------ Staged packages

    /// <returns>true = new, false = already known (deduplicated by the package id)</returns>
    public async Task<bool> UpsertPackageAsync(Guid id, long number, string title, string checksum, string payload,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // The existence check and the insert are separate statements with no lock hint, so two
        // concurrent calls for a new Id can both reach the INSERT, and the second then fails on
        // the primary key.
        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.StagedPackages WHERE Id = @id)
BEGIN
    -- HQ re-offers a package until it is acknowledged; refresh the content only while nothing was imported yet.
    UPDATE dbo.StagedPackages SET Title = @title, ChecksumSha256 = @chk, PayloadJson = @payload
    WHERE Id = @id AND Status <> 1;
    SELECT CAST(0 AS bit);
END
ELSE
BEGIN
    INSERT dbo.StagedPackages (Id, PackageNumber, Title, ChecksumSha256, PayloadJson, ReceivedAtUtc, Status, AckSent)
    VALUES (@id, @num, @title, @chk, @payload, SYSDATETIMEOFFSET(), 0, 0);
    SELECT CAST(1 AS bit);
END";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@num", number);
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@chk", checksum);
        cmd.Parameters.AddWithValue("@payload", payload);
        // The batch always ends with a single bit SELECT, so the scalar is never null here.
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task<List<StagedPackage>> GetPackagesAsync(CancellationToken ct = default)
    {
        var list = new List<StagedPackage>();
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, PackageNumber, Title, ChecksumSha256, PayloadJson, ReceivedAtUtc, Status, "
            + "StatusMessage, ImportedAtUtc, AckSent FROM dbo.StagedPackages ORDER BY PackageNumber DESC";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new StagedPackage(r.GetGuid(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetDateTimeOffset(5), (StagedPackageStatus)r.GetInt32(6), r.IsDBNull(7) ? null : r.GetString(7),
                r.IsDBNull(8) ? null : r.GetDateTimeOffset(8), r.GetBoolean(9)));
        return list;
    }

    /// <summary>
    /// ImportedAtUtc is stamped only when the new status is 1 and otherwise keeps its old value, so
    /// moving a package away from 1 does not clear it.
    /// </summary>
    public Task SetPackageStatusAsync(Guid id, StagedPackageStatus status, string? message, bool ackSent,
        CancellationToken ct = default)
        => ExecAsync(
            "UPDATE dbo.StagedPackages SET Status = @s, StatusMessage = @m, AckSent = @a,\n" +
            "ImportedAtUtc = CASE WHEN @s = 1 THEN SYSDATETIMEOFFSET() ELSE ImportedAtUtc END WHERE Id = @id",
            ct, ("@id", id), ("@s", (int)status), ("@m", (object?)message ?? DBNull.Value), ("@a", ackSent));

    public Task MarkPackageAckSentAsync(Guid id, CancellationToken ct = default)
        => ExecAsync("UPDATE dbo.StagedPackages SET AckSent = 1 WHERE Id = @id", ct, ("@id", id));

    // ------------------------------------------------------------ Staged transfers

    public async Task<bool> UpsertTransferAsync(Guid id, string number, string direction, string counterpart,
        string linesJson, string? notes, string? dispatchVoucherNumber, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Rows are keyed by Id together with Direction, so the same Id may be stored once per
        // direction. Content is refreshed only for Status 0 or 4, a 4 moves back to 0, and rows in
        // any other status keep their content while the method still returns false.
        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.StagedTransfers WHERE Id = @id AND Direction = @dir)
BEGIN
    UPDATE dbo.StagedTransfers SET LinesJson = @lines, Notes = @notes, DispatchVoucherNumber = @dvn,
        Status = CASE WHEN Status = 4 THEN 0 ELSE Status END
    WHERE Id = @id AND Direction = @dir AND Status IN (0, 4);
    SELECT CAST(0 AS bit);
END
ELSE
BEGIN
    INSERT dbo.StagedTransfers (Id, TransferNumber, Direction, CounterpartName, LinesJson, Notes, DispatchVoucherNumber, ReceivedAtUtc, Status)
    VALUES (@id, @num, @dir, @cp, @lines, @notes, @dvn, SYSDATETIMEOFFSET(), 0);
    SELECT CAST(1 AS bit);
END";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@num", number);
        cmd.Parameters.AddWithValue("@dir", direction);
        cmd.Parameters.AddWithValue("@cp", counterpart);
        cmd.Parameters.AddWithValue("@lines", linesJson);
        cmd.Parameters.AddWithValue("@notes", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dvn", (object?)dispatchVoucherNumber ?? DBNull.Value);
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task<List<StagedTransfer>> GetTransfersAsync(CancellationToken ct = default)
    {
        var list = new List<StagedTransfer>();
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, TransferNumber, Direction, CounterpartName, LinesJson, Notes, DispatchVoucherNumber, ReceivedAtUtc, Status,\n"
            + "InboxId, ErpVoucherNumber, StatusMessage FROM dbo.StagedTransfers ORDER BY ReceivedAtUtc DESC";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new StagedTransfer(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                r.GetDateTimeOffset(7), (StagedTransferStatus)r.GetInt32(8), r.IsDBNull(9) ? null : r.GetGuid(9),
                r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11)));
        return list;
    }

    /// <summary>
    /// A null voucher number keeps the stored one, while InboxId and StatusMessage are overwritten
    /// even with null.
    /// </summary>
    public Task SetTransferStatusAsync(Guid id, string direction, StagedTransferStatus status, Guid? inboxId,
        string? erpVoucherNumber, string? message, CancellationToken ct = default)
        => ExecAsync(
            "UPDATE dbo.StagedTransfers SET Status = @s, InboxId = @inbox, ErpVoucherNumber = COALESCE(@vn, ErpVoucherNumber), StatusMessage = @m\n" +
            "WHERE Id = @id AND Direction = @dir",
            ct, ("@id", id), ("@dir", direction), ("@s", (int)status),
            ("@inbox", (object?)inboxId ?? DBNull.Value), ("@vn", (object?)erpVoucherNumber ?? DBNull.Value),
            ("@m", (object?)message ?? DBNull.Value));

    /// <summary>Marks pending staged transfers that are no longer offered as withdrawn.</summary>
    public Task WithdrawMissingAsync(IReadOnlyCollection<(Guid Id, string Direction)> stillOffered,
        CancellationToken ct = default)
    {
        // Ids and directions are written into the SQL text as literals, with quotes removed from
        // the direction, so each key matches the CONCAT form below, e.g. a given Guid with
        // direction Out becomes '<guid>|Out'.
        var keep = string.Join(",", stillOffered.Select(k => $"'{k.Id}|{k.Direction.Replace("'", "")}'"));
        // An empty collection yields no filter, so every pending transfer (Status 0) is set to 4.
        var filter = keep.Length == 0
            ? ""
            : " AND CONCAT(CONVERT(nvarchar(36), Id), '|', Direction) NOT IN (" + keep + ")";
        // Only Status 0 rows are touched; a withdrawn row (4) returns to 0 if UpsertTransferAsync
        // sees it again.
        return ExecAsync("UPDATE dbo.StagedTransfers SET Status = 4 WHERE Status = 0" + filter, ct);
    }

    // ------------------------------------------------------------ Log

    public Task LogAsync(string level, string message, CancellationToken ct = default)
        => ExecAsync("INSERT dbo.SyncLog (AtUtc, Level, Message) VALUES (SYSDATETIMEOFFSET(), @l, @m); "
            + "DELETE FROM dbo.SyncLog WHERE Id < (SELECT MAX(Id) - 5000 FROM dbo.SyncLog);", ct,
            ("@l", level), ("@m", message.Length > 4000 ? message[..4000] : message));

    public async Task<List<SyncLogEntry>> GetLogAsync(int take = 300, CancellationToken ct = default)
    {
        var list = new List<SyncLogEntry>();
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // take is formatted straight into the SQL text; a negative value makes the query fail.
        cmd.CommandText = $"SELECT TOP ({take}) AtUtc, Level, Message FROM dbo.SyncLog ORDER BY Id DESC";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new SyncLogEntry(r.GetDateTimeOffset(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    // ------------------------------------------------------------ Lock

    /// <summary>
    /// Exclusive semaphore on the <c>_SyncCenter</c> database. An <c>sp_getapplock</c>
    /// session-owned lock is released by SQL Server the moment the connection terminates,
    /// so a hard process crash cannot strand it. The connection must stay open for the
    /// whole cycle; dispose it to release the lock.
    /// </summary>
    /// <returns>the locked connection, or <c>null</c> when another process is already syncing</returns>
    public async Task<SqlConnection?> TryAcquireCycleLockAsync(CancellationToken ct)
    {
        // The connection is deliberately not disposed on success: the session-owned applock lives
        // exactly as long as it, so the caller owns it and releases the lock by disposing it.
        // @LockTimeout = 0 makes the call fail at once instead of waiting behind another cycle.
        var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DECLARE @r int; EXEC @r = sp_getapplock @Resource = 'ElraTroSyncCenterCycle', " +
                          "@LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 0; SELECT @r;";
        // sp_getapplock returns 0 or 1 when the lock is granted and a negative code otherwise, so
        // any negative result means another session holds the lock or the request failed.
        if ((int)(await cmd.ExecuteScalarAsync(ct))! >= 0)
            return conn;
        await conn.DisposeAsync();
        return null;
    }

    // ------------------------------------------------------------ Internals

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync(ct);
        return conn;
    }

    private async Task ExecAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
