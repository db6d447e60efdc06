/*
 * Starts the bridge with no arguments as the tray program, with a scratch HOME so Mono keeps its
 * local data folder and its file-based registry inside the test's folder. Tests either let a first
 * run install itself or copy the exe and a config into the install folder by hand. They then check
 * the installed files, the Run registry value, the printed receipts or the saved config. Tray
 * processes keep running, so helpers find and kill them by their command line in /proc, and the
 * tray menu is driven through xdotool.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// El programa de la safata, sense arguments, sota Xvfb, amb un HOME de prova:
// Mono hi posa la carpeta de dades locals (InstallDir) i el seu registre.
public class TrayTests {
    static (string home, Dictionary<string, string> env, string installed) Home() {
        string home = Bridge.TempDir();
        Directory.CreateDirectory(Path.Combine(home, ".mono"));
        // la configuració de Mono que porta al substitut del gestor d'impressió (stubs/setup.sh)
        File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "config"), Path.Combine(home, ".mono", "config"));
        // XDG_DATA_HOME decides where Mono puts LocalApplicationData, so the install path returned
        // below lands inside this HOME.
        var env = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share") };
        return (home, env, Path.Combine(home, ".local", "share", "CybeRio", "PrintBridge", "cyberio-print-bridge.exe"));
    }
    static void KillAll(string exe) {
        foreach (Process p in Process.GetProcessesByName("mono-sgen").Concat(Process.GetProcessesByName("mono")))
            try { if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(exe)) p.Kill(true); } catch { }
    }
    static string Xdo(string args) {
        using Process p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true });
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim();
    }
    /// <summary>
    /// Scans every /proc entry, not only mono ones; an entry without a readable cmdline counts as
    /// no match.
    /// </summary>
    static bool Running(string exe) => Directory.GetDirectories("/proc").Any(d => { try { return File.ReadAllText(d + "/cmdline").Contains(exe); } catch { return false; } });

    [Fact]
    public void FirstStartInstallsRegistersAutostartAndRelaunches() {
        var (home, env, installed) = Home();
        // The relaunched copy outlives the first process, so the finally block kills it by path
        // even when an assert fails.
        try {
            // The first run has to copy itself and exit within 60 s, leaving the installed copy
            // running.
            using (Process first = Bridge.Start(Bridge.Exe, "", env)) Assert.True(first.WaitForExit(60_000));
            Assert.Equal(File.ReadAllBytes(Bridge.Exe), File.ReadAllBytes(installed));
            string run = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml"));
            // Mono's registry is a tree of folders with values.xml files; the Run key has to hold
            // a value named LandeTix that points at the installed path.
            Assert.Contains("name=\"LandeTix\"", run); Assert.Contains(installed, run);
            Assert.True(Running(installed));
        } finally { KillAll(installed); }
    }

    [Fact]
    public void InstalledCopyPrintsQueuedReceiptsOnItsTimer() {
        var (home, env, installed) = Home();
        using var server = new Server(); using var receipts = new Printer(9100);
        Directory.CreateDirectory(Path.GetDirectoryName(installed));
        File.Copy(Bridge.Exe, installed);
        // intervalMs 1000 makes the timer poll every second, so tickets added after start arrive
        // well within the 40 s wait.
        File.Copy(server.Config(new { token = Server.Token, windowsPrinter = "tiquets", intervalMs = 1000 }), Path.Combine(Path.GetDirectoryName(installed), "config.json"));
        using Process tray = Bridge.Start(installed, "", env, Path.GetDirectoryName(installed));
        try {
            server.Ticket(1, new { id = 1, body = "primer tiquet\n", cfg = new { c = "usb" } });
            Assert.Single(receipts.WaitFor(Encoding.ASCII.GetBytes("primer tiquet\n")));
            // Tickets with c usb and with c shared both end on the tiquets queue named in the
            // config.
            server.Ticket(2, new { id = 2, body = "segon tiquet\n", cfg = new { c = "shared" } });
            Assert.Single(receipts.WaitFor(Encoding.ASCII.GetBytes("segon tiquet\n")));
            // The tray has to keep running after printing both tickets.
            Assert.False(tray.HasExited);
        } finally { tray.Kill(true); }
    }

    [Fact]
    public void SettingsSavedFromTheTrayKeepWhatTheFormDoesNotShow() {
        var (home, env, installed) = Home();
        using var server = new Server();
        string dir = Path.GetDirectoryName(installed), cfg = Path.Combine(dir, "config.json");
        Directory.CreateDirectory(dir); File.Copy(Bridge.Exe, installed);
        // Besides the printer and the interval, this config sets fields the form does not show,
        // and they have to survive a save.
        File.Copy(server.Config(new { token = Server.Token, windowsPrinter = "tiquets", intervalMs = 1500, verbose = true, insecureTls = true, archivar = false, archivo = "/tmp/arxiu" }), cfg);
        using Process trayer = Process.Start("trayer", "--edge top --align right --widthtype pixel --width 120 --height 32");
        using Process tray = Bridge.Start(installed, "", env, dir);
        try {
            // botó dret a la icona (a dalt a la dreta) i «Configuració...», el tercer rengle del menú
            int width = int.Parse(Xdo("getdisplaygeometry").Split()[0]); string form = "";
            // Up to 20 rounds: wait a second, open the menu and click the entry, then search for
            // the window every 250 ms for up to 5 s, so a slow tray or icon only costs another
            // round.
            for (int i = 0; i < 20 && form == ""; i++) {
                Thread.Sleep(1000); Xdo($"mousemove {width - 13} 13 click 3"); Thread.Sleep(500); Xdo($"mousemove {width - 113} 54 click 1");
                for (int n = 0; n < 20 && form == ""; n++) { Thread.Sleep(250); form = Xdo("search --name configuraci"); }
            }
            // «Desar i iniciar» és el botó per defecte del formulari
            Xdo($"mousemove --window {form.Split('\n')[0]} 100 40 click 1"); Thread.Sleep(500); Xdo("key Return");
            // The original config has no drawerCmd, so its appearance marks the save; waits up to
            // 10 s.
            for (int i = 0; i < 40 && !File.ReadAllText(cfg).Contains("drawerCmd"); i++) Thread.Sleep(250);
            var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(cfg)).RootElement;
            Assert.Equal("tiquets", saved.GetProperty("windowsPrinter").GetString());
            Assert.True(saved.GetProperty("verbose").GetBoolean()); Assert.True(saved.GetProperty("insecureTls").GetBoolean());
            Assert.False(saved.GetProperty("archivar").GetBoolean()); Assert.Equal("/tmp/arxiu", saved.GetProperty("archivo").GetString());
            Assert.Equal(1500, saved.GetProperty("intervalMs").GetInt32());
        } finally { tray.Kill(true); trayer.Kill(); }
    }
}
