using System.Diagnostics;

namespace Elterix.Launcher.Tests;

public class LauncherTests
{
    [Fact]
    public void SmokeReportDrawsBothViewsAndCloses()
    {
        var folder = Fixture.Folder();
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe")}\" --smoke-report \"{Path.Combine(folder, "report.json")}\"") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using var launcher = Process.Start(start)!;
        Assert.True(launcher.WaitForExit(60_000));
        Assert.Equal(0, launcher.ExitCode);
        Assert.Contains("\"completeNotesUx\": true", File.ReadAllText(Path.Combine(folder, "report.json")));
        Assert.True(File.Exists(Path.Combine(folder, "launcher-main.png")) && File.Exists(Path.Combine(folder, "launcher-notes.png")));
    }

    [Fact]
    public void MarkdownNotesRenderWithoutMarks()
    {
        using var box = new RichTextBox();
        MarkdownNotes.Render(box, "### Added\n- New **map**\nPlain text");
        Assert.Equal("Added\n• New map\nPlain text\n", box.Text);
        box.Select(0, 5);
        Assert.True(box.SelectionFont.Bold);
        box.Select(box.Text.IndexOf("map"), 3);
        Assert.True(box.SelectionFont.Bold);
        box.Select(box.Text.IndexOf("Plain"), 5);
        Assert.False(box.SelectionFont.Bold);
    }
}
