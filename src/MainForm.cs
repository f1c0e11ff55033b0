/*
 * Main window of a three-page recovery wizard: page 0 picks a drive or folder, page 1 scans and
 * lists what is found, and page 2 reports a finished recovery. Scan runs the Recent, Unformat and
 * Deep phases in order on a pool thread. The worker pushes results into a concurrent queue, and a
 * 150 ms UI timer drains that queue into the result list, refreshes the type filter and rebuilds
 * the filtered view that the virtual grid reads row by row. Progress is shared through a
 * lock-guarded snapshot, and the phase and resume positions survive a stop so Resume can continue
 * from them. Recover copies the checked files to a folder on another drive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Undelete4Free;

public sealed class MainForm : Form
{
    private const string ProductUrl = "https://www.file-rescue.example";
    private const string DonateUrl = "https://www.file-rescue.example/donate";
    private const string VersionText = "1.0.1";

    /// <summary>
    /// allFound keeps every result moved to the UI, in arrival order; found is the filtered and
    /// sorted view that the virtual grid indexes by row number.
    /// </summary>
    private readonly List<FoundFile> allFound = new();
    private readonly List<FoundFile> found = new();
    /// <summary>
    /// The grid's Pick column reads its checkmarks from selected, so a selection survives filtering
    /// and sorting but is cleared by a fresh scan.
    /// </summary>
    private readonly HashSet<FoundFile> selected = new();
    /// <summary>
    /// pendingFound is filled by the scan thread and drained only by FlushUi on the UI thread. seen
    /// holds the (offset, length, name) key of each queued result, so a file reported again by a
    /// later phase or after a resume is queued only once.
    /// </summary>
    private readonly ConcurrentQueue<FoundFile> pendingFound = new();
    private readonly ConcurrentDictionary<(long, long, string), byte> seen = new();
    /// <summary>
    /// Each step page is created once and reused, and ShowPage swaps it into pageHost, so its
    /// controls keep their state across page changes.
    /// </summary>
    private readonly Step1Control step1 = StartupLog.Create("Step1", () => new Step1Control { Dock = DockStyle.Fill });
    private readonly Step2Control step2 = StartupLog.Create("Step2", () => new Step2Control { Dock = DockStyle.Fill });
    private readonly Step3Control step3 = StartupLog.Create("Step3", () => new Step3Control { Dock = DockStyle.Fill });
    /// <summary>
    /// The timer ticks on the UI thread for the whole life of the form and drives FlushUi.
    /// </summary>
    private readonly System.Windows.Forms.Timer uiTimer = new() { Interval = 150 };
    private readonly ToolTip searchLocationTip = new();
    /// <summary>
    /// progressGate guards latestProgress, latestProgressPhase and hasProgress, which the scan
    /// thread writes and the timer reads.
    /// </summary>
    private readonly object progressGate = new();
    /// <summary>
    /// knownTypes holds every type label already seen; pendingTypes holds new labels not yet added
    /// to the combo because its list was open.
    /// </summary>
    private readonly HashSet<string> knownTypes = new(StringComparer.CurrentCultureIgnoreCase);
    private bool loadingDrives;
    private CancellationTokenSource? scanCts;
    /// <summary>
    /// page is 0 for the source choice, 1 for results and 2 for the finished summary.
    /// </summary>
    private int page;
    /// <summary>
    /// deepResumeOffset is the byte position the carver restarts from, and recentResumeRecord is
    /// the record the metadata scan restarts from. Both are updated by progress reports, and the
    /// record never goes below 5.
    /// </summary>
    private long deepResumeOffset;
    private long recentResumeRecord = 5;
    /// <summary>
    /// scanWasStopped marks a paused or failed scan. offerDeepAfterFolder marks a finished folder
    /// scan, after which Resume becomes a whole-drive deep search.
    /// </summary>
    private bool scanWasStopped;
    private bool offerDeepAfterFolder;
    /// <summary>
    /// folderRelative is a drive-relative folder with leading and trailing backslashes, such as
    /// "\Photos\Old\", or "\" for the root. An empty value means the whole drive.
    /// </summary>
    private string folderRelative = "";
    private bool scanFolderMode;
    private string lastRecoveryFolder = "";
    private DriveItem? scanDrive;
    private int recoveredCount;
    /// <summary>
    /// phase is the phase the worker is running or will start with. pausedPhase saves it on a stop,
    /// and Scan(false) restores it.
    /// </summary>
    private SearchPhase phase = SearchPhase.Recent;
    private SearchPhase pausedPhase = SearchPhase.Recent;
    private long unreadableBytes;
    private int unreadableRegions;
    private ScanProgress latestProgress;
    private SearchPhase latestProgressPhase = SearchPhase.Recent;
    private bool hasProgress;
    /// <summary>
    /// workerFoundCount counts queued results and can run ahead of allFound.Count. displayedBytes
    /// sums the lengths of the items already moved into allFound.
    /// </summary>
    private long workerFoundCount;
    private long displayedBytes;
    /// <summary>
    /// While updatingFilterControls is set, the filter handlers and ApplyFilter do nothing, so
    /// changes made by code to the combos trigger no filtering.
    /// </summary>
    private bool updatingFilterControls;
    /// <summary>
    /// confirmedType is the chosen type label, or empty for all types. confirmedChance is the
    /// chosen chance combo index as invariant text, such as "2" for Good, or empty for all.
    /// </summary>
    private string confirmedType = "", confirmedChance = "";
    private readonly HashSet<string> pendingTypes = new(StringComparer.OrdinalIgnoreCase);
    private bool isRecovering;
    private DateTime lastSort = DateTime.MinValue;
    /// <summary>
    /// A sortColumn of -1 means no sort; values 1 to 5 are grid column indexes.
    /// </summary>
    private int sortColumn = -1;
    private bool sortAscending = true;

    private System.ComponentModel.IContainer? components;
    internal TableLayoutPanel header;
    internal TableLayoutPanel nav;
    internal PictureBox logo;
    internal LinkLabel about;
    internal Panel pageHost;
    internal Label safety;
    internal FlowLayoutPanel navButtons;
    internal Button back;
    internal Button next;
    internal Button stop;
    internal Button resume;
    internal Button recover;

    /// <summary>
    /// These properties forward to controls that live inside the step pages.
    /// </summary>
    private ComboBox drives => step1.DriveCombo;
    private Button refresh => step1.RefreshButton;
    private AccentProgressBar bar => step2.ProgressBar;
    private Label progressText => step2.ProgressLabel;
    private Label resultSummary => step2.ResultSummary;
    private Label selectedSummary => step2.SelectedSummary;
    private CheckBox selectAll => step2.SelectAll;
    private DataGridView grid => step2.Grid;

    /// <summary>
    /// InitializeComponent must run first, because the localized texts, the handlers and the
    /// styling all use the controls it creates. The drive list loads on Shown, so the window
    /// appears before the enumeration finishes.
    /// </summary>
    public MainForm()
    {
        StartupLog.Write("MainForm InitializeComponent started");
        InitializeComponent();
        StartupLog.Write("MainForm InitializeComponent completed");
        Text = L.T("AppTitle");
        LoadApplicationIcon();
        about.Text = L.T("About");
        safety.Text = L.T("Safety");
        back.Text = L.T("Back");
        next.Text = L.T("Start");
        stop.Text = L.T("StopUseResults");
        resume.Text = L.T("ResumeScan");
        recover.Text = L.T("Recover");
        Theme.Primary(next);
        Theme.Primary(recover);
        LoadLogo();
        // Back only works while no scan is running, and it steps down one page without going below
        // 0.
        next.Click += async (_, _) => await StartFromSource(); back.Click += (_, _) => { if (scanCts is null) { page = Math.Max(0, page - 1); ShowPage(); } };
        stop.Click += (_, _) => RequestStop();
        // Resume either starts the whole-drive deep search offered after a folder scan or
        // continues the paused phase.
        resume.Click += async (_, _) => { if (offerDeepAfterFolder) await StartDeepAfterFolder(); else await Scan(false); };
        recover.Click += async (_, _) => await Recover();
        refresh.Click += async (_, _) => await LoadDrivesAsync(); about.LinkClicked += (_, _) => ShowAbout(); step3.DonateClicked += (_, _) => OpenUrl(DonateUrl);
        selectAll.CheckedChanged += (_, _) => SelectAllChanged();
        uiTimer.Tick += (_, _) => FlushUi();
        uiTimer.Start();
        step1.SourceStateChanged += (_, _) => UpdateSourceNavigation();
        StartupLog.Write("ConfigureFilters started");
        ConfigureFilters();
        StartupLog.Write("ConfigureGrid started");
        ConfigureGrid();
        StyleFilterControls();
        ShowPage();
        Shown += async (_, _) => { StartupLog.Write("Main window shown"); await LoadDrivesAsync(); };
        StartupLog.Write("MainForm UI initialized");
    }

    /// <summary>
    /// The timer is stopped so FlushUi no longer runs against a closing form, and the token is
    /// cancelled so the scan worker ends its loop.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        uiTimer.Stop();
        scanCts?.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// The icon is taken from the executable itself; on any failure the form keeps its default
    /// icon.
    /// </summary>
    private void LoadApplicationIcon()
    {
        try
        {
            var icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            if (icon != null) Icon = (Icon)icon.Clone();
        }
        catch { }
    }

    private void LoadLogo()
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Undelete4Free.Assets.Logo.png");
            // A copy is kept, since an image read from a stream needs that stream open for its life.
            if (stream != null) { using var image = Image.FromStream(stream); logo.Image = new Bitmap(image); }
        }
        catch { }
    }

    /// <summary>
    /// Called after every state change. It derives each navigation button's visibility and enabled
    /// state from the page, whether a scan is running (scanCts is set), isRecovering and the
    /// selection, then puts the matching step page into pageHost.
    /// </summary>
    private void ShowPage()
    {
        pageHost.Controls.Clear();
        bool running = scanCts is not null;
        back.Visible = page == 1 && !running;
        back.Enabled = !isRecovering;
        next.Visible = page == 0;
        next.Enabled = page != 0 || step1.CanStart;
        stop.Visible = page == 1 && running;
        stop.Enabled = running;
        stop.Text = L.T("StopUseResults");
        // Resume shows only on the results page while idle, and only when there is a paused scan
        // or a pending deep-search offer.
        resume.Visible = page == 1 && !running && (scanWasStopped || offerDeepAfterFolder);
        resume.Text = offerDeepAfterFolder ? L.T("StartDeep") : L.T("ResumeScan");
        resume.Enabled = !isRecovering;
        recover.Visible = page == 1;
        recover.Enabled = page == 1 && !running && !isRecovering && selected.Count > 0;
        safety.Visible = page < 2;

        if (page == 0)
        {
            pageHost.Controls.Add(step1);
        }
        else if (page == 1)
        {
            // The title reads "searching" while running, "paused" after a stop or failure, and
            // "found" otherwise.
            step2.TitleLabel.Text = running ? L.T("SearchingTitle") : scanWasStopped ? L.T("SearchPaused") : L.T("FoundFiles");
            pageHost.Controls.Add(step2);
            UpdateSummary();
            UpdateSelectionSummary();
        }
        else
        {
            step3.SetSummary(recoveredCount == 1
                ? L.F("FinishedSummaryOne", lastRecoveryFolder)
                : L.F("FinishedSummaryMany", recoveredCount, lastRecoveryFolder));
            pageHost.Controls.Add(step3);
        }
    }

    private void UpdateSourceNavigation()
    {
        // Only page 0 uses Next; it stays disabled while the drive list is loading.
        if (page == 0) next.Enabled = !loadingDrives && step1.CanStart;
    }

    /// <summary>
    /// Index 0 of each combo means "all". The initial items are added with updatingFilterControls
    /// set, and the user's choices arrive through SelectionChangeCommitted, which WinForms raises
    /// only for user changes and not for changes made by code.
    /// </summary>
    private void ConfigureFilters()
    {
        updatingFilterControls = true;
        step2.TypeFilter.Items.Add(L.T("AllTypes"));
        step2.TypeFilter.SelectedIndex = 0;
        step2.ChanceFilter.Items.AddRange([L.T("AllChances"), L.T("ChanceVeryGood"), L.T("ChanceGood"), L.T("ChanceUncertain"), L.T("ChanceDamaged")]);
        step2.ChanceFilter.SelectedIndex = 0;
        updatingFilterControls = false;
        step2.FilterText.TextChanged += (_, _) => ApplyFilter();
        step2.TypeFilter.SelectionChangeCommitted += (_, _) =>
        {
            if (updatingFilterControls) return;
            confirmedType = step2.TypeFilter.SelectedIndex <= 0 ? "" : step2.TypeFilter.SelectedItem?.ToString() ?? "";
            ApplyFilter();
        };
        step2.ChanceFilter.SelectionChangeCommitted += (_, _) =>
        {
            if (updatingFilterControls) return;
            // Chance indexes 1 to 4 are stored as text, and ApplyFilter maps them to rank index −
            // 1. For example, Damaged at index 4 keeps only rank 3.
            confirmedChance = step2.ChanceFilter.SelectedIndex <= 0 ? "" : step2.ChanceFilter.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ApplyFilter();
        };
        // FlushPendingTypes refuses to run while DroppedDown is true, so the flush is posted with
        // BeginInvoke to run after the close has been handled. The second IsDisposed check covers
        // the form closing between the post and the run.
        step2.TypeFilter.DropDownClosed += (_, _) =>
        {
            if (IsDisposed) return;
            BeginInvoke(() =>
            {
                if (IsDisposed) return;
                FlushPendingTypes();
            });
        };
        step2.ClearFilters.Click += (_, _) =>
        {
            updatingFilterControls = true;
            confirmedType = "";
            confirmedChance = "";
            step2.FilterText.Clear();
            step2.TypeFilter.SelectedIndex = 0;
            step2.ChanceFilter.SelectedIndex = 0;
            updatingFilterControls = false;
            ApplyFilter();
        };
    }

    /// <summary>
    /// Labels are normalized the same way as in ApplyFilter: "jpg" becomes "JPG", and a blank type
    /// becomes the NoExtension text. knownTypes.Add returns false for a repeat, so each label is
    /// queued only once.
    /// </summary>
    private void RefreshTypeFilter(IEnumerable<FoundFile> batch)
    {
        foreach (var item in batch)
        {
            var type = string.IsNullOrWhiteSpace(item.Type) ? L.T("NoExtension") : item.Type.ToUpperInvariant();
            if (knownTypes.Add(type)) pendingTypes.Add(type);
        }
        FlushPendingTypes();
    }

    private void FlushPendingTypes()
    {
        // While the list is open nothing changes; the DropDownClosed handler retries later.
        if (step2.TypeFilter.DroppedDown || pendingTypes.Count == 0) return;
        updatingFilterControls = true;
        try
        {
            var combo = step2.TypeFilter;
            combo.BeginUpdate();
            try
            {
                // Each batch is appended in sorted order after the items already in the combo. The
                // selection is then found again by text, and falls back to "all" when the
                // confirmed type is missing.
                foreach (var type in pendingTypes.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
                    combo.Items.Add(type);
                pendingTypes.Clear();
                int selectedIndex = 0;
                if (confirmedType.Length > 0)
                    for (int i = 1; i < combo.Items.Count; i++)
                        if (string.Equals(combo.Items[i]?.ToString(), confirmedType, StringComparison.OrdinalIgnoreCase))
                        { selectedIndex = i; break; }
                combo.SelectedIndex = selectedIndex;
            }
            finally { combo.EndUpdate(); }
        }
        finally { updatingFilterControls = false; }
    }

    /// <summary>
    /// Owner drawing replaces the system highlight with a neutral grey for the selected item.
    /// </summary>
    private void StyleFilterControls()
    {
        step2.TypeFilter.DrawMode = step2.ChanceFilter.DrawMode = DrawMode.OwnerDrawFixed;
        step2.TypeFilter.DrawItem += DrawNeutralComboItem;
        step2.ChanceFilter.DrawItem += DrawNeutralComboItem;
        step2.TypeFilter.FlatStyle = step2.ChanceFilter.FlatStyle = FlatStyle.Flat;
        step2.TypeFilter.BackColor = step2.ChanceFilter.BackColor = Color.White;
        step2.ClearFilters.FlatStyle = FlatStyle.Standard;
        step2.ClearFilters.UseVisualStyleBackColor = true;
    }

    private static void DrawNeutralComboItem(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can pass index -1, for example when the edit area has no item, so out-of-range
        // indexes draw nothing.
        if (sender is not ComboBox combo || e.Index < 0 || e.Index >= combo.Items.Count) return;
        using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0
            ? Color.FromArgb(224, 224, 224) : Color.White);
        e.Graphics.FillRectangle(brush, e.Bounds);
        TextRenderer.DrawText(e.Graphics, combo.Items[e.Index]?.ToString() ?? "", combo.Font, e.Bounds,
            Color.Black, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// found is rebuilt from allFound on every call, including every timer flush that brings new
    /// items. A file passes only if the text is in its name or displayed path (current culture,
    /// case-insensitive), its normalized type equals confirmedType, and its chance rank matches.
    /// For example, confirmedChance "3" keeps only rank 2.
    /// </summary>
    private void ApplyFilter()
    {
        if (updatingFilterControls) return;
        string text = step2.FilterText.Text.Trim();
        int chance = int.TryParse(confirmedChance, out var index) ? index : 0;
        found.Clear();
        foreach (var file in allFound)
        {
            if (text.Length > 0 && !file.SuggestedName.Contains(text, StringComparison.CurrentCultureIgnoreCase) &&
                !DisplayPath(file.OriginalPath).Contains(text, StringComparison.CurrentCultureIgnoreCase)) continue;
            var fileType = string.IsNullOrWhiteSpace(file.Type) ? L.T("NoExtension") : file.Type.ToUpperInvariant();
            if (confirmedType.Length > 0 && !fileType.Equals(confirmedType, StringComparison.OrdinalIgnoreCase)) continue;
            if (chance > 0 && ChanceRank(file) != chance - 1) continue;
            found.Add(file);
        }
        // found was rebuilt in arrival order, so the active sort has to be applied again.
        if (sortColumn > 0) ApplySort();
        // In virtual mode the grid stores no rows; RowCount sets how many rows it asks for, and
        // Invalidate makes it ask again for the visible cells.
        grid.RowCount = found.Count;
        grid.Invalidate();
        UpdateSummary();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Column order is a contract. ApplySort maps indexes 1 to 5 to sort keys, and header clicks
    /// ignore the first (Pick) and the last (Preview). Programmatic sort mode shows the glyph,
    /// while the real sorting is done on found.
    /// </summary>
    private void ConfigureGrid()
    {
        grid.EnableHeadersVisualStyles = false;
        var headerBack = Color.FromArgb(238, 238, 238);
        grid.ColumnHeadersDefaultCellStyle.BackColor = headerBack;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = headerBack;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;
        grid.TopLeftHeaderCell.Style.BackColor = headerBack;
        grid.TopLeftHeaderCell.Style.SelectionBackColor = headerBack;
        grid.DefaultCellStyle.SelectionBackColor = Theme.Accent;
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.VirtualMode = true;
        grid.AutoGenerateColumns = false;
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "", Width = 38, ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = L.T("ColFile"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 45, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Path", HeaderText = L.T("ColLocation"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 28, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = L.T("ColType"), Width = 70, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = L.T("ColSize"), Width = 90, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Chance", HeaderText = L.T("ColChance"), Width = 115, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Preview", HeaderText = "", Width = 44, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat });
        grid.CellValueNeeded += GridCellValueNeeded;
        grid.CellValuePushed += GridCellValuePushed;
        grid.ColumnHeaderMouseClick += GridColumnHeaderMouseClick;
        // Commits the checkbox at once, so CellValuePushed runs on the click and not only when the
        // cell loses focus. Mono raises no dirty state change for a checkbox click, only
        // CellContentClick after the box has toggled, so the edit is committed there as well (on
        // .NET Framework it is already committed by then).
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.CellContentClick += (_, e) => { if (e.ColumnIndex == grid.Columns["Pick"]!.Index) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Once the checkbox edit is committed, the summary and the row are refreshed.
        grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["Pick"]!.Index) { UpdateSelectionSummary(); grid.InvalidateRow(e.RowIndex); } };
        // The Preview column is excluded here because its button is handled by CellContentClick
        // below, so a double-click on the button does not open the preview twice.
        grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < found.Count && e.ColumnIndex != grid.Columns["Preview"]!.Index) await ShowPreviewAsync(found[e.RowIndex]); };
        grid.CellContentClick += async (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < found.Count && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Preview") await ShowPreviewAsync(found[e.RowIndex]); };
    }

    /// <summary>
    /// Raised for each visible cell. Values are computed from found[row] on demand, and rows
    /// outside found get no value.
    /// </summary>
    private void GridCellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= found.Count) return;
        var file = found[e.RowIndex];
        e.Value = grid.Columns[e.ColumnIndex].Name switch
        {
            "Pick" => selected.Contains(file), "Name" => file.SuggestedName, "Path" => DisplayPath(file.OriginalPath),
            "Type" => string.IsNullOrWhiteSpace(file.Type) ? "" : file.Type.ToUpperInvariant(), "Size" => FormatSize(file.Length),
            "Chance" => ChanceText(file), "Preview" => IsPreviewable(file) ? "🔍" : "", _ => null,
        };
    }

    /// <summary>
    /// A committed Pick edit is written back to selected; edits are ignored while a recovery is
    /// running. A null value counts as unchecked.
    /// </summary>
    private void GridCellValuePushed(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (isRecovering) return;
        if (e.RowIndex < 0 || e.RowIndex >= found.Count || grid.Columns[e.ColumnIndex].Name != "Pick") return;
        var file = found[e.RowIndex];
        if (Convert.ToBoolean(e.Value ?? false)) selected.Add(file); else selected.Remove(file);
        UpdateSelectionSummary();
    }

    private void GridColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Clicks on the Pick column (index 0) and the Preview column (the last) never sort.
        // Clicking the same column again flips the direction, and a new column starts ascending.
        if (e.ColumnIndex <= 0 || e.ColumnIndex >= grid.Columns.Count - 1) return;
        if (sortColumn == e.ColumnIndex) sortAscending = !sortAscending; else { sortColumn = e.ColumnIndex; sortAscending = true; }
        ApplySort();
    }

    /// <summary>
    /// The descending order negates the comparison; for example, sizes 10, 30 and 20 sort to 30, 20
    /// and 10. List.Sort is not stable, so rows with equal keys may change order between sorts.
    /// </summary>
    private void ApplySort()
    {
        if (sortColumn < 1) return;
        Comparison<FoundFile> comparison = sortColumn switch
        {
            1 => (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.SuggestedName, b.SuggestedName),
            2 => (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(DisplayPath(a.OriginalPath), DisplayPath(b.OriginalPath)),
            3 => (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Type, b.Type),
            4 => (a, b) => a.Length.CompareTo(b.Length),
            5 => (a, b) => ChanceRank(a).CompareTo(ChanceRank(b)),
            _ => (_, _) => 0,
        };
        found.Sort((a, b) => sortAscending ? comparison(a, b) : -comparison(a, b));
        foreach (DataGridViewColumn column in grid.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
        grid.Columns[sortColumn].HeaderCell.SortGlyphDirection = sortAscending ? SortOrder.Ascending : SortOrder.Descending;
        lastSort = DateTime.UtcNow;
        grid.Invalidate();
    }

    /// <summary>
    /// Lower ranks are better. Unknown and any other state share Uncertain's rank 2. The chance
    /// filter uses this rank as combo index − 1, so the combo order must match it.
    /// </summary>
    private static int ChanceRank(FoundFile f) => f.Integrity switch { IntegrityState.Verified => 0, IntegrityState.Good => 1,
        IntegrityState.Uncertain => 2, IntegrityState.Unknown => 2, IntegrityState.Damaged => 3, _ => 2 };
    internal static string ChanceText(FoundFile f) => f.Integrity switch { IntegrityState.Verified => L.T("ChanceVeryGood"),
        IntegrityState.Good => L.T("ChanceGood"), IntegrityState.Damaged => L.T("ChanceDamaged"), _ => L.T("ChanceUncertain") }; 
    /// <summary>
    /// Checking the box adds only the rows that pass the current filter, while unchecking clears
    /// every selection, hidden rows included. InvalidateColumn(0) makes the grid read the Pick
    /// cells again.
    /// </summary>
    private void SelectAllChanged()
    {
        if (isRecovering) return;
        if (selectAll.Checked) foreach (var file in found) selected.Add(file);
        else selected.Clear();
        grid.InvalidateColumn(0);
        UpdateSelectionSummary();
    }

    /// <summary>
    /// This only signals the worker. Scan's finally block clears scanCts and restores the buttons,
    /// and the button is disabled so repeated clicks do nothing.
    /// </summary>
    private void RequestStop()
    {
        var cts = scanCts;
        if (cts is null) return;
        stop.Enabled = false;
        stop.Text = L.T("Stopping");
        progressText.Text = L.T("Stopping");
        cts.Cancel();
    }

    /// <summary>
    /// Validates the source, works out folderRelative, resets all per-scan state and filters, then
    /// switches to page 1 and runs a fresh scan from the Recent phase.
    /// </summary>
    private async Task StartFromSource()
    {
        if (isRecovering) return;
        if (drives.SelectedItem is not DriveItem drive) { MessageBox.Show(L.T("SelectDriveFirst"), L.T("SelectSource")); return; }

        folderRelative = "";
        offerDeepAfterFolder = false;
        scanFolderMode = step1.FolderMode;
        if (scanFolderMode)
        {
            if (string.IsNullOrWhiteSpace(step1.SelectedFolder)) { MessageBox.Show(L.T("FolderRequired"), L.T("SelectSource")); return; }
            // Example: root "D:\" becomes "D:", and the folder "D:\Photos\Old\" becomes
            // "D:\Photos\Old". That passes the "D:\" prefix check and gives "\Photos\Old\".
            // Choosing the root itself gives "\".
            var rootPath = Path.GetFullPath(drive.Root).TrimEnd('\\');
            var fullPath = Path.GetFullPath(step1.SelectedFolder).TrimEnd('\\');
            if (!fullPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(rootPath + "\\", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(L.T("FolderWrongDrive"), L.T("SelectSource"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            folderRelative = fullPath.Length <= rootPath.Length ? "\\" : "\\" + fullPath[(rootPath.Length + 1)..].Trim('\\') + "\\";
        }

        scanDrive = drive;
        // seen is cleared too, so files found by an earlier scan can be queued again.
        allFound.Clear(); found.Clear(); selected.Clear(); seen.Clear(); knownTypes.Clear();
        pendingTypes.Clear();
        updatingFilterControls = true;
        confirmedType = ""; confirmedChance = "";
        step2.FilterText.Clear(); step2.TypeFilter.Items.Clear(); step2.TypeFilter.Items.Add(L.T("AllTypes")); step2.TypeFilter.SelectedIndex = 0; step2.ChanceFilter.SelectedIndex = 0;
        updatingFilterControls = false;
        // Results still queued from an earlier scan are dropped rather than shown.
        while (pendingFound.TryDequeue(out _)) { }
        Interlocked.Exchange(ref workerFoundCount, 0);
        Interlocked.Exchange(ref displayedBytes, 0);
        grid.RowCount = 0; sortColumn = -1; deepResumeOffset = 0;
        recentResumeRecord = 5; unreadableBytes = 0; unreadableRegions = 0;
        scanWasStopped = false;
        phase = SearchPhase.Recent;
        ResetProgress(SearchPhase.Recent);
        bar.Value = 0;
        progressText.Text = L.F("RecentStatus", 0, 0);
        step2.SearchLocationLabel.Text = L.F("SearchLocation", scanFolderMode ? step1.SelectedFolder : drive.Root);
        step2.SearchLocationLabel.Tag = scanFolderMode ? step1.SelectedFolder : drive.Root;
        searchLocationTip.SetToolTip(step2.SearchLocationLabel, (string)step2.SearchLocationLabel.Tag!);
        page = 1; ShowPage();
        // The delay returns control to the message loop, so page 1 can be laid out and painted
        // before the scan starts.
        await Task.Delay(40);
        await Scan(true);
    }

    private bool InSelectedFolder(FoundFile f) =>
        string.IsNullOrEmpty(folderRelative) || f.OriginalPath.StartsWith(folderRelative, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Switches to the whole drive and goes straight to Deep at offset 0, skipping Recent and
    /// Unformat. The folder results stay in the list and in seen.
    /// </summary>
    private async Task StartDeepAfterFolder()
    {
        if (isRecovering) return;
        offerDeepAfterFolder = false;
        scanFolderMode = false;
        folderRelative = "";
        step2.SearchLocationLabel.Text = L.F("SearchLocation", scanDrive?.Root + " (" + L.T("SearchWholeDrive") + ")");
        phase = SearchPhase.Deep;
        pausedPhase = SearchPhase.Deep;
        deepResumeOffset = 0;
        await Scan(false);
    }

    /// <summary>
    /// The worker runs the phases in order, starting from phase. Each finished phase advances phase
    /// and resets the progress snapshot. On a cancel the worker returns with phase still set to the
    /// interrupted phase. Recent resumes from recentResumeRecord, Deep from deepResumeOffset, and
    /// Unformat starts over, since it takes no position. seen stops repeats from being queued
    /// twice.
    /// </summary>
    private async Task Scan(bool fresh)
    {
        if (isRecovering) return;
        if (scanDrive is not { } drive) return;
        if (!fresh) phase = pausedPhase;
        var cts = new CancellationTokenSource();
        // A non-null scanCts is the "running" flag read by ShowPage, Back, Recover and FlushUi.
        scanCts = cts;
        scanWasStopped = false;
        ShowPage();
        // The yield lets the ShowPage changes render before the worker starts.
        await Task.Yield();
        try
        {
            await Task.Run(() =>
            {
                using var volume = new RawVolume(drive.Root, drive.Size);
                // The callback reads the phase field when it is called, so each report is tagged
                // with whichever phase is current.
                var progress = new InlineProgress<ScanProgress>(x => SetLatestProgress(phase, x));
                if (phase == SearchPhase.Recent)
                {
                    foreach (var item in FileSystemScanner.ScanDeleted(volume, drive.Format, progress, cts.Token, recentResumeRecord))
                    {
                        if (cts.IsCancellationRequested) break;
                        // Recent and Unformat results are validated on the worker thread before
                        // queueing; carved results are queued as reported.
                        if (InSelectedFolder(item)) QueueFound(ValidateFound(volume, item));
                    }
                    if (cts.IsCancellationRequested) return;
                    // A folder scan ends after Recent, because Unformat and Deep read the whole
                    // drive.
                    if (scanFolderMode) { phase = SearchPhase.Completed; return; }
                    phase = SearchPhase.Unformat; ResetProgress(SearchPhase.Unformat);
                }
                if (phase == SearchPhase.Unformat)
                {
                    foreach (var item in UnformatScanner.Scan(volume, drive.Format, progress, cts.Token))
                    {
                        if (cts.IsCancellationRequested) break;
                        QueueFound(ValidateFound(volume, item));
                    }
                    if (cts.IsCancellationRequested) return;
                    phase = SearchPhase.Deep; deepResumeOffset = 0; ResetProgress(SearchPhase.Deep);
                }
                if (phase == SearchPhase.Deep)
                {
                    foreach (var item in Carver.Scan(volume, progress, cts.Token, deepResumeOffset))
                    {
                        if (cts.IsCancellationRequested) break;
                        QueueFound(item);
                    }
                    if (cts.IsCancellationRequested) return;
                    phase = SearchPhase.Completed;
                }
                // The read-error totals are taken only when the worker reaches this point, which
                // is not the case after a cancel or a folder-mode return.
                unreadableBytes = volume.UnreadableBytes;
                unreadableRegions = volume.UnreadableRegions;
            }, CancellationToken.None);
            // Drains up to 10,000 queued results at once, so the final counts and status reflect
            // what the worker found.
            FlushUi(10_000);
            if (cts.IsCancellationRequested)
            {
                scanWasStopped = true;
                pausedPhase = phase;
                progressText.Text = PausedStatus();
            }
            else if (scanFolderMode && !string.IsNullOrEmpty(folderRelative))
            {
                offerDeepAfterFolder = true;
                scanWasStopped = false;
                progressText.Text = L.T("DeepOffer");
                bar.Value = 100;
            }
            else
            {
                // Setting the offset to the drive size marks the deep search as finished.
                deepResumeOffset = drive.Size;
                progressText.Text = unreadableRegions > 0
                    ? L.F("CompletedWithReadErrors", unreadableRegions, FormatSize(unreadableBytes))
                    : L.T("Completed");
                bar.Value = 100;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            FlushUi(10_000);
            scanWasStopped = true; pausedPhase = phase; progressText.Text = PausedStatus();
        }
        catch (Exception ex)
        {
            // A failure is treated like a pause, so Resume retries the phase that failed. The status
            // is set after the message box, while which the timer still shows the scan's progress.
            scanWasStopped = true; pausedPhase = phase; MessageBox.Show(ex.Message, L.T("FailedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error); progressText.Text = L.T("Failed");
        }
        finally
        {
            // scanCts is cleared only if it still refers to this run's source; the final ShowPage
            // then restores the buttons for the idle state.
            if (ReferenceEquals(scanCts, cts)) scanCts = null;
            cts.Dispose(); FlushUi(10_000); ShowPage();
        }
    }

    /// <summary>
    /// Runs on the scan thread. The snapshot is stored under the lock, and the resume positions use
    /// Interlocked so their 64-bit writes are atomic. A Recent report at position 3 stores record
    /// 5.
    /// </summary>
    private void SetLatestProgress(SearchPhase p, ScanProgress x)
    {
        lock (progressGate)
        {
            latestProgress = x;
            latestProgressPhase = p;
            hasProgress = true;
        }
        if (p == SearchPhase.Deep)
            Interlocked.Exchange(ref deepResumeOffset, x.Position);
        else if (p == SearchPhase.Recent)
            Interlocked.Exchange(ref recentResumeRecord, Math.Max(5, x.Position));
    }

    private void ClearLatestProgress()
    {
        lock (progressGate) hasProgress = false;
    }

    /// <summary>
    /// Puts the snapshot at position 0, with the drive size as total and the phase label, so the UI
    /// shows the new phase at 0% before its first report.
    /// </summary>
    private void ResetProgress(SearchPhase p)
    {
        lock (progressGate)
        {
            latestProgress = new ScanProgress(0, scanDrive?.Size ?? 0, 0,
                p == SearchPhase.Deep ? L.T("DeepPhase") : p == SearchPhase.Unformat ? L.T("UnformatPhase") : L.T("RecentPhase"));
            latestProgressPhase = p;
            hasProgress = true;
        }
    }

    /// <summary>
    /// A paused Deep search shows the byte position and total; other phases show only the
    /// percentage and count.
    /// </summary>
    private string PausedStatus()
    {
        ScanProgress x;
        SearchPhase p;
        lock (progressGate) { x = latestProgress; p = latestProgressPhase; }
        var foundCount = Interlocked.Read(ref workerFoundCount);
        return p == SearchPhase.Deep
            ? L.F("PausedDeepStatus", x.Percent, FormatSize(x.Position), FormatSize(x.Total), foundCount)
            : L.F("PausedMetadataStatus", x.Percent, foundCount);
    }

    /// <summary>
    /// Runs on the scan thread. TryAdd returns false for a key already in seen, so a repeat is
    /// neither queued nor counted.
    /// </summary>
    private void QueueFound(FoundFile f)
    {
        if (!seen.TryAdd((f.Offset, f.Length, f.SuggestedName), 0)) return;
        pendingFound.Enqueue(f);
        Interlocked.Increment(ref workerFoundCount);
    }

    /// <summary>
    /// Runs on the UI thread. Each call moves at most maxItems queued results, and the timer's
    /// default of 2,500 keeps each tick short. For example, 6,000 queued items move as 2,500, 2,500
    /// and 1,000 over three ticks.
    /// </summary>
    private void FlushUi(int maxItems = 2500)
    {
        if (IsDisposed || Disposing) return;
        int added = 0;
        var batch = new List<FoundFile>();
        while (added < maxItems && pendingFound.TryDequeue(out var item))
        { allFound.Add(item); batch.Add(item); displayedBytes += Math.Max(0, item.Length); added++; }
        if (added > 0) { RefreshTypeFilter(batch); ApplyFilter(); }
        ScanProgress p; SearchPhase progressPhase; bool have;
        lock (progressGate) { have = hasProgress; p = latestProgress; progressPhase = latestProgressPhase; }
        // The progress text is rewritten only while a scan is running; after it ends, Scan sets
        // the final text.
        if (scanCts is not null && have)
        {
            bar.Value = Math.Clamp(p.Percent, 0, 100);
            var foundCount = Interlocked.Read(ref workerFoundCount);
            progressText.Text = progressPhase switch
            {
                SearchPhase.Recent => L.F("RecentStatus", p.Percent, foundCount),
                SearchPhase.Unformat => L.F("UnformatStatus", p.Percent, foundCount),
                SearchPhase.Deep => L.F("DeepStatus", scanDrive?.Root ?? "", FormatSize(p.Position), FormatSize(p.Total), p.Percent, foundCount),
                _ => progressText.Text,
            };
        }
    }

    /// <summary>
    /// Returns a copy carrying the validator's state and the matching status text, using the same
    /// labels as ChanceText.
    /// </summary>
    private static FoundFile ValidateFound(RawVolume v, FoundFile f)
    {
        var state = FileValidator.Validate(v, f);
        return f with { Integrity = state, Status = state switch { IntegrityState.Verified => L.T("ChanceVeryGood"), IntegrityState.Good => L.T("ChanceGood"), IntegrityState.Damaged => L.T("ChanceDamaged"), _ => L.T("ChanceUncertain") } };
    }

    /// <summary>
    /// The filtered summary is used whenever the view is narrowed or any filter is set, even if
    /// every file still matches.
    /// </summary>
    private void UpdateSummary()
    {
        if (allFound.Count == 0) { resultSummary.Text = L.T("NoneFound"); return; }
        if (found.Count != allFound.Count || step2.FilterText.TextLength > 0 || confirmedType.Length > 0 || confirmedChance.Length > 0)
        { resultSummary.Text = CountFormat("FilteredSummary", allFound.Count, found.Count, allFound.Count); return; }
        resultSummary.Text = CountFormat("SummarySimple", allFound.Count, allFound.Count, FormatSize(displayedBytes));
    }

    private List<FoundFile> CheckedFiles() => selected.ToList();

    private void UpdateSelectionSummary()
    {
        // Counts and sums every selected file, including files hidden by the current filter.
        var checkedFiles = selected.ToList();
        selectedSummary.Text = checkedFiles.Count == 0 ? L.T("SelectedNone") : CountFormat("SelectedSummary", checkedFiles.Count, checkedFiles.Count, FormatSize(checkedFiles.Sum(x => x.Length)));
        recover.Text = checkedFiles.Count == 0 ? L.T("Recover") : RecoverButtonText(checkedFiles.Count);
        recover.Enabled = page == 1 && scanCts is null && !isRecovering && checkedFiles.Count > 0;
    }

    /// <summary>
    /// Chooses a resource key suffix by the plural rules of the UI language. In Russian or
    /// Ukrainian, 21 gives "One", 22 gives "Few", and 12 or 25 give "". In Polish only 1 is "One".
    /// In Czech and Slovak, 2 to 4 are "Few". Other languages only use "One" for 1.
    /// </summary>
    private static string CountSuffix(int count)
    {
        var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        int lastDigit = count % 10, lastTwoDigits = count % 100;
        if (language is "ru" or "uk")
        {
            if (lastDigit == 1 && lastTwoDigits != 11) return "One";
            if (lastDigit is >= 2 and <= 4 && lastTwoDigits is < 12 or > 14) return "Few";
            return "";
        }
        if (language == "pl")
        {
            if (count == 1) return "One";
            if (lastDigit is >= 2 and <= 4 && lastTwoDigits is < 12 or > 14) return "Few";
            return "";
        }
        if (language is "cs" or "sk") return count == 1 ? "One" : count is >= 2 and <= 4 ? "Few" : "";
        return count == 1 ? "One" : "";
    }

    /// <summary>
    /// The count picks the key and args fills it, so the count can appear anywhere in the text. For
    /// example, SelectedSummary with 3 in Russian uses SelectedSummaryFew.
    /// </summary>
    private static string CountFormat(string baseKey, int count, params object?[] args)
        => L.F(baseKey + CountSuffix(count), args);

    private static string RecoverButtonText(int count) => count > 0 ? CountFormat("RecoverCount", count, count) : L.T("Recover");

    /// <summary>
    /// The loadingDrives flag stops overlapping refreshes. Drives are probed on a pool thread, so
    /// the UI stays responsive. Drives that are not ready are skipped, and a drive whose probe
    /// throws is logged and skipped. The previously selected root is selected again if it is still
    /// listed; otherwise the first drive is.
    /// </summary>
    private async Task LoadDrivesAsync()
    {
        if (loadingDrives || IsDisposed || Disposing) return;
        loadingDrives = true;
        var old = (drives.SelectedItem as DriveItem)?.Root;
        step1.Enabled = false; UpdateSourceNavigation();
        try
        {
            var list = await Task.Run(() =>
            {
                var result = new List<DriveItem>();
                StartupLog.Write("Drive enumeration started");
                foreach (var d in DriveInfo.GetDrives())
                {
                    StartupLog.Write("Probing drive " + d.Name);
                    try
                    {
                        if (d.IsReady) result.Add(new DriveItem(d.RootDirectory.FullName, d.VolumeLabel, d.DriveFormat, d.TotalSize, d.AvailableFreeSpace));
                        StartupLog.Write("Drive probe completed: " + d.Name);
                    }
                    catch (Exception ex) { StartupLog.Error("Drive probe " + d.Name, ex); }
                }
                StartupLog.Write($"Drive enumeration completed; ready drives={result.Count}");
                return result;
            });
            // The form may have closed while the drives were being probed.
            if (IsDisposed || Disposing) return;
            drives.BeginUpdate();
            try
            {
                drives.Items.Clear();
                foreach (var d in list) drives.Items.Add(d);
                if (drives.Items.Count > 0)
                {
                    var index = 0;
                    for (var i = 0; i < drives.Items.Count; i++)
                        if (((DriveItem)drives.Items[i]).Root == old) index = i;
                    drives.SelectedIndex = index;
                }
                step1.ResyncFolder();
            }
            finally
            {
                drives.EndUpdate();
            }
            StartupLog.Write("Drive list displayed");
        }
        catch (Exception ex)
        {
            StartupLog.Error("Drive enumeration or display", ex);
        }
        finally { loadingDrives = false; if (!IsDisposed && !Disposing) { step1.Enabled = true; UpdateSourceNavigation(); } }
    }

    /// <summary>
    /// Decides by the type text alone, ignoring case.
    /// </summary>
    private static bool IsPreviewable(FoundFile f) => f.Type.Equals("jpg", StringComparison.OrdinalIgnoreCase) ||
        f.Type.Equals("jpeg", StringComparison.OrdinalIgnoreCase) || f.Type.Equals("png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects empty files and files over 256 MiB. The bitmap loads on a pool thread with a
    /// 6-second limit, and all decode failures end in the same "unavailable" message. The bitmap is
    /// disposed once the preview dialog closes.
    /// </summary>
    private async Task ShowPreviewAsync(FoundFile? f)
    {
        if (f is null || !IsPreviewable(f) || scanDrive is not { } drive) return;
        if (f.Length <= 0 || f.Length > 256 * 1024 * 1024)
        {
            MessageBox.Show(L.T("PreviewTooLarge"), L.T("PreviewTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Bitmap? bitmap = null;
        try
        {
            UseWaitCursor = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            var loadTask = Task.Run(() => LoadPreviewBitmap(drive, f));
            var completed = await Task.WhenAny(loadTask, Task.Delay(TimeSpan.FromSeconds(6)));
            if (completed != loadTask)
            {
                // After a timeout the load keeps running, so this continuation disposes the bitmap
                // if one arrives later.
                loadTask.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); },
                    TaskScheduler.Default);
                MessageBox.Show(L.T("PreviewUnavailable"), L.T("PreviewTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bitmap = await loadTask;
            if (bitmap is null)
            {
                MessageBox.Show(L.T("PreviewUnavailable"), L.T("PreviewTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or OutOfMemoryException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            MessageBox.Show(L.T("PreviewUnavailable"), L.T("PreviewTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        finally { UseWaitCursor = false; System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default; grid.Cursor = System.Windows.Forms.Cursors.Default; }
        using (bitmap) { using var form = new PreviewForm(f, bitmap); form.ShowDialog(this); }
    }

    /// <summary>
    /// Opens its own volume and copies the file into memory, following its runs when it has any and
    /// a single contiguous range otherwise. The image is decoded with data validation, and sizes of
    /// 0 or over 32,768 pixels are refused. It is then redrawn into a new premultiplied 32-bit
    /// bitmap, which stays valid after the memory stream is disposed. Read and decode failures
    /// return null.
    /// </summary>
    private static Bitmap? LoadPreviewBitmap(DriveItem drive, FoundFile f)
    {
        try
        {
            using var volume = new RawVolume(drive.Root, drive.Size);
            using var ms = new MemoryStream();
            if (f.Runs is { Count: > 0 })
                volume.CopyRuns(f.Runs, f.Length, ms, CancellationToken.None);
            else
                volume.CopyRange(f.Offset, f.Length, ms, CancellationToken.None);
            if (ms.Length == 0) return null;
            ms.Position = 0;
            using var original = Image.FromStream(ms, true, true);
            if (original.Width <= 0 || original.Height <= 0 || original.Width > 32768 || original.Height > 32768)
                return null;
            var copy = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                using var graphics = Graphics.FromImage(copy);
                graphics.DrawImage(original, new Rectangle(0, 0, copy.Width, copy.Height));
                return copy;
            }
            catch
            {
                copy.Dispose();
                return null;
            }
        }
        catch (ArgumentException) { return null; }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
        catch (IOException) { return null; }
        catch (OutOfMemoryException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A destination on the scanned drive is refused by comparing path roots, so "D:\Out" with root
    /// "D:\" is rejected. Filters, the selection and navigation stay locked while the pool thread
    /// copies each file to a unique name. An exception stops the remaining copies, shows a message
    /// and leaves the wizard on page 1.
    /// </summary>
    private async Task Recover()
    {
        if (isRecovering || scanCts is not null || scanDrive is not { } drive) return;
        var items = CheckedFiles(); if (items.Count == 0) return;
        using var dlg = new FolderBrowserDialog { Description = L.T("ChooseDestination") };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        if (string.Equals(Path.GetPathRoot(dlg.SelectedPath), drive.Root, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(L.T("DifferentDrive"), L.T("DifferentDriveTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        isRecovering = true;
        recover.Enabled = false; back.Enabled = false; resume.Enabled = false;
        step2.FilterText.Enabled = step2.TypeFilter.Enabled = step2.ChanceFilter.Enabled = step2.ClearFilters.Enabled = false;
        selectAll.Enabled = false; grid.Enabled = false;
        try
        {
            await Task.Run(() =>
            {
                using var v = new RawVolume(drive.Root, drive.Size);
                foreach (var f in items)
                {
                    // CreateNew fails instead of overwriting if the chosen name appears between
                    // the check and the open.
                    using var output = new FileStream(UniquePath(dlg.SelectedPath, f.SuggestedName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    if (f.Runs is { Count: > 0 })
                        v.CopyRuns(f.Runs, f.Length, output, CancellationToken.None);
                    else
                        v.CopyRange(f.Offset, f.Length, output, CancellationToken.None);
                }
            });
            // Only a copy that finishes every file moves the wizard to the finished page.
            recoveredCount = items.Count; lastRecoveryFolder = dlg.SelectedPath; page = 2; ShowPage();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, L.T("RecoveryFailedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally
        {
            isRecovering = false;
            back.Enabled = true; resume.Enabled = true;
            step2.FilterText.Enabled = step2.TypeFilter.Enabled = step2.ChanceFilter.Enabled = step2.ClearFilters.Enabled = true;
            selectAll.Enabled = true; grid.Enabled = true;
            UpdateSelectionSummary();
        }
    }

    /// <summary>
    /// Prefixes the scanned drive's root: with root "D:\", "\Photos\a.jpg" becomes
    /// "D:\Photos\a.jpg". A path without a leading backslash gets one.
    /// </summary>
    private string DisplayPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var root = scanDrive?.Root ?? "";
        if (string.IsNullOrWhiteSpace(root)) return path;
        var rootPath = root.TrimEnd('\\');
        return rootPath + (path.StartsWith("\\") ? path : "\\" + path);
    }

    private void ShowAbout()
    {
        using var form = new AboutForm(VersionText);
        form.ShowDialog(this);
    }

    /// <summary>
    /// UseShellExecute makes the system open the address with its default handler.
    /// </summary>
    private static void OpenUrl(string u) => Process.Start(new ProcessStartInfo(u) { UseShellExecute = true });
    /// <summary>
    /// If "a.jpg" exists it tries "a (1).jpg", then "a (2).jpg", and so on until a name is free.
    /// </summary>
    private static string UniquePath(string d, string n) { var path = Path.Combine(d, n); if (!File.Exists(path)) return path; var b = Path.GetFileNameWithoutExtension(n); var e = Path.GetExtension(n); int i = 1; while (File.Exists(path = Path.Combine(d, $"{b} ({i}){e}"))) i++; return path; }
    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB, keeping at most one
    /// decimal: 1536 gives "1.5 KB", 1048576 gives "1 MB", and zero or less gives "0 B".
    /// </summary>
    private static string FormatSize(long b) { if (b <= 0) return "0 B"; string[] units = { "B", "KB", "MB", "GB", "TB" }; double size = b; int i = 0; while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; } return $"{size:0.#} {units[i]}"; }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the fixed layout. Docking goes from the last-added control to the first, so the
    /// header takes the top, then nav and safety stack at the bottom, and pageHost, added first,
    /// fills what is left.
    /// </summary>
    private void InitializeComponent()
    {
        header = new System.Windows.Forms.TableLayoutPanel();
        logo = new System.Windows.Forms.PictureBox();
        about = new System.Windows.Forms.LinkLabel();
        pageHost = new System.Windows.Forms.Panel();
        safety = new System.Windows.Forms.Label();
        nav = new System.Windows.Forms.TableLayoutPanel();
        navButtons = new System.Windows.Forms.FlowLayoutPanel();
        back = new System.Windows.Forms.Button();
        next = new System.Windows.Forms.Button();
        stop = new System.Windows.Forms.Button();
        resume = new System.Windows.Forms.Button();
        recover = new System.Windows.Forms.Button();
        header.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(logo)).BeginInit();
        nav.SuspendLayout();
        navButtons.SuspendLayout();
        SuspendLayout();
        // 
        // header
        // 
        header.BackColor = System.Drawing.Color.White;
        header.ColumnCount = 2;
        header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        header.Controls.Add(logo, 0, 0);
        header.Controls.Add(about, 1, 0);
        header.Dock = System.Windows.Forms.DockStyle.Top;
        header.Height = 136;
        header.Margin = new System.Windows.Forms.Padding(0);
        header.Name = "header";
        header.Padding = new System.Windows.Forms.Padding(44, 14, 44, 14);
        // 
        // logo
        // 
        logo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
        logo.Margin = new System.Windows.Forms.Padding(0);
        logo.Name = "logo";
        logo.Size = new System.Drawing.Size(400, 100);
        logo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        // 
        // about
        // 
        about.ActiveLinkColor = System.Drawing.Color.FromArgb(84, 0, 168);
        about.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        about.AutoSize = true;
        about.LinkColor = System.Drawing.Color.FromArgb(55, 55, 55);
        about.Margin = new System.Windows.Forms.Padding(16, 8, 0, 0);
        about.Name = "about";
        about.VisitedLinkColor = System.Drawing.Color.FromArgb(55, 55, 55);
        // 
        // pageHost
        // 
        pageHost.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        pageHost.Dock = System.Windows.Forms.DockStyle.Fill;
        pageHost.Name = "pageHost";
        // 
        // safety
        // 
        safety.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        safety.Dock = System.Windows.Forms.DockStyle.Bottom;
        safety.ForeColor = System.Drawing.Color.FromArgb(31, 122, 74);
        safety.Height = 42;
        safety.Name = "safety";
        safety.Padding = new System.Windows.Forms.Padding(44, 8, 44, 0);
        // 
        // nav
        // 
        nav.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        nav.ColumnCount = 2;
        nav.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        nav.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        nav.Controls.Add(navButtons, 1, 0);
        nav.Dock = System.Windows.Forms.DockStyle.Bottom;
        nav.Height = 68;
        nav.Name = "nav";
        nav.Padding = new System.Windows.Forms.Padding(44, 8, 44, 18);
        // 
        // navButtons
        // 
        navButtons.AutoSize = true;
        navButtons.Controls.Add(recover);
        navButtons.Controls.Add(stop);
        navButtons.Controls.Add(resume);
        navButtons.Controls.Add(next);
        navButtons.Controls.Add(back);
        navButtons.Dock = System.Windows.Forms.DockStyle.Fill;
        navButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        navButtons.Margin = new System.Windows.Forms.Padding(0);
        navButtons.Name = "navButtons";
        navButtons.WrapContents = false;
        // 
        // back
        // 
        back.AutoSize = true;
        back.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        back.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        back.MinimumSize = new System.Drawing.Size(100, 36);
        back.Name = "back";
        back.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        // 
        // next
        // 
        next.AutoSize = true;
        next.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        next.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        next.MinimumSize = new System.Drawing.Size(100, 36);
        next.Name = "next";
        next.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        // 
        // stop
        // 
        stop.AutoSize = true;
        stop.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        stop.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        stop.MinimumSize = new System.Drawing.Size(100, 36);
        stop.Name = "stop";
        stop.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        // 
        // resume
        // 
        resume.AutoSize = true;
        resume.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        resume.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        resume.MinimumSize = new System.Drawing.Size(100, 36);
        resume.Name = "resume";
        resume.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        // 
        // recover
        // 
        recover.AutoSize = true;
        recover.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        recover.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
        recover.MinimumSize = new System.Drawing.Size(100, 36);
        recover.Name = "recover";
        recover.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        // 
        // MainForm
        // 
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        ClientSize = new System.Drawing.Size(940, 700);
        Controls.Add(pageHost);
        Controls.Add(safety);
        Controls.Add(nav);
        Controls.Add(header);
        Font = new System.Drawing.Font("Segoe UI", 9F);
        MinimumSize = new System.Drawing.Size(860, 620);
        Name = "MainForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        header.ResumeLayout(false);
        header.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(logo)).EndInit();
        nav.ResumeLayout(false);
        nav.PerformLayout();
        navButtons.ResumeLayout(false);
        navButtons.PerformLayout();
        ResumeLayout(false);

    }
}
