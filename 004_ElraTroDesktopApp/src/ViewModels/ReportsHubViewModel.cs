/*
 * Backs a reports hub screen that offers the visible reports either as a drill-down category tree
 * or as a searchable flat list of tiles, and opens a report by raising OpenReport with its
 * definition. Which reports are visible comes from a comma-separated allow-list read from the
 * settings store, and it is applied to tiles, tree branches and favourites. The tree keeps the
 * drilled path on a stack, and each move rebuilds CurrentTreeNodes, the title, the description and
 * the breadcrumbs from that stack. Favourite reports are a synthetic first tree node rebuilt from
 * settings each time, edited through a customise panel and saved back as a key list. HandleKey
 * maps Escape, Enter and unmodified letter shortcuts onto these actions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels
{
    public partial class ReportsHubViewModel : ViewModelBase, IKeyboardScreen
    {
        /// <summary>
        /// True whenever the navigation stack is non-empty, so Escape and the back button go up a
        /// level instead of closing the hub.
        /// </summary>
        [ObservableProperty] private bool _canGoBackInTree;

        /// <summary>
        /// The label names the mode the button switches to, not the current one.
        /// </summary>
        public string ViewModeButtonText => IsTreeView ? "Flat List" : "Category Tree";
    public event Action<ReportDefinition>? OpenReport;
        public event Action? RequestClose;
        public event Action? RequestOpenConfiguration;
        public IReadOnlyList<string> Categories { get; }
        /// <summary>
        /// Id of the synthetic favourites node, checked in SelectTreeNode and when returning to a
        /// level to tell the favourites branch from catalogue branches.
        /// </summary>
        public const string FavouritesNodeId = "favourite-reports";
        private const string FavouritesSettingKey = "FavouriteReports";
        /// <summary>
        /// Used when no favourites are stored, and as the selection that ResetFavourites restores.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultFavourites = new[]
        {
            "day-book", "sales-register", "outstanding-receivables", "outstanding-payables",
            "profit-and-loss", "balance-sheet", "stock-summary", "trial-balance",
        };

        /// <summary>
        /// When null, nothing is persisted, AllowedReportKeys is null so every report is visible,
        /// and favourites are always the defaults.
        /// </summary>
        private readonly ISettingsStore? _settings;
        [ObservableProperty] private bool _isFavouritesBranch;
        [ObservableProperty] private bool _showCustomize;

        [RelayCommand]
        public void Close() => RequestClose?.Invoke();

    [RelayCommand]
        public void OpenConfiguration() => RequestOpenConfiguration?.Invoke();

        /// <summary>
        /// Re-read and re-parsed on every access, so callers that test many keys take it once into
        /// a local. A null result means no restriction.
        /// </summary>
        private HashSet<string>? AllowedReportKeys
        {
            get
            {
                var s = _settings?.Get<string>("CurrentUserReportKeys");
                return s == null ? null : new HashSet<string>(s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
            }
        }

        public bool CanSee(string? reportKey) => CanSee(reportKey, AllowedReportKeys);

        /// <summary>
        /// A key passes when there is no allow-list, when it is empty, when the external key
        /// catalogue does not know it, or when it is in the allow-list matched case-insensitively.
        /// </summary>
        private static bool CanSee(string? reportKey, HashSet<string>? allowed) =>
            allowed == null
         || string.IsNullOrEmpty(reportKey)
         || !BranoRel.Application.Features.Roles.Common.ReportKeysCatalog.Exists(reportKey)
         || allowed.Contains(reportKey);

        /// <summary>
        /// Prunes a tree to the allowed leaves and drops any branch left with no visible leaf. An
        /// unchanged branch is returned as the same instance; a partly pruned one is copied with
        /// only its surviving children. Example: a branch with three leaves, one of them allowed,
        /// comes back as a copy holding that one leaf.
        /// </summary>
        private static ReportTreeNode? Visible(ReportTreeNode node, HashSet<string>? allowed)
        {
            if (allowed == null) return node;
            if (node.IsLeaf)
                return CanSee(node.ReportKey, allowed) ? node : null;
            var kids = node.Children.Select(c => Visible(c, allowed)).Where(c => c != null).Cast<ReportTreeNode>().ToList();
            if (kids.Count == 0) return null;
            return kids.Count == node.Children.Count
             ? node
             : new ReportTreeNode { Id = node.Id, Label = node.Label, Description = node.Description, Color = node.Color, ReportKey = node.ReportKey, Shortcut = node.Shortcut, IsComingSoon = node.IsComingSoon, Children = kids };
        }

        /// <summary>
        /// Raised by hand from RefreshFavouritesBranch and OnIsFavouritesBranchChanged, because
        /// changes to the collection do not raise it.
        /// </summary>
        public bool HasNoFavourites => IsFavouritesBranch && CurrentTreeNodes.Count == 0;
        public string CustomizeCountText => $"{FavouriteChoices.Count(c => c.IsSelected)} selected";

        /// <summary>
        /// Uses the stored list, or the defaults when the stored value is blank. It drops keys that
        /// are missing from ReportCatalog or hidden, and drops case-insensitive duplicates while
        /// keeping the first occurrence in stored order. Example: "day-book, Day-Book" yields just
        /// "day-book" if that key is catalogued and visible.
        /// </summary>
        public IReadOnlyList<string> FavouriteKeys
        {
            get
            {
                var stored = _settings?.Get<string>(FavouritesSettingKey);
                var keys = string.IsNullOrWhiteSpace(stored)
                    ? DefaultFavourites.ToList()
                    : stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                var allowed = AllowedReportKeys;
                return keys
                    .Where(k => ReportCatalog.All.Any(r => r.Key.Equals(k, StringComparison.OrdinalIgnoreCase)))
                    .Where(k => CanSee(k, allowed))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Keys from FavouriteKeys are already known to exist in ReportCatalog, so First cannot
        /// fail here. Each child gets a "fav-" id so it is not confused with the same report's node
        /// in the catalogue tree.
        /// </summary>
        private ReportTreeNode BuildFavouritesNode()
        {
            var children = FavouriteKeys
                .Select(k => ReportCatalog.All.First(r => r.Key.Equals(k, StringComparison.OrdinalIgnoreCase)))
                .Select(d => new ReportTreeNode
                {
                    Id = $"fav-{d.Key}", Label = d.Title,
                    Description = $"{d.Category} Report",
                    ReportKey = d.Key, Shortcut = d.Shortcut,
                    Color = d.Category switch { "Inventory" => "#2E7D32", "Statutory" => "#C2185B", "Business Monitor" => "#EF6C00", _ => "#1565C0" },
                })
                .ToList();
            return new ReportTreeNode
            {
                Id = FavouritesNodeId,
                Label = "Favourite Reports",
                Description = "Quick access to your starred, frequently used and default reports",
                Color = "#ED6C02",
                Children = children,
            };
        }

        [RelayCommand]
        public void OpenFavourites() => SelectTreeNode(BuildFavouritesNode());

        /// <summary>
        /// Lists the current favourites first, selected and in stored order, followed by every
        /// other visible report, unselected and sorted by category then title. The list is rebuilt
        /// with new choice objects on each call.
        /// </summary>
        [RelayCommand]
        public void CustomizeFavourites()
        {
            var current = FavouriteKeys;
            FavouriteChoices.Clear();

            foreach (var k in current)
                FavouriteChoices.Add(new FavouriteChoice(ReportCatalog.All.First(r => r.Key.Equals(k, StringComparison.OrdinalIgnoreCase)), selected: true));

            var allowed = AllowedReportKeys;
            // The current favourites are excluded case-insensitively, and GroupBy keeps one
            // definition per key.
            foreach (var d in ReportCatalog.All
                .Where(r => !current.Contains(r.Key, StringComparer.OrdinalIgnoreCase)
                         && CanSee(r.Key, allowed))
                .GroupBy(r => r.Key).Select(g => g.First())
                .OrderBy(r => r.Category).ThenBy(r => r.Title))
                FavouriteChoices.Add(new FavouriteChoice(d, selected: false));

            // Keeps the "n selected" text live as the user ticks or unticks choices.
            foreach (var choice in FavouriteChoices)
                choice.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FavouriteChoice.IsSelected)) OnPropertyChanged(nameof(CustomizeCountText)); };

            CustomizeSearch = string.Empty;
            // Called directly because setting CustomizeSearch to the same empty value raises no
            // change and would not refill the filtered list.
            FilterFavouriteChoices();
            OnPropertyChanged(nameof(CustomizeCountText));
            ShowCustomize = true;
        }

        /// <summary>
        /// Shows the choices whose title or category contains the trimmed search text,
        /// case-insensitively, keeping their order in FavouriteChoices. An empty query shows all of
        /// them.
        /// </summary>
        private void FilterFavouriteChoices()
        {
            FilteredFavouriteChoices.Clear();
            var q = CustomizeSearch?.Trim() ?? string.Empty;

            foreach (var choice in FavouriteChoices)
            {
                if (q.Length == 0
                    || choice.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || choice.Category.Contains(q, StringComparison.OrdinalIgnoreCase))
                    FilteredFavouriteChoices.Add(choice);
            }
        }

        [RelayCommand]
        public void SaveFavourites()
        {
            var chosen = FavouriteChoices.Where(c => c.IsSelected).Select(c => c.Definition.Key).ToList();
            // An empty selection is stored as a blank value, which FavouriteKeys reads as "use the
            // defaults", so the defaults come back on the next read.
            _settings?.Set(FavouritesSettingKey, chosen.Count == 0 ? string.Empty : string.Join(",", chosen));
            ShowCustomize = false;
            // When the favourites branch is on screen it is rebuilt at once so the saved list
            // shows.
            if (IsFavouritesBranch) RefreshFavouritesBranch();
        }

        [RelayCommand]
        public void ResetFavourites()
        {
            foreach (var c in FavouriteChoices)
                c.IsSelected = DefaultFavourites.Contains(c.Definition.Key, StringComparer.OrdinalIgnoreCase);
        }

        [RelayCommand]
        public void CancelCustomize() => ShowCustomize = false;

        /// <summary>
        /// Rebuilds from settings instead of reusing the node on the stack, so a saved change
        /// appears without navigating away.
        /// </summary>
        private void RefreshFavouritesBranch()
        {
            var fav = BuildFavouritesNode();
            CurrentTreeNodes.Clear();
            foreach (var child in fav.Children) CurrentTreeNodes.Add(child);
            OnPropertyChanged(nameof(HasNoFavourites));
        }

        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _selectedCategory = "All";
        [ObservableProperty][NotifyPropertyChangedFor(nameof(ViewModeButtonText))] private bool _isTreeView = true;
        [ObservableProperty] private string _currentBranchTitle = "All Reports";
        [ObservableProperty] private string _currentBranchDescription = "Financial statements, inventory costing, statutory GST and business rankings — computed live from your posted vouchers.";

        /// <summary>
        /// The top of the stack is the branch on screen and the bottom is the first branch entered
        /// below the root. An empty stack means the root level is showing.
        /// </summary>
        private readonly Stack<ReportTreeNode> _navigationStack = new();

        /// <summary>
        /// Replaced wholesale at each navigation step, and also searched by letter shortcut in
        /// HandleKey.
        /// </summary>
        public ObservableCollection<ReportTreeNode> CurrentTreeNodes { get; } = new();
        public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();
        public ObservableCollection<ReportTileItem> AllReports { get; } = new();
        public ObservableCollection<ReportTileItem> FilteredReports { get; } = new();
        [ObservableProperty] private string _customizeSearch = string.Empty;
        public ObservableCollection<FavouriteChoice> FavouriteChoices { get; } = new();
        public ObservableCollection<FavouriteChoice> FilteredFavouriteChoices { get; } = new();

        /// <summary>
        /// The allow-list is read once here, so the tiles and category chips do not follow later
        /// changes to it.
        /// </summary>
        public ReportsHubViewModel(ISettingsStore? settings = null)
        {
            _settings = settings;

            // Build a complete definitive Report tile list
            var allowed = AllowedReportKeys;
            foreach (var report in ReportCatalog.All.Where(r => CanSee(r.Key, allowed)))
            {
                // Each tile's launch action captures this report's definition and raises
                // OpenReport with it.
                var d = report;
                AllReports.Add(new ReportTileItem(d.Key, d.Title, d.Category, d.Description, d.Shortcut, () => OpenReport?.Invoke(d)));
            }

            // Build category filter chips dynamically
            Categories = new[] { "All" }.Concat(AllReports.Select(r => r.Category).Distinct()).ToList();

            // LoadTreeRoot replaces the initial branch title with "Reports Hub".
            LoadTreeRoot();
            FilterReports();
        }

        /// <summary>
        /// Resets to the top level, which holds the favourites node followed by each catalogue root
        /// that still has a visible report after pruning.
        /// </summary>
        private void LoadTreeRoot()
        {
            _navigationStack.Clear();
            CanGoBackInTree = false;
            CurrentBranchTitle = "Reports Hub";
            CurrentBranchDescription = "Financial statements, inventory costing, statutory GST and business rankings — computed live from your posted vouchers.";
            CurrentTreeNodes.Clear();
            IsFavouritesBranch = false;
            CurrentTreeNodes.Add(BuildFavouritesNode());
            var allowed = AllowedReportKeys;
            foreach (var node in ReportTreeCatalog.Roots)
                if (Visible(node, allowed) is { } vis) CurrentTreeNodes.Add(vis);
            UpdateBreadcrumbs();
        }

        [RelayCommand]
        public void SelectTreeNode(ReportTreeNode? node)
        {
            // Null input and nodes marked coming soon are ignored.
            if (node == null) return;

            if (node.IsComingSoon)
            {
                return;
            }

            if (node.Id == FavouritesNodeId)
            {
                // The node passed in may be an older copy, so favourites are rebuilt from current
                // settings before being pushed.
                node = BuildFavouritesNode();
                _navigationStack.Push(node);
                CanGoBackInTree = true;
                CurrentBranchTitle = node.Label;
                CurrentBranchDescription = "Your own list of the reports you use most. Click any report to open it, or Customize Favourites to change the list.";
                IsFavouritesBranch = true;
                RefreshFavouritesBranch();
                UpdateBreadcrumbs();
                return;
            }

            // Entering a branch shows its children, which were already pruned when the root was
            // loaded.
            if (!node.IsLeaf)
            {
                // Branch Node - drill down into sub-branch or leaves
                IsFavouritesBranch = false;
                _navigationStack.Push(node);
                CanGoBackInTree = true;
                CurrentBranchTitle = node.Label;
                CurrentBranchDescription = node.Description;
                CurrentTreeNodes.Clear();
                foreach (var child in node.Children)
                    CurrentTreeNodes.Add(child);
                UpdateBreadcrumbs();
            }
            else
            {
                // Leaf Node - Open Report
                if (!string.IsNullOrEmpty(node.ReportKey))
                {
                    // A leaf whose key has no catalogue match does nothing.
                    var reportDef = ReportCatalog.All.FirstOrDefault(r => r.Key.Equals(node.ReportKey, StringComparison.OrdinalIgnoreCase));
                    if (reportDef != null)
                    {
                        OpenReport?.Invoke(reportDef);
                    }
                }
            }
        }

        [RelayCommand]
        public void GoBackInTree()
        {
            if (_navigationStack.Count > 0)
            {
                // Leaving the last branch, or pressing back with an empty stack, reloads the root.
                // LoadTreeRoot already updates the flag and breadcrumbs, hence the early returns.
                _navigationStack.Pop(); // Pop current branch
                if (_navigationStack.Count > 0)
                {
                    var parent = _navigationStack.Peek();
                    IsFavouritesBranch = parent.Id == FavouritesNodeId;
                    CurrentBranchTitle = parent.Label;
                    CurrentBranchDescription = parent.Description;
                    CurrentTreeNodes.Clear();
                    foreach (var child in parent.Children)
                        CurrentTreeNodes.Add(child);
                }
                else
                {
                    LoadTreeRoot();
                    return;
                }
            }
            else
            {
                LoadTreeRoot();
                return;
            }

            CanGoBackInTree = _navigationStack.Count > 0;
            UpdateBreadcrumbs();
        }

        /// <summary>
        /// The first crumb always returns to the root. Reverse turns the stack into root-first
        /// order, so crumb i stands for stack depth i.
        /// </summary>
        private void UpdateBreadcrumbs()
        {
            Breadcrumbs.Clear();
            Breadcrumbs.Add(new BreadcrumbItem("Reports", LoadTreeRoot));

            var stackList = _navigationStack.Reverse().ToList();
            for (int i = 0; i < stackList.Count; i++)
            {
                var node = stackList[i];
                // Copied into a per-iteration local so each crumb's handler keeps its own depth.
                var depth = i;
                Breadcrumbs.Add(new BreadcrumbItem(node.Label, () =>
                {
                    // Pop down to this level
                    while (_navigationStack.Count > depth + 1)
                    {
                        _navigationStack.Pop();
                    }
                    if (_navigationStack.Count > 0)
                    {
                        var parent = _navigationStack.Peek();
                        IsFavouritesBranch = parent.Id == FavouritesNodeId;
                        CurrentBranchTitle = parent.Label;
                        CurrentBranchDescription = parent.Description;
                        CurrentTreeNodes.Clear();
                        foreach (var child in parent.Children)
                            CurrentTreeNodes.Add(child);
                        CanGoBackInTree = _navigationStack.Count > 0;
                        UpdateBreadcrumbs();
                    }
                    else
                    {
                        LoadTreeRoot();
                    }
                }));
            }
        } 

        [RelayCommand]
        public void ToggleViewMode() => IsTreeView = !IsTreeView;

        [RelayCommand]
        public void SelectCategory(string category) => SelectedCategory = category;

        [RelayCommand]
        public void Open(ReportTileItem? item) => item?.LaunchAction();

        /// <summary>
        /// A tile is kept only when it matches the selected category case-insensitively ("All"
        /// matches every tile) and the trimmed search text is found in its title, description or
        /// category.
        /// </summary>
        private void FilterReports()
        {
            FilteredReports.Clear();
            var q = SearchText?.Trim() ?? "";

            foreach (var report in AllReports)
            {
                var matchesCategory = SelectedCategory == "All" || report.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase);
                var matchesSearch = q.Length == 0 ||
                                    report.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                    report.Description.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                    report.Category.Contains(q, StringComparison.OrdinalIgnoreCase);

                if (matchesCategory && matchesSearch)
                {
                    FilteredReports.Add(report);
                }
            }
        }

        partial void OnSearchTextChanged(string value) => FilterReports();

        partial void OnSelectedCategoryChanged(string value) => FilterReports();

        partial void OnIsFavouritesBranchChanged(bool value) => OnPropertyChanged(nameof(HasNoFavourites));

        partial void OnCustomizeSearchChanged(string value) => FilterFavouriteChoices();

        /// <summary>
        /// Returns true when the key was handled, so the caller can stop other handling.
        /// </summary>
        public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
        {
            // Escape closes the customise panel first, then goes up one tree level, and closes the
            // hub only at the root.
            if (key == Key.Escape)
            {
                if (ShowCustomize)
                {
                    ShowCustomize = false;
                    return true;
                }
                if (CanGoBackInTree)
                {
                    GoBackInTree();
                    return true;
                }
                Close();
                return true;
            }

            if (inTextInput)
            {
                // Enter in a text box opens the first filtered report, so searching and then
                // pressing Enter opens the top match; the customise panel's search box is left out.
                if (key == Key.Enter && !ShowCustomize && FilteredReports.Count > 0)
                {
                    FilteredReports[0].LaunchAction();
                    return true;
                }
                return false;
            }

            // Beyond this point only unmodified letters A to Z are handled as shortcuts.
            if (modifiers != KeyModifiers.None || key < Key.A || key > Key.Z) return false;

            // In Tree mode at the current branch level: the key picks this level's tile (report or sub-branch).
            if (IsTreeView && string.IsNullOrEmpty(SearchText))
            {
                // key.ToString() gives the letter name, which is compared with each node's
                // Shortcut ignoring case.
                var node = CurrentTreeNodes.FirstOrDefault(n => n.Shortcut.Equals(key.ToString(), StringComparison.OrdinalIgnoreCase));
                if (node != null)
                {
                    SelectTreeNode(node);
                    return true;
                }
            }

            // Flat List mode or whole keyboard quick access mapping
            var report = AllReports.FirstOrDefault(r => r.Shortcut.Equals(key.ToString(), StringComparison.OrdinalIgnoreCase));
            if (report == null) return false;

            report.LaunchAction();
            return true;
        }
    }
}
