using System.Diagnostics;
using System.Text;
using Xunit;

// El programa de la safata, sense arguments, sota Xvfb (JOBS.md, 11 i 15), amb un HOME de prova:
// Mono hi posa la carpeta de dades locals (InstallDir) i el seu registre.
public class TrayTests {
    static (string home, Dictionary<string, string> env, string installed) Home() {
        string home = Bridge.TempDir();
        Directory.CreateDirectory(Path.Combine(home, ".mono"));
        // la configuració de Mono que porta al substitut del gestor d'impressió (stubs/setup.sh)
        File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "config"), Path.Combine(home, ".mono", "config"));
        var env = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share") };
        return (home, env, Path.Combine(home, ".local", "share", "CybeRio", "PrintBridge", "cyberio-print-bridge.exe"));
    }
    static void KillAll(string exe) {
        foreach (Process p in Process.GetProcessesByName("mono-sgen").Concat(Process.GetProcessesByName("mono")))
            try { if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(exe)) p.Kill(true); } catch { }
    }
    static bool Running(string exe) => Directory.GetDirectories("/proc").Any(d => { try { return File.ReadAllText(d + "/cmdline").Contains(exe); } catch { return false; } });

    [Fact]
    public void FirstStartInstallsRegistersAutostartAndRelaunches() {
        var (home, env, installed) = Home();
        try {
            using (Process first = Bridge.Start(Bridge.Exe, "", env)) Assert.True(first.WaitForExit(60_000));
            Assert.Equal(File.ReadAllBytes(Bridge.Exe), File.ReadAllBytes(installed));
            string run = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml"));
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
        File.Copy(server.Config(new { token = Server.Token, windowsPrinter = "tiquets", intervalMs = 1000 }), Path.Combine(Path.GetDirectoryName(installed), "config.json"));
        using Process tray = Bridge.Start(installed, "", env, Path.GetDirectoryName(installed));
        try {
            server.Ticket(1, new { id = 1, body = "primer tiquet\n", cfg = new { c = "usb" } });
            Assert.Single(receipts.WaitFor(Encoding.ASCII.GetBytes("primer tiquet\n")));
            server.Ticket(2, new { id = 2, body = "segon tiquet\n", cfg = new { c = "shared" } });
            Assert.Single(receipts.WaitFor(Encoding.ASCII.GetBytes("segon tiquet\n")));
            Assert.False(tray.HasExited);
        } finally { tray.Kill(true); }
    }
}
