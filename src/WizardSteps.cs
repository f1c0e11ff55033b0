/*
 * Defines the three pages of a wizard as UserControls, plus a shared Theme palette. Step1Control
 * lets the user pick a drive and then either the whole drive or one folder on it. Step2Control
 * lays out a title, progress bar, summaries, filters and a grid, which the hosting form fills
 * through public accessors. Step3Control shows a summary text and a donate button. Each control
 * creates its children in InitializeComponent and only then sets their text in ApplyText, which
 * writes into those children.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace Undelete4Free;
#region Step1Control

public class Step1Control : UserControl
{
    // Public accessors for MainForm to wire up
    public ComboBox DriveCombo => driveCombo;
    public Button RefreshButton => refreshButton;
    public event EventHandler? SourceStateChanged;
    /// <summary>
    /// True only when the selected item is a DriveItem, so an empty list or no selection gives
    /// false.
    /// </summary>
    public bool CanStart => driveCombo.SelectedItem is DriveItem;
    public bool FolderMode => oneFolder.Checked;
    /// <summary>
    /// Returns the box text in either mode, because disabling the box in whole-drive mode does not
    /// clear it; it is meaningful only together with FolderMode.
    /// </summary>
    public string SelectedFolder => folderText.Text;

    public Step1Control()
    {
        InitializeComponent();
        ApplyText();
        // ResyncFolder runs before SourceStateChanged is raised, so listeners already see the
        // folder cleared when it lies off the newly chosen drive.
        driveCombo.SelectedIndexChanged += (_, _) => { ResyncFolder(); SourceStateChanged?.Invoke(this, EventArgs.Empty); };
        // The two radio buttons change together, so one handler covers both.
        oneFolder.CheckedChanged += (_, _) =>
        {
            folderText.Enabled = browseButton.Enabled = oneFolder.Checked;
            SourceStateChanged?.Invoke(this, EventArgs.Empty);
        };
        browseButton.Click += (_, _) => Browse();
    }

    /// <summary>
    /// Clears a folder that does not lie on the chosen drive, with the same test as
    /// MainForm.StartFromSource. With no drive chosen (as while the list is refilled) it is kept.
    /// </summary>
    public void ResyncFolder()
    {
        // A blank folder box or no drive selection leaves the text untouched.
        if (driveCombo.SelectedItem is not DriveItem drive || string.IsNullOrWhiteSpace(folderText.Text)) return;
        // Both paths are made full and stripped of trailing backslashes, so the root compares
        // equal to itself. For a root of D:\ and a folder of E:\Photos, rootPath is D: and
        // E:\Photos neither equals D: nor starts with D:\, so the box is cleared. A folder of
        // d:\photos\ is kept, because case is ignored.
        var rootPath = Path.GetFullPath(drive.Root).TrimEnd('\\');
        var fullPath = Path.GetFullPath(folderText.Text).TrimEnd('\\');
        // The appended backslash lets only whole path segments match, so a root of C:\Data does
        // not accept C:\Database.
        if (!fullPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(rootPath + "\\", StringComparison.OrdinalIgnoreCase))
            folderText.Clear();
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog();
        if (driveCombo.SelectedItem is DriveItem drive) dialog.SelectedPath = drive.Root;
        // FindForm makes the containing form the dialog's owner. Only an OK result replaces the
        // box text; Cancel leaves it unchanged.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) folderText.Text = dialog.SelectedPath;
    }

    private void ApplyText()
    {
        titleLabel.Text = L.T("SelectSource");
        stepLabel.Text = L.F("Step", 1);
        driveLabel.Text = L.T("DriveLabel");
        refreshButton.Text = L.T("Refresh");
        wholeDrive.Text = L.T("WholeDrive");
        oneFolder.Text = L.T("OneFolder");
        browseButton.Text = L.T("Browse");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer code

    private System.ComponentModel.IContainer components = null;

    internal TableLayoutPanel root;
    internal TableLayoutPanel driveRow;
    internal TableLayoutPanel folderRow;
    internal Label titleLabel;
    internal Label stepLabel;
    internal Label driveLabel;
    internal ComboBox driveCombo;
    internal Button refreshButton;
    internal RadioButton wholeDrive;
    internal RadioButton oneFolder;
    internal TextBox folderText;
    internal Button browseButton;

    /// <summary>
    /// Layout stays suspended while every child is configured and placed, then resumes once at the
    /// end. root has seven rows: a 52 px title row, an auto-sized label, a 40 px drive row, two
    /// auto-sized radio rows, a 40 px folder row and a final 100 percent row that takes the spare
    /// height.
    /// </summary>
    private void InitializeComponent()
    {
        root = new System.Windows.Forms.TableLayoutPanel();
        driveRow = new System.Windows.Forms.TableLayoutPanel();
        folderRow = new System.Windows.Forms.TableLayoutPanel();
        titleLabel = new System.Windows.Forms.Label();
        stepLabel = new System.Windows.Forms.Label();
        driveLabel = new System.Windows.Forms.Label();
        driveCombo = new System.Windows.Forms.ComboBox();
        refreshButton = new System.Windows.Forms.Button();
        wholeDrive = new System.Windows.Forms.RadioButton();
        oneFolder = new System.Windows.Forms.RadioButton();
        folderText = new System.Windows.Forms.TextBox();
        browseButton = new System.Windows.Forms.Button();
        root.SuspendLayout();
        driveRow.SuspendLayout();
        folderRow.SuspendLayout();
        SuspendLayout();
        // root
        root.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        root.ColumnCount = 2;
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        root.Dock = System.Windows.Forms.DockStyle.Fill;
        root.Name = "root";
        root.Padding = new System.Windows.Forms.Padding(42, 20, 44, 20);
        root.RowCount = 7;
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        // titleLabel
        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
        titleLabel.Margin = new System.Windows.Forms.Padding(0);
        titleLabel.Name = "titleLabel";
        // stepLabel
        stepLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        stepLabel.AutoSize = true;
        stepLabel.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
        stepLabel.Margin = new System.Windows.Forms.Padding(16, 5, 0, 0);
        stepLabel.Name = "stepLabel";
        // driveLabel
        driveLabel.AutoSize = true;
        driveLabel.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        driveLabel.Margin = new System.Windows.Forms.Padding(2, 0, 0, 4);
        driveLabel.Name = "driveLabel";
        // driveRow: drive list + Refresh
        driveRow.ColumnCount = 2;
        driveRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        driveRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 110F));
        driveRow.Controls.Add(driveCombo, 0, 0);
        driveRow.Controls.Add(refreshButton, 1, 0);
        driveRow.Dock = System.Windows.Forms.DockStyle.Fill;
        driveRow.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        driveCombo.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        driveCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        driveCombo.Font = new System.Drawing.Font("Segoe UI", 10F);
        driveCombo.Margin = new Padding(0, 3, 8, 3);
        driveCombo.Name = "driveCombo";
        refreshButton.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        refreshButton.Height = 27;
        refreshButton.Margin = new Padding(0, 3, 0, 3);
        refreshButton.Name = "refreshButton";
        refreshButton.UseVisualStyleBackColor = true;
        // wholeDrive / oneFolder
        wholeDrive.AutoSize = true;
        wholeDrive.Checked = true;
        wholeDrive.Font = new System.Drawing.Font("Segoe UI", 10F);
        wholeDrive.Margin = new System.Windows.Forms.Padding(2, 16, 0, 0);
        wholeDrive.Name = "wholeDrive";
        oneFolder.AutoSize = true;
        oneFolder.Font = new System.Drawing.Font("Segoe UI", 10F);
        oneFolder.Margin = new System.Windows.Forms.Padding(2, 6, 0, 0);
        oneFolder.Name = "oneFolder";
        // folderRow: folder box + Browse, enabled only in folder mode
        folderRow.ColumnCount = 2;
        folderRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        folderRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 110F));
        folderRow.Controls.Add(folderText, 0, 0);
        folderRow.Controls.Add(browseButton, 1, 0);
        folderRow.Dock = System.Windows.Forms.DockStyle.Fill;
        folderRow.Margin = new System.Windows.Forms.Padding(22, 0, 0, 0);
        folderText.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        folderText.Enabled = false;
        folderText.Font = new System.Drawing.Font("Segoe UI", 10F);
        folderText.Margin = new Padding(0, 3, 8, 3);
        folderText.Name = "folderText";
        browseButton.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        browseButton.Enabled = false;
        browseButton.Height = 27;
        browseButton.Margin = new Padding(0, 3, 0, 3);
        browseButton.Name = "browseButton";
        browseButton.UseVisualStyleBackColor = true;
        root.Controls.Add(titleLabel, 0, 0);
        root.Controls.Add(stepLabel, 1, 0);
        root.Controls.Add(driveLabel, 0, 1);
        root.Controls.Add(driveRow, 0, 2);
        root.Controls.Add(wholeDrive, 0, 3);
        root.Controls.Add(oneFolder, 0, 4);
        root.Controls.Add(folderRow, 0, 5);
        root.SetColumnSpan(driveLabel, 2);
        root.SetColumnSpan(driveRow, 2);
        root.SetColumnSpan(wholeDrive, 2);
        root.SetColumnSpan(oneFolder, 2);
        root.SetColumnSpan(folderRow, 2);
        Controls.Add(root);
        Name = "Step1Control";
        Size = new System.Drawing.Size(940, 420);
        root.ResumeLayout(false);
        root.PerformLayout();
        driveRow.ResumeLayout(false);
        driveRow.PerformLayout();
        folderRow.ResumeLayout(false);
        folderRow.PerformLayout();
        ResumeLayout(false);
    }
    #endregion
}
#endregion
#region Step2Control

/// <summary>
/// Does nothing beyond sizing and painting its filter borders; progress, summaries, grid contents
/// and filtering are all driven from outside through the public accessors.
/// </summary>
public class Step2Control : UserControl
{
    // Public accessors for MainForm to wire up
    public Label TitleLabel => titleLabel;
    public Label StepLabel => stepLabel;
    public AccentProgressBar ProgressBar => progressBar;
    public Label ProgressLabel => progressLabel;
    public Label ResultSummary => resultSummary;
    public Label SelectedSummary => selectedSummary;
    public CheckBox SelectAll => selectAll;
    public DataGridView Grid => grid;
    public Label SearchLocationLabel => searchLocationLabel;
    public Step2Control()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it writes into controls that method creates.
        ApplyText();
    }

    private void ApplyText()
    {
        stepLabel.Text = L.F("Step", 2);
        chooseLabel.Text = L.T("ChooseFilesLabel");
        selectAll.Text = L.T("SelectAll");
        filterText.PlaceholderText = L.T("FilterPlaceholder");
        clearFilters.Text = L.T("ClearFilters");
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer code

    private System.ComponentModel.IContainer components = null;

    internal TableLayoutPanel root;
    internal TableLayoutPanel chooseRow;
    internal TableLayoutPanel filterRow;
    internal Label titleLabel;
    internal Label stepLabel;
    internal Label searchLocationLabel;
    internal Label progressLabel;
    internal Label resultSummary;
    internal Label chooseLabel;
    internal Label selectedSummary;
    internal AccentProgressBar progressBar;
    internal CheckBox selectAll;
    internal DataGridView grid;
    internal Panel filterTextBorder;
    internal TextBox filterText;
    internal ComboBox typeFilter;
    internal ComboBox chanceFilter;
    internal Button clearFilters;

    /// <summary>
    /// root has ten rows. Fixed heights of 45, 25, 18, 48, 28, 32 and 34 px sit above the grid,
    /// whose 100 percent row takes all remaining height. Below the grid come a 28 px row for the
    /// selection summary and a final 0 px row. The filter box's Resize handler keeps it 5 px from
    /// the left, 9 px narrower than its panel and vertically centred, but never narrower than 1 px
    /// or closer than 1 px to the top.
    /// </summary>
    private void InitializeComponent()
    {
        root = new System.Windows.Forms.TableLayoutPanel();
        chooseRow = new TableLayoutPanel();
        filterRow = new TableLayoutPanel();
        titleLabel = new System.Windows.Forms.Label();
        stepLabel = new System.Windows.Forms.Label();
        searchLocationLabel = new System.Windows.Forms.Label();
        progressLabel = new System.Windows.Forms.Label();
        resultSummary = new System.Windows.Forms.Label();
        chooseLabel = new System.Windows.Forms.Label();
        selectedSummary = new System.Windows.Forms.Label();
        progressBar = new AccentProgressBar();
        selectAll = new System.Windows.Forms.CheckBox();
        grid = new System.Windows.Forms.DataGridView();

        filterTextBorder = new System.Windows.Forms.Panel();
        filterText = new System.Windows.Forms.TextBox();
        typeFilter = new System.Windows.Forms.ComboBox();
        chanceFilter = new System.Windows.Forms.ComboBox();
        clearFilters = new System.Windows.Forms.Button();
        root.SuspendLayout();
        chooseRow.SuspendLayout();
        filterRow.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        SuspendLayout();
        // root
        root.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        root.ColumnCount = 2;
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        root.Dock = System.Windows.Forms.DockStyle.Fill;
        root.Padding = new System.Windows.Forms.Padding(42, 20, 44, 4);
        root.RowCount = 10;
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 45F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 18F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0F));
        // titleLabel
        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
        titleLabel.Margin = new System.Windows.Forms.Padding(0);
        titleLabel.Name = "titleLabel";
        // stepLabel
        stepLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        stepLabel.AutoSize = true;
        stepLabel.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
        stepLabel.Margin = new System.Windows.Forms.Padding(16, 5, 0, 0);
        stepLabel.Name = "stepLabel";
        // searchLocationLabel
        searchLocationLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        searchLocationLabel.AutoEllipsis = true;
        searchLocationLabel.Font = new System.Drawing.Font("Segoe UI", 9F);
        searchLocationLabel.Margin = new System.Windows.Forms.Padding(4, 2, 0, 0);
        searchLocationLabel.Name = "searchLocationLabel";
        // progressBar (accent purple)
        progressBar.Dock = System.Windows.Forms.DockStyle.Fill;
        progressBar.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        progressBar.Name = "progressBar";
        // progressLabel
        progressLabel.AutoEllipsis = false;
        progressLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        progressLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
        progressLabel.Margin = new System.Windows.Forms.Padding(2, 6, 0, 0);
        progressLabel.Name = "progressLabel";
        // resultSummary
        resultSummary.AutoSize = true;
        resultSummary.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        resultSummary.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        resultSummary.Name = "resultSummary";
        // chooseRow: label + Select All checkbox
        chooseRow.ColumnCount = 2;
        chooseRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        chooseRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        chooseRow.Controls.Add(chooseLabel, 0, 0);
        chooseRow.Controls.Add(selectAll, 1, 0);
        chooseRow.Dock = System.Windows.Forms.DockStyle.Fill;
        chooseRow.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        chooseLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        chooseLabel.AutoSize = true;
        chooseLabel.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        chooseLabel.Margin = new System.Windows.Forms.Padding(0);
        selectAll.Anchor = System.Windows.Forms.AnchorStyles.Right;
        selectAll.AutoSize = true;
        selectAll.Margin = new System.Windows.Forms.Padding(0);
        // filterRow: search box + 2 dropdowns + clear
        filterRow.ColumnCount = 4;
        filterRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        filterRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 130F));
        filterRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 145F));
        filterRow.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 110F));
        filterRow.Dock = System.Windows.Forms.DockStyle.Fill;
        filterRow.Margin = new System.Windows.Forms.Padding(2, 0, 0, 4);
        // filterText: bordered like other inputs, and Anchor Left|Right so it
        // stretches the full column.
        filterTextBorder.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        filterTextBorder.Height = 25;
        filterTextBorder.Margin = new Padding(0, 3, 8, 3);
        filterTextBorder.BackColor = System.Drawing.Color.White;
        filterTextBorder.Padding = new Padding(1);
        filterTextBorder.Controls.Add(filterText);
        filterText.Dock = System.Windows.Forms.DockStyle.None;
        filterText.BorderStyle = System.Windows.Forms.BorderStyle.None;
        filterText.Location = new System.Drawing.Point(5, 4);
        filterText.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        filterText.Width = 399;
        filterText.AutoSize = true;
        filterTextBorder.Resize += (_, _) =>
        {
            filterText.Left = 5;
            filterText.Width = Math.Max(1, filterTextBorder.ClientSize.Width - 9);
            filterText.Top = Math.Max(1, (filterTextBorder.ClientSize.Height - filterText.Height) / 2);
        };
        filterTextBorder.Paint += (_, e) =>
        {
            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(170, 170, 170));
            e.Graphics.DrawRectangle(pen, 0, 0, filterTextBorder.ClientSize.Width - 1,
                filterTextBorder.ClientSize.Height - 1);
        };
        filterText.BackColor = System.Drawing.Color.White;
        filterText.Margin = new Padding(0);
        typeFilter.Dock = System.Windows.Forms.DockStyle.Fill;
        typeFilter.Height = 26;
        typeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        typeFilter.Margin = new Padding(0, 3, 8, 3);

        chanceFilter.Dock = System.Windows.Forms.DockStyle.Fill;
        chanceFilter.Height = 26;
        chanceFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        chanceFilter.Margin = new Padding(0, 3, 8, 3);

        clearFilters.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        clearFilters.Height = 27;
        clearFilters.Margin = new Padding(0, 3, 0, 3);
        clearFilters.UseVisualStyleBackColor = true;

        filterRow.Controls.Add(filterTextBorder, 0, 0);
        filterRow.Controls.Add(WrapComboBorder(typeFilter), 1, 0);
        filterRow.Controls.Add(WrapComboBorder(chanceFilter), 2, 0);
        filterRow.Controls.Add(clearFilters, 3, 0);
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AutoGenerateColumns = false;
        grid.BackgroundColor = System.Drawing.Color.White;
        grid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        grid.MultiSelect = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        selectedSummary.AutoSize = true;
        selectedSummary.Font = new System.Drawing.Font("Segoe UI", 10F);
        selectedSummary.Margin = new System.Windows.Forms.Padding(2, 8, 0, 0);
        root.Controls.Add(titleLabel, 0, 0);
        root.Controls.Add(stepLabel, 1, 0);
        root.Controls.Add(searchLocationLabel, 0, 1);
        root.Controls.Add(progressBar, 0, 2);
        root.Controls.Add(progressLabel, 0, 3);
        root.Controls.Add(resultSummary, 0, 4);
        root.Controls.Add(chooseRow, 0, 5);
        root.Controls.Add(filterRow, 0, 6);
        root.Controls.Add(grid, 0, 7);
        root.Controls.Add(selectedSummary, 0, 8);
        root.SetColumnSpan(searchLocationLabel, 2);
        root.SetColumnSpan(progressBar, 2);
        root.SetColumnSpan(progressLabel, 2);
        root.SetColumnSpan(resultSummary, 2);
        root.SetColumnSpan(chooseRow, 2);
        root.SetColumnSpan(filterRow, 2);
        root.SetColumnSpan(grid, 2);
        root.SetColumnSpan(selectedSummary, 2);
        Controls.Add(root);
        Name = "Step2Control";
        Size = new System.Drawing.Size(940, 500);
        root.ResumeLayout(false);
        root.PerformLayout();
        chooseRow.ResumeLayout(false);
        chooseRow.PerformLayout();
        filterRow.ResumeLayout(false);
        filterRow.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ResumeLayout(false);
    }

    // Wraps a ComboBox in a bordered panel to match the TextBox's look.
    // The border is drawn across the full perimeter so it stays visible even
    // when the ComboBox is Enabled=false (disabled controls don't paint their
    // own border).
    private static Panel WrapComboBorder(ComboBox combo)
    {
        // The same grey as the filter text box border, so all filter inputs match.
        var border = System.Drawing.Color.FromArgb(170, 170, 170);
        // The host takes over the combo's original margin, so this must run before the combo's
        // margin is reset below.
        var host = new Panel
        {
            Height = 25,
            BackColor = System.Drawing.Color.White,
            Margin = combo.Margin,
            Anchor = AnchorStyles.Left | AnchorStyles.Right
        };
        combo.Margin = new Padding(1);
        // Placing the combo at (1, 1) leaves the host's top and left 1 px edges uncovered, where
        // the painted border shows.
        combo.Location = new System.Drawing.Point(1, 1);
        combo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // Sized from the host's current client width only as a starting value; the Resize handler
        // below recomputes it. The 2 px taken off leaves a 1 px strip on each side where the
        // host's drawn border shows.
        combo.Width = Math.Max(1, host.ClientSize.Width - 2);
        host.Controls.Add(combo);
        var bottomBorder = new Panel
        {
            BackColor = border,
            Height = 1,
            Dock = DockStyle.Bottom,
            // Don't steal clicks; combo gets them.
            Enabled = false
        };
        // This 1 px panel, docked to the bottom and drawn as a child above the combo, forms the
        // bottom edge.
        host.Controls.Add(bottomBorder);

        // Keep borders repainted and combo sized to panel on resize so the
        // right side and bottom don't disappear behind the system border.
        bottomBorder.BringToFront();
        host.Resize += (_, _) =>
        {
            combo.Width = Math.Max(1, host.ClientSize.Width - 2);
            // Re-raised on every resize so the 1 px bottom line stays above the combo and is not
            // covered by it.
            bottomBorder.BringToFront();
        };
        host.Paint += (_, e) =>
        {
            using var pen = new System.Drawing.Pen(border);
            // One is subtracted because DrawRectangle covers width + 1 pixels. For a 130 px wide
            // client area this draws from x = 0 to x = 129.
            e.Graphics.DrawRectangle(pen, 0, 0, host.ClientSize.Width - 1, host.ClientSize.Height - 1);
        };
        // The caller puts the returned host into the table cell. The combo is now a child of the
        // host and stays reachable through TypeFilter and ChanceFilter.
        return host;
    }

    public TextBox FilterText => filterText;
    public ComboBox TypeFilter => typeFilter;
    public ComboBox ChanceFilter => chanceFilter;
    public Button ClearFilters => clearFilters;
}
#endregion
#endregion
#region Step3Control

public class Step3Control : UserControl
{
    public event EventHandler? DonateClicked;


    public Step3Control()
    {
        InitializeComponent();
        ApplyText();
        // Forwards the button's own sender, so handlers receive the donate button rather than this
        // control.
        donateButton.Click += (s, e) => DonateClicked?.Invoke(s, e);
    }

    public void SetSummary(string text)
    {
        // Long text wraps at 800 px, because summaryLabel auto-sizes with a maximum width of 800.
        summaryLabel.Text = text;
    }


    private void ApplyText()
    {
        titleLabel.Text = L.T("FinishedTitle");
        stepLabel.Text = L.F("Step", 3);
        donateHeading.Text = L.T("DonateHeading");
        donateText.Text = L.T("DonateText");
        donateButton.Text = L.T("DonateButton");
        // ApplyText runs only from the constructor, so Primary subscribes its EnabledChanged
        // handler to this button once.
        Theme.Primary(donateButton);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer code
    private System.ComponentModel.IContainer components = null;

    internal TableLayoutPanel root;
    internal Label titleLabel;
    internal Label stepLabel;
    internal Label summaryLabel;
    internal Label donateHeading;
    internal Label donateText;
    internal Button donateButton;

    /// <summary>
    /// root has six rows: a 52 px row for the title and step label, an auto-sized summary row, a 34
    /// px row left empty as a gap, then auto-sized rows for the donate heading, text and button.
    /// </summary>
    private void InitializeComponent()
    {
        root = new System.Windows.Forms.TableLayoutPanel();
        titleLabel = new System.Windows.Forms.Label();
        stepLabel = new System.Windows.Forms.Label();
        summaryLabel = new System.Windows.Forms.Label();
        donateHeading = new System.Windows.Forms.Label();
        donateText = new System.Windows.Forms.Label();
        donateButton = new System.Windows.Forms.Button();
        root.SuspendLayout();
        SuspendLayout();
        // root
        root.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
        root.ColumnCount = 2;
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        root.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        root.Dock = System.Windows.Forms.DockStyle.Fill;
        root.Name = "root";
        root.Padding = new System.Windows.Forms.Padding(42, 20, 44, 20);
        root.RowCount = 6;
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        // titleLabel
        titleLabel.AutoSize = true;
        titleLabel.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
        titleLabel.Margin = new System.Windows.Forms.Padding(0);
        titleLabel.Name = "titleLabel";
        // stepLabel
        stepLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        stepLabel.AutoSize = true;
        stepLabel.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
        stepLabel.Margin = new System.Windows.Forms.Padding(16, 5, 0, 0);
        stepLabel.Name = "stepLabel";
        // summaryLabel
        summaryLabel.AutoSize = true;
        summaryLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
        summaryLabel.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        summaryLabel.MaximumSize = new System.Drawing.Size(800, 0);
        summaryLabel.Name = "summaryLabel";
        // donateHeading
        donateHeading.AutoSize = true;
        donateHeading.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold);
        donateHeading.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        donateHeading.Name = "donateHeading";
        // donateText
        donateText.AutoSize = true;
        donateText.Font = new System.Drawing.Font("Segoe UI", 10F);
        donateText.Margin = new System.Windows.Forms.Padding(2, 10, 0, 20);
        donateText.MaximumSize = new System.Drawing.Size(800, 0);
        donateText.Name = "donateText";
        // donateButton
        donateButton.AutoSize = true;
        donateButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        donateButton.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
        donateButton.MinimumSize = new System.Drawing.Size(180, 36);
        donateButton.Name = "donateButton";
        root.Controls.Add(titleLabel, 0, 0);
        root.Controls.Add(stepLabel, 1, 0);
        root.Controls.Add(summaryLabel, 0, 1);
        root.Controls.Add(donateHeading, 0, 3);
        root.Controls.Add(donateText, 0, 4);
        root.Controls.Add(donateButton, 0, 5);
        root.SetColumnSpan(summaryLabel, 2);
        root.SetColumnSpan(donateHeading, 2);
        root.SetColumnSpan(donateText, 2);
        root.SetColumnSpan(donateButton, 2);
        Controls.Add(root);
        Name = "Step3Control";
        Size = new System.Drawing.Size(940, 420);
        root.ResumeLayout(false);
        root.PerformLayout();
        ResumeLayout(false);

    }
    #endregion
}

#endregion
/// <summary>
/// Holds the shared colours and the routine that styles primary buttons, so the forms and pages
/// take their values from one place.
/// </summary>
internal static class Theme
{
    // Accent / purple used for the Wizard primary buttons.
    public static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(84, 0, 168);
    public static readonly System.Drawing.Color AccentHover = System.Drawing.Color.FromArgb(104, 24, 184);

    // Workspace / neutral surfaces.
    public static readonly System.Drawing.Color Workspace = System.Drawing.Color.FromArgb(244, 244, 244);
    public static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(95, 95, 95);
    public static readonly System.Drawing.Color Success = System.Drawing.Color.FromArgb(0, 112, 36);
    public static readonly System.Drawing.Color Warning = System.Drawing.Color.FromArgb(225, 104, 0);

    // Disabled state shared by accent-coloured buttons. Light gray keeps the
    // control visually inert.
    public static readonly System.Drawing.Color DisabledBack = System.Drawing.Color.FromArgb(224, 224, 224);
    public static readonly System.Drawing.Color DisabledFore = System.Drawing.Color.FromArgb(125, 125, 125);

    /// <summary>
    /// Each call adds one more EnabledChanged handler, so styling the same button twice subscribes
    /// twice; both handlers apply the same palette.
    /// </summary>
    public static void Primary(Button b)
    {
        // A flat style with visual-style backgrounds turned off is needed for the custom BackColor
        // to show.
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        void ApplyPalette() {
            b.BackColor = b.Enabled ? Accent : DisabledBack;
            b.ForeColor = b.Enabled ? System.Drawing.Color.White : DisabledFore;
            b.FlatAppearance.BorderColor = b.Enabled ? Accent : System.Drawing.Color.FromArgb(190, 190, 190);
            // A disabled button keeps its grey on hover instead of showing the accent hover
            // colour.
            b.FlatAppearance.MouseOverBackColor = b.Enabled ? AccentHover : DisabledBack;
        }
        // Subscribing keeps the palette in sync if a button gets toggled later.
        b.EnabledChanged += (_, _) => ApplyPalette();
        // EnabledChanged fires only on a change, so the palette is applied once here to match the
        // button's current state.
        ApplyPalette();
    }
}
