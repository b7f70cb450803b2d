// Stand-in for the ElteRix game (a Godot build for Windows): a small window that names the installed version until it is closed.
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main()
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-version.json");
        var version = File.Exists(file) ? Regex.Match(File.ReadAllText(file), "\"version\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value : "unknown";
        var window = new Form { Text = "ElteRix " + version, ClientSize = new System.Drawing.Size(360, 120) };
        window.Controls.Add(new Label { Text = "ElteRix playtest " + version + "\nClose this window to quit the game.", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        Application.Run(window);
    }
}
