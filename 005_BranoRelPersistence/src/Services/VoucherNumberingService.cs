/*
 * Issues voucher numbers from a per-type counter in the VoucherTypes table and can hand the last
 * one back. GetNextVoucherNumberAsync advances the counter in one SQL statement, with PostgreSQL
 * and SQL Server forms. It then formats the value with padding, prefix and suffix and passes the
 * result through BranchNumbering.StampAsync. Each issued number is remembered in _issued, and
 * ReleaseVoucherNumberAsync uses that record to rewind the counter. The rewind happens only while
 * the counter still equals that value.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Persistence.Context;
using BranoRel.Shared.Exceptions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Data;

namespace BranoRel.Persistence.Services;

public class VoucherNumberingService : IVoucherNumberingService
{
    private readonly ApplicationDbContext _context;

    /// <summary>
    /// Maps each number handed out by this instance, keyed by voucher type and final string, to the
    /// raw counter value, so only numbers from this same instance can be released.
    /// </summary>
    private readonly Dictionary<(Guid voucherTypeId, string voucherNumber), int> _issued = new();

    public VoucherNumberingService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<string> GetNextVoucherNumberAsync(Guid voucherTypeId, CancellationToken cancellationToken = default)
    {
        int nextNumber;
        // Both branches increment and read the counter in a single UPDATE, so no other statement
        // can fall between the bump and the read; a counter below StartingNumber jumps to it, e.g.
        // CurrentNumber 0 with StartingNumber 1 becomes 1.
        if (_context.Database.IsNpgsql())
        {
            // PostgreSQL form of the same single-statement increment: UPDATE ... RETURNING.
            var returned = await _context.Database.SqlQueryRaw<int>(
                "UPDATE \"VoucherTypes\" SET \"CurrentNumber\" = CASE WHEN \"CurrentNumber\" + 1 < \"StartingNumber\" THEN \"StartingNumber\" ELSE \"CurrentNumber\" + 1 END WHERE \"Id\" = @voucherTypeId RETURNING \"CurrentNumber\" AS \"Value\"",
                new NpgsqlParameter("voucherTypeId", voucherTypeId))
                .ToListAsync(cancellationToken);

            // No returned row means no VoucherType has this id, which is reported as
            // NotFoundException.
            if (returned.Count == 0)
                throw new NotFoundException("VoucherType", voucherTypeId);

            nextNumber = returned[0];
        }
        else
        {
        var nextNumberParam = new SqlParameter("@nextNumber", SqlDbType.Int) { Direction = ParameterDirection.Output };

        // The T-SQL form @var = column = expr writes the new counter to both the column and the
        // output parameter in the same update.
        var rowsAffected = await _context.Database.ExecuteSqlRawAsync(
            "UPDATE VoucherTypes SET @nextNumber = CurrentNumber = CASE WHEN CurrentNumber + 1 < StartingNumber THEN StartingNumber ELSE CurrentNumber + 1 END WHERE Id = @voucherTypeId",
            new[] { nextNumberParam, new SqlParameter("@voucherTypeId", voucherTypeId) },
            cancellationToken);

        if (rowsAffected == 0)
            throw new NotFoundException("VoucherType", voucherTypeId);

        nextNumber = (int)nextNumberParam.Value;
        }

        var voucherType = await _context.VoucherTypes
            .AsNoTracking()
            .Where(vt => vt.Id == voucherTypeId)
            .Select(vt => new
            {
                vt.CompanyId,
                vt.StartingNumber,
                vt.NumberWidth,
                vt.FillWithZero,
                vt.Prefix,
                vt.Suffix
            })
            .FirstAsync(cancellationToken);

        // Values below StartingNumber are lifted to it, e.g. a counter at 1 with StartingNumber
        // 100 yields 100, and the stored counter is lifted to 100 by the UPDATE above.
        var effectiveNumber = nextNumber < voucherType.StartingNumber ? voucherType.StartingNumber : nextNumber;

        // Zero padding applies only when FillWithZero is set and NumberWidth is positive, e.g. 42
        // with width 5 gives 00042; longer numbers are not cut.
        var numberPart = voucherType.FillWithZero && voucherType.NumberWidth > 0
            ? effectiveNumber.ToString($"D{voucherType.NumberWidth}")
            : effectiveNumber.ToString();

        var numbered = voucherType.Prefix + numberPart + voucherType.Suffix;
        // The company id and formatted string go to BranchNumbering.StampAsync, and its result is
        // both the returned number and the key used for release.
        var voucherNumber = await BranchNumbering.StampAsync(_context, voucherType.CompanyId, numbered, cancellationToken);
        // The raw counter, not effectiveNumber, is stored, because release compares it directly
        // with CurrentNumber.
        _issued[(voucherTypeId, voucherNumber)] = nextNumber;
        return voucherNumber;
    }

    public async Task ReleaseVoucherNumberAsync(Guid voucherTypeId, string voucherNumber, CancellationToken cancellationToken = default)
    {
        // A number not issued by this instance, or already released, is ignored without touching
        // the database.
        if (!_issued.Remove((voucherTypeId, voucherNumber), out var issued))
            return;

        // Guarded: only rewind if nothing was issued after this one.
        if (_context.Database.IsNpgsql())
        {
            // For example, with issued 42 and counter 42 the counter goes back to 41. With counter
            // 43 the update matches no row, and 42 stays used.
            await _context.Database.ExecuteSqlRawAsync(
                "UPDATE \"VoucherTypes\" SET \"CurrentNumber\" = \"CurrentNumber\" - 1 WHERE \"Id\" = @voucherTypeId AND \"CurrentNumber\" = @issued",
                new[] { new NpgsqlParameter("voucherTypeId", voucherTypeId), new NpgsqlParameter("issued", issued) },
                cancellationToken);
            return;
        }

        await _context.Database.ExecuteSqlRawAsync(
            "UPDATE VoucherTypes SET CurrentNumber = CurrentNumber - 1 WHERE Id = @voucherTypeId AND CurrentNumber = @issued",
            new[] { new SqlParameter("@voucherTypeId", voucherTypeId), new SqlParameter("@issued", issued) },
            cancellationToken);
    }
}
