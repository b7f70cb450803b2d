/*
 * Runs the launcher end to end. It starts the built executable under mono for a smoke report, and
 * cancels the beta key dialog while a key is being validated. It also renders markdown release
 * notes into a rich text box and checks the text and bold runs.
 */
using System.Diagnostics;
using System.Reflection;

namespace Elterix.Launcher.Tests;

public class LauncherTests
{
    [Fact]
    public void SmokeReportDrawsBothViewsAndCloses()
    {
        var folder = Fixture.Folder();
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe")}\" --smoke-report \"{Path.Combine(folder, "report.json")}\"") { UseShellExecute = false };
        // XDG_DATA_HOME points the launcher's data at the temporary folder, where the test then
        // expects both screenshots.
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using var launcher = Process.Start(start)!;
        Assert.True(launcher.WaitForExit(60_000));
        Assert.Equal(0, launcher.ExitCode);
        Assert.Contains("\"completeNotesUx\": true", File.ReadAllText(Path.Combine(folder, "report.json")));
        Assert.True(File.Exists(Path.Combine(folder, "launcher-main.png")) && File.Exists(Path.Combine(folder, "launcher-notes.png")));
    }

    [Fact]
    public void KeyDialogCancelledDuringValidationSavesNoKey()
    {
        var root = Fixture.Folder();
        var (stub, config) = Fixture.GitHub(Fixture.Folder());
        // A unique repository name keeps this run's stored key apart from any other, so the final
        // null check shows that this dialog saved nothing.
        config.Repository = "tests/" + Guid.NewGuid().ToString("N");
        JsonFiles.WriteAtomic(Path.Combine(root, "config.json"), config);
        using var _ = stub;
        using var form = new LauncherForm(new InstallStore(root), null);
        Button? validate = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The dialog is opened by EnterKey on this thread, so a timer tick on the same thread
        // finds it by title. The tick enters the key, starts validation and cancels straight away.
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Enter Beta Key") is not { } dialog) return;
            timer.Stop();
            dialog.Controls.OfType<TextBox>().Single().Text = Fixture.Key;
            validate = (Button)dialog.AcceptButton;
            validate.PerformClick();
            ((Button)dialog.CancelButton).PerformClick();
        };
        timer.Start();
        // EnterKey is private, so the test reaches it through reflection.
        typeof(LauncherForm).GetMethod("EnterKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        // Events are pumped until the validate button is enabled again, which shows the cancelled
        // validation has finished, or until ten seconds pass.
        for (var wait = Stopwatch.StartNew(); validate?.Enabled != true && wait.ElapsedMilliseconds < 10_000; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(validate?.Enabled);
        Assert.Null(Credentials.Read(config.Repository));
    }

    [Fact]
    public void MarkdownNotesRenderWithoutMarks()
    {
        using var box = new RichTextBox();
        MarkdownNotes.Render(box, "### Added\n- New **map**\nPlain text");
        // Heading marks are stripped, a dash becomes a bullet, and the ** marks disappear while
        // their text stays bold.
        Assert.Equal("Added\n• New map\nPlain text\n", box.Text);
        box.Select(0, 5);
        Assert.True(box.SelectionFont.Bold);
        box.Select(box.Text.IndexOf("map"), 3);
        Assert.True(box.SelectionFont.Bold);
        box.Select(box.Text.IndexOf("Plain"), 5);
        Assert.False(box.SelectionFont.Bold);
    }
}
