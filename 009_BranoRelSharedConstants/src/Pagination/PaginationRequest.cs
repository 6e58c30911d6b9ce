namespace BranoRel.Shared.Pagination;

/// <summary>
/// Which page of a list is asked for (bound from the query string: pageNumber, pageSize,
/// searchTerm, sortDescending). A page number below 1 reads as 1; the page size is kept within
/// 1..<see cref="MaxPageSize"/>.
/// </summary>
public class PaginationRequest
{
    public const int MaxPageSize = 200;
    public const int DefaultPageSize = 50;

    private int _pageNumber = 1;
    private int _pageSize = DefaultPageSize;

    public int PageNumber
    {
        get => _pageNumber;
        set => _pageNumber = value < 1 ? 1 : value;
    }

    public int PageSize
    {
        get => _pageSize;
        set => _pageSize = value < 1 ? DefaultPageSize : Math.Min(value, MaxPageSize);
    }

    public string? SearchTerm { get; set; }
    public bool SortDescending { get; set; }
}

/// <summary>The same page request under the name the ledger list query uses.</summary>
public class PaginationParams : PaginationRequest { }
