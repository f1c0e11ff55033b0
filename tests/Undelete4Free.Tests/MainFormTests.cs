using System.Drawing.Imaging;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Undelete4Free.Tests;

/// <summary>
/// The jobs of the main window, driven through its buttons, boxes and grid. The drive is an NTFS
/// image, listed with the format Windows would report.
/// </summary>
public class MainFormTests
{
    private static readonly byte[] Photo = Jpeg(), Junk = Random(6000, 1), Notes = Random(3000, 2);

    private static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static byte[] Jpeg(int side = 30)
    {
        var output = new MemoryStream();
        using (var bitmap = new Bitmap(side, side)) bitmap.Save(output, ImageFormat.Jpeg);
        return output.ToArray();
    }

    /// <summary>
    /// Photos/a.jpg (a whole JPEG), Docs/a.jpg (not a JPEG) and Docs/notes.txt, all deleted; and
    /// Other/live.jpg, not deleted, when live is given.
    /// </summary>
    private static DiskImage Image(int megabytes = 16, byte[]? live = null)
    {
        var image = new DiskImage("NTFS", megabytes);
        if (live != null) image.Write("Other/live.jpg", live);
        image.Write("Photos/a.jpg", Photo);
        image.Write("Docs/a.jpg", Junk);
        image.Write("Docs/notes.txt", Notes);
        foreach (var path in new[] { "Photos/a.jpg", "Docs/a.jpg", "Docs/notes.txt" }) image.Delete(path);
        return image;
    }

    /// <summary>
    /// Shows the main window, waits for its drive list, chooses drive there and presses Start.
    /// </summary>
    private static async Task<MainForm> Start(DriveItem drive, string folder = "")
    {
        var form = new MainForm();
        bool shown = false;
        form.Shown += (_, _) => shown = true;
        form.Show();
        await Gui.Until(() => shown && !Gui.Field<bool>(form, "loadingDrives"));
        var step1 = Gui.Field<Step1Control>(form, "step1");
        step1.DriveCombo.Items.Add(drive);
        step1.DriveCombo.SelectedItem = drive;
        if (folder != "") { step1.oneFolder.Checked = true; step1.folderText.Text = folder; }
        form.next.PerformClick();
        return form;
    }

    private static Step2Control Step2(MainForm form) => Gui.Field<Step2Control>(form, "step2");

    private static Task Completed(MainForm form) => Gui.Until(() => Step2(form).ProgressLabel.Text == L.T("Completed"));

    /// <summary>
    /// The grid's rows as location + name, and chance.
    /// </summary>
    private static List<(string File, string Chance)> Rows(MainForm form) => Step2(form).Grid.Rows.Cast<DataGridViewRow>()
        .Select(r => ((string)r.Cells["Path"].Value + r.Cells["Name"].Value, (string)r.Cells["Chance"].Value)).ToList();

    private static List<string> Names(MainForm form) => Step2(form).Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Name"].Value).ToList();

    /// <summary>
    /// A user's choice in a drop-down list.
    /// </summary>
    private static void Choose(ComboBox combo, string item)
    {
        combo.SelectedItem = item;
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(combo, [EventArgs.Empty]);
    }

    private static void ClickHeader(DataGridView grid, string column) =>
        typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid,
            [new DataGridViewCellMouseEventArgs(grid.Columns[column].Index, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);

    /// <summary>
    /// Answers Mono's folder dialog with folder and OK; with then, also closes the message that
    /// follows and returns its text.
    /// </summary>
    private static async Task<string> ChooseFolder(string folder, bool then = false)
    {
        Form? picker = null;
        await Gui.NextDialog(dialog =>
        {
            picker = dialog;
            var owner = Gui.Field<FolderBrowserDialog>(dialog, "owner");
            owner.SelectedPath = folder;
            Gui.Field<Button>(owner, "okButton").PerformClick();
        });
        if (!then) return "";
        await Gui.Until(() => !picker!.Visible);
        return await Gui.NextDialog();
    }

    [Fact]
    public void ScanListsTheDeletedFilesWithFolderAndChanceThroughAllPhases() => Gui.Run(async () =>
    {
        using var image = Image();
        using var form = await Start(image.Drive);
        await Completed(form);
        var rows = Rows(form);
        Assert.Contains((image.File + "\\Photos\\a.jpg", L.T("ChanceVeryGood")), rows);
        Assert.Contains((image.File + "\\Docs\\a.jpg", L.T("ChanceDamaged")), rows);
        Assert.Contains((image.File + "\\Docs\\notes.txt", L.T("ChanceUncertain")), rows);
        // The Deep phase starts only when Unformat has ended, and Completed only when Deep has.
        Assert.Equal(SearchPhase.Deep, Gui.Field<SearchPhase>(form, "latestProgressPhase"));
        Assert.Equal(SearchPhase.Completed, Gui.Field<SearchPhase>(form, "phase"));
    });

    [Fact]
    public void StopKeepsTheRowsAndResumeCompletesWithoutListingAFileTwice() => Gui.Run(async () =>
    {
        // Large enough that the Unformat phase (768 MB of it) is still running when the first
        // rows show.
        using var image = Image(1024);
        using var form = await Start(image.Drive);
        var step2 = Step2(form);
        await Gui.Until(() => step2.Grid.RowCount > 0);
        form.stop.PerformClick();
        await Gui.Until(() => form.resume.Visible);
        var status = new Regex("^(" + string.Join("|", new[] { "PausedMetadataStatus", "PausedDeepStatus" }
            .Select(key => Regex.Replace(Regex.Escape(L.T(key)), @"\\\{\d}", ".*"))) + ")$");
        Assert.Matches(status, step2.ProgressLabel.Text);
        Assert.Equal(L.T("SearchPaused"), step2.TitleLabel.Text);
        Assert.Contains((image.File + "\\Photos\\a.jpg", L.T("ChanceVeryGood")), Rows(form));

        form.resume.PerformClick();
        await Completed(form);
        var rows = Rows(form);
        Assert.Equal(rows.Distinct(), rows);
        Assert.Contains((image.File + "\\Docs\\notes.txt", L.T("ChanceUncertain")), rows);
    });

    [Fact]
    public void FolderScanListsOnlyThatFolderThenResumeRunsTheDeepScanOfTheWholeDrive() => Gui.Run(async () =>
    {
        using var image = Image(live: Jpeg(400));
        using var form = await Start(image.Drive, image.File + "\\Photos");
        var step2 = Step2(form);
        await Gui.Until(() => form.resume.Visible);
        Assert.Equal((L.T("DeepOffer"), L.T("StartDeep")), (step2.ProgressLabel.Text, form.resume.Text));
        Assert.Equal([image.File + "\\Photos\\a.jpg"], Rows(form).Select(r => r.File));

        form.resume.PerformClick();
        await Completed(form);
        Assert.Equal(L.F("SearchLocation", image.File + " (" + L.T("SearchWholeDrive") + ")"), step2.SearchLocationLabel.Text);
        // Only the Deep phase finds the JPEG that is still on the drive, outside the folder.
        Assert.Contains(Rows(form), r => r.File.StartsWith("recovered_") && r.File.EndsWith(".jpg"));
    });

    [Fact]
    public void FiltersAndSortChangeTheRowsAndSelectAllTheSelection() => Gui.Run(async () =>
    {
        using var image = Image();
        using var form = await Start(image.Drive);
        await Completed(form);
        var step2 = Step2(form);
        int all = step2.Grid.RowCount;
        var summary = step2.ResultSummary.Text;

        step2.FilterText.Text = "Docs";
        Assert.Equal(["a.jpg", "notes.txt"], Names(form).OrderBy(x => x));
        Assert.Equal(L.F("FilteredSummary", 2, all), step2.ResultSummary.Text);
        Choose(step2.TypeFilter, "TXT");
        Assert.Equal(["notes.txt"], Names(form));
        Choose(step2.ChanceFilter, L.T("ChanceDamaged"));
        Assert.Empty(Names(form));
        step2.ClearFilters.PerformClick();
        Assert.Equal((all, summary, ""), (step2.Grid.RowCount, step2.ResultSummary.Text, step2.FilterText.Text));

        step2.FilterText.Text = "Docs";
        ClickHeader(step2.Grid, "Name");
        Assert.Equal(["a.jpg", "notes.txt"], Names(form));
        ClickHeader(step2.Grid, "Name");
        Assert.Equal(["notes.txt", "a.jpg"], Names(form));

        step2.SelectAll.Checked = true;
        Assert.Equal(L.F("SelectedSummary", 2, $"{9000 / 1024.0:0.#} KB"), step2.SelectedSummary.Text);
        Assert.Equal((L.F("RecoverCount", 2), true), (form.recover.Text, form.recover.Enabled));
        // A mouse click on the first row's check box, as the grid gets it: down, up, then the click.
        var box = step2.Grid.GetCellDisplayRectangle(step2.Grid.Columns["Pick"].Index, 0, false);
        foreach (var name in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
            typeof(DataGridView).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(step2.Grid,
                [new MouseEventArgs(MouseButtons.Left, 1, box.X + box.Width / 2, box.Y + box.Height / 2, 0)]);
        Assert.Equal(L.F("SelectedSummaryOne", 1, $"{6000 / 1024.0:0.#} KB"), step2.SelectedSummary.Text);
        Assert.Equal(L.F("RecoverCountOne", 1), form.recover.Text);
    });

    [Fact]
    public void RecoverCopiesTheSelectedFilesUnderUniqueNamesButNotOntoTheScannedDrive() => Gui.Run(async () =>
    {
        using var image = Image();
        using var form = await Start(image.Drive);
        await Completed(form);
        var grid = Step2(form).Grid;
        foreach (DataGridViewRow row in grid.Rows)
            if ((string)row.Cells["Name"].Value == "a.jpg") row.Cells["Pick"].Value = true;
        var target = Path.Combine(Path.GetDirectoryName(image.File)!, "recovered");
        Directory.CreateDirectory(target);

        // Under Mono every folder has the path root "/", so only a drive mounted at "/" can be
        // refused; its device cannot be scanned here, so the image's scan is taken as that drive's.
        var scanDrive = typeof(MainForm).GetField("scanDrive", BindingFlags.NonPublic | BindingFlags.Instance)!;
        scanDrive.SetValue(form, image.Drive with { Root = "/" });
        var answers = ChooseFolder(target, then: true);
        form.recover.PerformClick();
        Assert.Equal(L.T("DifferentDrive"), await answers);
        Assert.Empty(Directory.GetFiles(target));

        scanDrive.SetValue(form, image.Drive);
        var answer = ChooseFolder(target);
        form.recover.PerformClick();
        await answer;
        var step3 = Gui.Field<Step3Control>(form, "step3");
        await Gui.Until(() => step3.Parent == form.pageHost);
        Assert.Equal(L.F("FinishedSummaryMany", 2, target), step3.summaryLabel.Text);
        var files = Directory.GetFiles(target).OrderBy(f => f).ToList();
        Assert.Equal(["a (1).jpg", "a.jpg"], files.Select(Path.GetFileName));
        Assert.Equal(Photo.Concat(Junk), files.Select(File.ReadAllBytes).OrderBy(b => b.Length).SelectMany(b => b));
        // Donate hands the page to the system; Mono 6.8 cannot shell-open an address and says so.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => step3.donateButton.PerformClick());
    });

    [Fact]
    public void PreviewShowsThePictureOrSaysItIsUnavailable() => Gui.Run(async () =>
    {
        using var image = Image();
        using var form = await Start(image.Drive);
        await Completed(form);
        var grid = Step2(form).Grid;
        void DoubleClick(string file) => typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(grid, [new DataGridViewCellEventArgs(grid.Columns["Name"].Index, Rows(form).FindIndex(r => r.File == image.File + file))]);
        Size? shown = null;
        var preview = Gui.NextDialog(dialog => { shown = (dialog as PreviewForm)?.picture.Image?.Size; dialog.Close(); });
        DoubleClick("\\Photos\\a.jpg");
        await preview;
        Assert.Equal(new Size(30, 30), shown);
        var message = Gui.NextDialog();
        DoubleClick("\\Docs\\a.jpg");
        Assert.Equal(L.T("PreviewUnavailable"), await message);
    });
}
