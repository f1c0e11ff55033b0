using System.Reflection;

namespace Undelete4Free.Tests;

public class Step1Tests
{
    private static readonly DriveItem A = new("/tmp/u4f-a", "", "NTFS", 1L << 30, 0), B = new("/tmp/u4f-ab", "", "NTFS", 1L << 30, 0);

    /// <summary>
    /// Shows MainForm as Program does and waits for the drive list its Shown handler loads.
    /// </summary>
    private static async Task<MainForm> Open()
    {
        var form = new MainForm();
        form.Show();
        await Gui.Until(() => Gui.Field<Step1Control>(form, "step1").DriveCombo.Items.Count > 0 && !Gui.Field<bool>(form, "loadingDrives"));
        return form;
    }

    [Fact]
    public void DriveListHoldsReadyDrivesAndRefreshKeepsTheChoice()
    {
        // A mounted image adds a second drive, so keeping a choice other than the first means something.
        using var image = new DiskImage("exFAT", 16);
        var mounted = new TaskCompletionSource<bool>();
        var release = new TaskCompletionSource<bool>();
        var mount = Task.Run(() => image.Mounted(_ => { mounted.SetResult(true); release.Task.Wait(); }));
        // A failed mount ends the task instead; the finally rethrows its error.
        Task.WaitAny(mounted.Task, mount);
        try
        {
            Gui.Run(async () =>
            {
                using var form = await Open();
                var step1 = Gui.Field<Step1Control>(form, "step1");
                var combo = step1.DriveCombo;
                var ready = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
                Assert.Equal(ready, combo.Items.Cast<DriveItem>().Select(d => d.Root));
                Assert.True(ready.Count > 1 && Gui.Field<Button>(form, "next").Enabled);
                combo.SelectedIndex = ready.Count - 1;
                step1.RefreshButton.PerformClick();
                await Gui.Until(() => !Gui.Field<bool>(form, "loadingDrives"));
                Assert.Equal(ready[^1], ((DriveItem)combo.SelectedItem!).Root);
            });
        }
        finally { release.SetResult(true); mount.Wait(); }
    }

    [Theory]
    [InlineData(false, "", "SelectDriveFirst")]
    [InlineData(true, "", "FolderRequired")]
    [InlineData(true, "/tmp/u4f-ab\\Photos", "FolderWrongDrive")]
    public void StartRefusesAnIncompleteSource(bool drive, string folder, string key) => Gui.Run(async () =>
    {
        using var form = await Open();
        var step1 = Gui.Field<Step1Control>(form, "step1");
        var next = Gui.Field<Button>(form, "next");
        step1.DriveCombo.Items.AddRange([A, B]);
        step1.DriveCombo.SelectedItem = drive ? A : null;
        Assert.Equal(drive, next.Enabled);
        step1.oneFolder.Checked = true;
        step1.folderText.Text = folder;
        // Without a drive Start is disabled; enabling it reaches the message behind it.
        next.Enabled = true;
        var dialog = Gui.NextDialog();
        next.PerformClick();
        Assert.Equal(L.T(key), await dialog);
    });

    [Fact]
    public void FolderFollowsTheChosenDrive() => Gui.Run(async () =>
    {
        using var form = await Open();
        var step1 = Gui.Field<Step1Control>(form, "step1");
        Directory.CreateDirectory(B.Root);
        step1.DriveCombo.Items.AddRange([A, B]);
        step1.DriveCombo.SelectedItem = A;
        step1.oneFolder.Checked = true;
        step1.folderText.Text = "/TMP/U4F-AB\\Photos";
        // A folder on the newly chosen drive stays; the comparison ignores case.
        step1.DriveCombo.SelectedItem = B;
        Assert.Equal("/TMP/U4F-AB\\Photos", step1.SelectedFolder);
        // Browse opens at the drive's root and puts the choice in the box.
        var dialog = Gui.NextDialog(f => f.DialogResult = DialogResult.OK);
        step1.browseButton.PerformClick();
        await dialog;
        Assert.Equal(B.Root, step1.SelectedFolder);
        // "/tmp/u4f-a" is a prefix of the folder's text but not its drive, so the folder is cleared.
        step1.DriveCombo.SelectedItem = A;
        Assert.Equal("", step1.SelectedFolder);
        Directory.Delete(B.Root);
    });

    [Fact]
    public void AboutShowsTheVersion() => Gui.Run(async () =>
    {
        using var form = await Open();
        var about = Gui.Field<LinkLabel>(form, "about");
        string version = "";
        var dialog = Gui.NextDialog(f => { version = f.Controls.Find("version", true).Single().Text; f.Close(); });
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(about, [new LinkLabelLinkClickedEventArgs(about.Links[0])]);
        Assert.Equal(L.T("About"), await dialog);
        Assert.Equal(L.F("AboutVersion", typeof(MainForm).Assembly.GetName().Version!.ToString(3)), version);
    });

    [Fact]
    public void BackAfterAScanReturnsToStep1()
    {
        using var image = new DiskImage("FAT16", 16);
        Gui.Run(async () =>
        {
            using var form = await Open();
            var step1 = Gui.Field<Step1Control>(form, "step1");
            step1.DriveCombo.SelectedIndex = step1.DriveCombo.Items.Add(image.Drive);
            // A folder scan ends after the quick Recent phase.
            step1.oneFolder.Checked = true;
            step1.folderText.Text = image.File + "\\Photos";
            Gui.Field<Button>(form, "next").PerformClick();
            await Gui.Until(() => Gui.Field<Button>(form, "resume").Visible);
            Gui.Field<Button>(form, "back").PerformClick();
            Assert.Same(step1, Gui.Field<Panel>(form, "pageHost").Controls.Cast<Control>().Single());
            Assert.True(Gui.Field<Button>(form, "next").Visible);
        });
    }
}
