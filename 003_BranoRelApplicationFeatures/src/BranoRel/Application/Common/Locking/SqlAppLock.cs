/*
 * Takes an exclusive, session-owned SQL Server application lock with sp_getapplock on the EF Core
 * context's connection and releases it with sp_releaseapplock on async disposal. TryAcquireAsync
 * opens the connection when it was closed and records that, so DisposeAsync closes it again after
 * releasing. For a non-relational or non-SQL-Server provider it returns an instance with no
 * database, whose disposal does nothing. Both procedures run through ExecAsync, which enlists the
 * context's current transaction and reads the return code.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace BranoRel.Application.Common.Locking;

/// <summary>
/// A real SQL Server <c>sp_getapplock</c> taken on the context's connection
/// with a session owner, held until the lock is disposed.
/// </summary>
public sealed class SqlAppLock : IAsyncDisposable
{
    /// <summary>
    /// Null marks the lock-less instance returned for other providers.
    /// </summary>
    private readonly DatabaseFacade? _db;
    private readonly string _resource;
    private readonly bool _closeConnection;

    private SqlAppLock(DatabaseFacade? db, string resource, bool closeConnection)
    {
        _db = db; _resource = resource; _closeConnection = closeConnection;
    }

    /// <summary>
    /// Acquire <paramref name="resource"/> on the current DB's connection,
    /// waiting up to <paramref name="timeoutMs"/>. Returns null when the lock
    /// could not be taken. A non-SQL-Server provider yields a lock-less
    /// instance.
    /// </summary>
    public static async Task<SqlAppLock?> TryAcquireAsync(
        DatabaseFacade db, string resource, int timeoutMs, CancellationToken ct)
    {
        if (!db.IsRelational() ||
            (db.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) != true))
        {
            return new SqlAppLock(null, resource, false);
        }

        var conn = db.GetDbConnection();
        // Only a connection this method opened is closed again here or at disposal; a connection
        // the caller already had open is left open.
        var opened = conn.State != ConnectionState.Open;
        if (opened)
        {
            await db.OpenConnectionAsync(ct);
        }

        try
        {
            // 0 = granted, 1 = granted after waiting (still this session holds it).
            var rc = await ExecAsync(db, conn, "sp_getapplock",
                resource, timeoutMs, ct);
            // sp_getapplock returns negative codes when the lock is not granted, for example -1 on
            // timeout, so those fall through to the null result.
            if (rc >= 0)
            {
                return new SqlAppLock(db, resource, opened);
            }
        }
        catch
        {
            // The connection is closed before rethrowing, so a failed call does not leave open a
            // connection this method opened.
            if (opened)
            {
                await db.CloseConnectionAsync();
            }
            throw;
        }

        if (opened)
        {
            await db.CloseConnectionAsync();
        }
        return null; // timed out
    }

    public async ValueTask DisposeAsync()
    {
        if (_db is null)
        {
            return;
        }

        try
        {
            var conn = _db.GetDbConnection();
            // Session-owned locks end with the session, so release is attempted only while the
            // connection is open.
            if (conn.State == ConnectionState.Open)
            {
                await ExecAsync(_db, conn, "sp_releaseapplock", _resource, null, CancellationToken.None);
            }
        }
        catch
        {
            // Best effort.
        }
        finally
        {
            // Runs even when the release throws, so the connection is still closed.
            if (_closeConnection)
            {
                await _db.CloseConnectionAsync();
            }
        }
    }

    private static async Task<int> ExecAsync(
        DatabaseFacade db, DbConnection conn, string proc, string resource, int? timeoutMs, CancellationToken ct)
    {
        await using var cmd = (DbCommand)conn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = proc;
        // SqlClient rejects a command on a connection that has a pending local transaction unless
        // the command is enlisted in it.
        var tx = db.CurrentTransaction;
        if (tx is not null)
        {
            cmd.Transaction = tx.GetDbTransaction();
        }

        // sp_getapplock accepts at most 255 characters, so two names sharing their first 255
        // characters lock the same resource.
        AddParam(cmd, "@Resource", resource.Length > 255 ? resource[..255] : resource);
        if (proc == "sp_getapplock")
        {
            AddParam(cmd, "@LockMode", "Exclusive");
            AddParam(cmd, "@LockTimeout", timeoutMs ?? 0);
        }

        // Session owner: released explicitly in DisposeAsync.
        AddParam(cmd, "@LockOwner", "Session");

        var ret = cmd.CreateParameter();
        ret.ParameterName = "@RETURN_VALUE";
        ret.DbType = DbType.Int32;
        ret.Direction = ParameterDirection.ReturnValue;
        cmd.Parameters.Add(ret);

        await cmd.ExecuteNonQueryAsync(ct);
        // A null return value becomes -999, which the caller's check treats as not granted.
        return ret.Value is int i ? i : Convert.ToInt32(ret.Value ?? -999);
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
