using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>한 장의 마스터 시트 종류.</summary>
public sealed record MasterSheetKind(string Key, string Title, string NameLabel);

/// <summary>
/// 엑셀 같은 마스터 시트의 한 칸. <c>Original</c>이 마지막으로 동기화된
/// 값이고 <c>Value</c>가 바뀐 상태가 쌓이는 값이다 — 둘을 비교한
/// <c>IsChanged</c>를 그대로 표시.
/// </summary>
public partial class MasterSheetCell : ObservableObject
{
    [ObservableProperty] private string _value;

    public MasterSheetCell(string value)
    {
        // This sets the field directly, so construction raises no change event and Value starts
        // equal to Original.
        _value = value;
        Original = value;
    }

    public string Original { get; private set; }

    /// <summary>
    /// Both sides are trimmed and compared ordinally, so "a " against "a" is unchanged but "A"
    /// against "a" is changed. A null Value counts as empty.
    /// </summary>
    public bool IsChanged => !string.Equals((Value ?? string.Empty).Trim(), Original.Trim(), StringComparison.Ordinal);

    /// <summary>저장 후 — 지금 값을 동기화된 값으로 굳힌다.</summary>
    public void Accept() => Original = Value ?? string.Empty;
}

/// <summary>
/// 한 줄. 값 배열은 컬럼 순서와 같다.
/// </summary>
public partial class MasterSheetRow : ObservableObject
{
    /// <summary>
    /// Marker shows ⚠ ahead of every other state, so it must refresh whenever Problem changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Marker))]
    private string? _problem;

    public List<MasterSheetCell> Cells { get; } = new();

    public MasterSheetRow(string? recordId, IEnumerable<string> values)
    {
        // A blank or whitespace-only id becomes null, which makes the row count as new.
        RecordId = string.IsNullOrWhiteSpace(recordId) ? null : recordId.Trim();
        foreach (var v in values)
        {
            var cell = new MasterSheetCell(v);
            // Row IsChanged and Marker are computed from the cells and raise no notification of
            // their own, so any cell property change is passed up here to refresh them.
            cell.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(IsChanged));
                OnPropertyChanged(nameof(Marker));
            };
            Cells.Add(cell);
        }
    }

    /// <summary>null = 신규.</summary>
    public string? RecordId { get; set; }

    public bool IsNew => RecordId is null;

    /// <summary>행 단위 저장은 행 전체를 보내므로, 한 칸만 바뀌어도 행 전체가 저장 대상.</summary>
    public bool IsChanged => IsNew
        ? Cells.Any(c => !string.IsNullOrWhiteSpace(c.Value))
        : Cells.Any(c => c.IsChanged);

    /// <summary>행 꼬리표 — 신규(＋)·변경됨(●)·문제(⚠)·정상(공백).</summary>
    public string Marker => Problem is not null ? "⚠" : IsNew ? (IsChanged ? "＋" : "") : (IsChanged ? "●" : "");
}
