/*
 * Test harness that runs the bridge executable under mono and builds the world around it: TCP
 * listeners that act as printers, a child process running the stub server over its own temporary
 * folder, and a generated two-page PDF. Tests start a Server and Printers, write tickets, jobs and
 * a config file into the server's folder, then run the bridge through Bridge.Run or Bridge.Start.
 * They check its output and the bytes each Printer received. Printers on a fixed port cancel every
 * CUPS job first, and the assembly attribute makes tests run one at a time, so they never share
 * those ports and queues at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// El pont tal com l'engega un usuari (mono bin/cyberio-print-bridge.exe ...), i el que fa de món al
// seu voltant: impressores que escolten en un port, el servidor substitut i PDFs de prova.
static class Bridge {
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Exe = Path.Combine(Root, "bin", "cyberio-print-bridge.exe");
    /// <summary>
    /// Latin-1 maps bytes 0 to 255 one-to-one onto characters, so tests can write byte sequences as
    /// strings and search jobs as text.
    /// </summary>
    public static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Walks up from the test binary's folder until one holds bin/cyberio-print-bridge.exe; at the
    /// filesystem root GetDirectoryName gives null and the search throws.
    /// </summary>
    static string FindRoot(string dir) {
        while (!File.Exists(Path.Combine(dir, "bin", "cyberio-print-bridge.exe"))) dir = Path.GetDirectoryName(dir) ?? throw new Exception("no trobo bin/cyberio-print-bridge.exe");
        return dir;
    }

    public static Process Start(string exe, string args, Dictionary<string, string> env = null, string dir = null) {
        // The exe path is quoted so a path with spaces stays one argument to mono; all three
        // streams are redirected, so the caller has to drain stdout and stderr or the child can
        // block on a full pipe.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir ?? Root };
        // Entries in env override or add to the environment the child inherits.
        foreach (var kv in env ?? new()) psi.Environment[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    // (codi de sortida, stdout)
    public static (int code, string output) Run(string args, byte[] stdin = null) {
        using Process p = Start(Exe, args);
        if (stdin != null) p.StandardInput.BaseStream.Write(stdin);
        // Closing stdin even when nothing was written gives the bridge end-of-file, so a command
        // reading from '-' gets empty input instead of waiting.
        p.StandardInput.Close();
        // Stderr is drained in the background while stdout is read to the end, so neither pipe
        // fills and stalls the child; the stderr text is then ignored.
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // After 120 s the whole process tree is killed and the test fails with the arguments as
        // the message; stdout is trimmed, so expected strings carry no trailing newline.
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(args); }
        return (p.ExitCode, output.Trim());
    }

    public static string TempDir() { string d = Path.Combine(Path.GetTempPath(), "pb-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port, which is released at once for the
    /// caller to use.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    // Un PDF de dues pàgines: la primera vertical (A4), la segona apaïsada.
    public static byte[] TwoPagePdf() {
        // MediaBox sizes are in points: 595 x 842 is A4 portrait and 842 x 595 the same page
        // turned; neither page has content, so both are blank.
        string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] >>" };
        var pdf = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
        // Each offset is the builder length before the object; every character is ASCII, so this
        // equals the byte offset the xref table needs, e.g. 9 for the first object after the
        // 9-byte header.
        for (int i = 0; i < objs.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = pdf.Length;
        // Entry 0 is the head of the free list; each entry is exactly 20 bytes, e.g. offset 9 is
        // written as 0000000009 00000 n plus a space and a newline.
        pdf.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

// Una impressora de xarxa (o el dispositiu d'una cua de CUPS): cada connexió és una feina.
sealed class Printer : IDisposable {
    readonly TcpListener listener;
    readonly List<byte[]> jobs = new();
    public readonly int Port;
    /// <summary>
    /// Port 0 gives a network printer on a free port; a fixed port is the device behind a CUPS
    /// queue, 9100 for tiquets and 9101 for a4 in these tests.
    /// </summary>
    public Printer(int port = 0) {
        // el dispositiu d'una cua de CUPS no rep les feines que hi hagin quedat d'abans
        if (port != 0) Process.Start("cancel", "-a").WaitForExit();
        listener = new TcpListener(IPAddress.Loopback, port); listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Connections are taken one at a time: each is read until the client closes it, stored as
        // one job, and then every waiter is woken.
        Task.Run(async () => {
            while (true) {
                using TcpClient c = await listener.AcceptTcpClientAsync();
                var m = new MemoryStream(); await c.GetStream().CopyToAsync(m);
                lock (jobs) { jobs.Add(m.ToArray()); Monitor.PulseAll(jobs); }
            }
        });
    }
    // Les feines rebudes que compleixen «match», quan n'hi ha «count».
    public List<byte[]> WaitFor(Func<byte[], bool> match, int count = 1, int seconds = 40) {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        lock (jobs) {
            while (jobs.Count(match) < count && DateTime.Now < end) Monitor.Wait(jobs, 200);
            return jobs.Where(match).ToList();
        }
    }
    /// <summary>
    /// Requires byte-for-byte equality, so a job with any extra or missing byte does not count.
    /// </summary>
    public List<byte[]> WaitFor(byte[] exact, int count = 1) => WaitFor(j => j.SequenceEqual(exact), count);
    public void Dispose() => listener.Stop();
}

// El servidor substitut (stubs/server) amb una carpeta de cua pròpia.
sealed class Server : IDisposable {
    public const string Token = "TOKEN-TPV", Key = "CLAU-A4";
    public readonly string Dir = Bridge.TempDir();
    public readonly int Port = Bridge.FreePort();
    readonly Process process;
    public Server() {
        // The stub takes the port, the TPV token, the A4 key and the folder as positional
        // arguments; the folder is quoted in case it has spaces.
        process = Bridge.Start(Path.Combine(Bridge.Root, "bin", "stub-server.exe"), $"{Port} {Token} {Key} \"{Dir}\"");
        process.StandardOutput.ReadLine(); // «servidor substitut a ...»: ja escolta
    }
    public string Url => "http://127.0.0.1:" + Port;
    public void Ticket(int id, object ticket) => File.WriteAllText(Path.Combine(Dir, "tiquets", id + ".json"), System.Text.Json.JsonSerializer.Serialize(ticket));
    public void Job(int id, object job, byte[] file) {
        File.WriteAllBytes(Path.Combine(Dir, "a4", id + ".bin"), file);
        File.WriteAllText(Path.Combine(Dir, "a4", id + ".json"), System.Text.Json.JsonSerializer.Serialize(job));
    }
    public string Config(object extra = null) {
        var c = new Dictionary<string, object> { ["name"] = "Prova", ["server"] = Url };
        // Each public property of the anonymous object becomes a key and overrides the defaults,
        // so new { server = ... } replaces Url; with no argument an empty anonymous object adds
        // nothing.
        foreach (var p in (extra ?? new { }).GetType().GetProperties()) c[p.Name] = p.GetValue(extra);
        string path = Path.Combine(Dir, "config.json");
        // Every call writes the same config.json, so a later call replaces the earlier config.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(c));
        return path;
    }
    /// <summary>
    /// An error from killing a process that has already exited is swallowed, so disposal never
    /// fails a test.
    /// </summary>
    public void Dispose() { try { process.Kill(true); } catch { } }
}
