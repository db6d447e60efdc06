/*
 * Runs a Windows print bridge that polls a server over HTTP and sends the jobs it gets to local or
 * network printers. There are two queues. TPV tickets are raw bytes, sent through the Windows
 * spooler in RAW mode or over a TCP socket, and the ones that print are acknowledged together in
 * one batch. A4 jobs are downloaded one by one, optionally archived to disk, printed raw or handed
 * to PdfPrinter, and acknowledged one at a time. Main either runs a console command, or installs
 * itself, takes a named mutex, loads the config (or asks for it) and calls Poll from a timer
 * behind a tray icon. An embedded mode instead loops Poll and reports events as JSON lines. The
 * shared static state is cfg, the two status strings, the busy flag and the UI
 * SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// CybeRio Print Bridge — versió Windows del pont d'impressió.
// Consulta el servidor i envia els tiquets tèrmics (bytes RAW ESC/POS) a la
// impressora de Windows (USB, amb el driver del sistema) o a una impressora de
// xarxa (IP/tcp://). També imprimeix els documents A4 de la cua d'impressió.
//
//   Configuració de l'usuari : %LOCALAPPDATA%\GestioERP\PrintBridge\config.json
//   Proves:  --printers | --testtcp <ip> [port] | --testwin <impressora> | --once [config]
//   Calaix:  --drawer <impressora> [ordre] | --drawertcp <ip> [port] [ordre]

namespace LandeTix {
/// <summary>
/// Holds every field and method of the bridge as statics, so the tray, console and embedded modes
/// all share the same cfg and status fields.
/// </summary>
internal static class Program {
    /// <summary>
    /// Reported by --version, by the embedded ready event and by the hello payload (with " win"
    /// appended in embedded mode), and shown in the window and tray titles.
    /// </summary>
    const string VERSION = "1.6";
    /// <summary>
    /// The "Local\" prefix limits the mutex to the current session; Main and Embedded both create
    /// it to detect a second running instance.
    /// </summary>
    const string MUTEX_NAME = "Local\\LandeTix";
    /// <summary>
    /// Added to the drawer combo after the DRAWER rows, so its index equals DRAWER.Length;
    /// ChosenDrawer and the combo handler use that index to recognise the custom hex box.
    /// </summary>
    const string DRAWER_CUSTOM = "Personalitzada (escriu-la a sota)";

    // --- impressió raw per a Windows (winspool.drv) ---
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class DOCINFOW { [MarshalAs(UnmanagedType.LPWStr)] public string pDocName; [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile; [MarshalAs(UnmanagedType.LPWStr)] public string pDataType; }
    /// <summary>
    /// With -1, the process attaches to its parent's console, so Console output from the
    /// command-line modes reaches the terminal that started this GUI executable.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);
    /// <summary>
    /// Frees the native icon handle that Bitmap.GetHicon creates in MakeIcon once it has been
    /// cloned into a managed Icon.
    /// </summary>
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
    /// <summary>
    /// PrintWindows calls these in order: Open, StartDoc, StartPage, Write, EndPage, EndDoc, Close;
    /// every handle opened here must reach ClosePrinter.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool OpenPrinter(string src, out IntPtr h, IntPtr pd);
    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
    /// <summary>
    /// Level 1 selects the DOCINFOW layout declared above; a pDataType of "RAW" makes the spooler
    /// pass the bytes to the device without rendering them.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool StartDocPrinter(IntPtr h, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOW di);
    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
    /// <summary>
    /// Takes an unmanaged pointer, so the caller must copy the managed array into native memory
    /// first.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)] static extern bool WritePrinter(IntPtr h, IntPtr buf, int count, out int written);

    /// <summary>
    /// Created only in tray mode; it stays null in console and embedded modes, and SetStatus checks
    /// for that before using it.
    /// </summary>
    static NotifyIcon tray;
    static ToolStripMenuItem statusItem, autoItem;
    /// <summary>
    /// Thread-pool timer that drives Poll in tray mode; its callbacks run off the UI thread, which
    /// is why SetStatus posts control changes through ui.
    /// </summary>
    static System.Threading.Timer timer;
    /// <summary>
    /// Held in a static field so the mutex stays referenced, and owned, for as long as the process
    /// runs.
    /// </summary>
    static Mutex single;
    /// <summary>
    /// Set at the start of Poll and cleared in its finally, so a tick that arrives while the
    /// previous poll is still printing returns at once instead of starting a second pass over the
    /// same queue.
    /// </summary>
    volatile static bool busy = false;
    /// <summary>
    /// Last status text, shown in the tray menu, tooltip and balloon and printed by --once; its
    /// leading word decides the --once exit code.
    /// </summary>
    static string status = "Iniciant...";
    static System.Threading.SynchronizationContext ui; // per tocar la UI des del fil del temporitzador
    /// <summary>
    /// Shared by Poll, the tray menu handlers and the A4 path; the setup dialog returns a new
    /// object that replaces it as a whole.
    /// </summary>
    static Cfg cfg;
    static bool embedded = false; // mode --embedded: sota l'app de l'escriptori, amb protocol JSONL
    /// <summary>
    /// Starts at MinValue so the first PollA4 always sends hello; after that, hello is sent again
    /// once more than 60 seconds have passed.
    /// </summary>
    static DateTime helloA4 = DateTime.MinValue; // darrer hello + llista d'impressores (mode A4)
    /// <summary>
    /// Kept separate from status so Poll can combine the two, and so an A4 error text survives
    /// later cycles that print nothing.
    /// </summary>
    static string statusA4 = ""; // estat de la via A4, per separat del del TPV
    // Ordres de calaix a provar. La primera (buida) vol dir fer servir la que
    // envia el servidor amb cada tiquet.
    static readonly string[][] DRAWER = new string[][] {
        new string[] { "",                                        "La que envia el servidor (no la canviïs)" },
        new string[] { "1B 70 00 19 FA",                          "Pin 2 (ESC p 0 25 250)" },
        new string[] { "1B 70 01 19 FA",                          "Pin 5 (ESC p 1 25 250)" },
        new string[] { "1B 70 00 64 64",                          "Pin 2, pols llarg 200 ms (ESC p 0 100 100)" },
        new string[] { "1B 70 01 64 64",                          "Pin 5, pols llarg 200 ms (ESC p 1 100 100)" },
        new string[] { "1B 70 00 FF FF",                          "Pin 2, pols màxim 510 ms (ESC p 0 255 255)" },
        new string[] { "1B 70 30 37 79",                          "Pin 2 ASCII (ESC p '0' 55 121, la de FacturaScripts)" },
        new string[] { "1B 70 30 14 14",                          "Pin 2 ASCII, pols curt 40 ms (ESC p '0' 20 20)" },
        new string[] { "10 14 01 00 03",                          "Temps real pin 2 (DLE DC4 1 0 3)" },
        new string[] { "10 14 01 01 03",                          "Temps real pin 5 (DLE DC4 1 1 3)" },
        new string[] { "1B 70 00 64 64 1B 70 01 64 64",           "Els dos pins, 200 ms (pin 2 + pin 5)" }
    };

    /// <summary>
    /// Settings read from config.json. LoadCfg fills defaults for missing keys and returns null
    /// unless a server and at least one of token or a4Token are set.
    /// </summary>
    sealed class Cfg {
        public string name = "", server = "", token = "", windowsPrinter = "";
        /// <summary>
        /// Poll period in milliseconds; every place that uses it raises it to at least 1000.
        /// </summary>
        public int intervalMs = 2000; public bool verbose = false;
        /// <summary>
        /// LoadCfg and ShowSetup store this as uppercase hex pairs separated by spaces, which lets
        /// BuildSetupFull match it exactly against the DRAWER strings.
        /// </summary>
        public string drawerCmd = ""; // ordre del calaix en hex; "" = fer servir la del servidor
        public string a4Token = "";   // clau d'impressió A4
        public bool archivar = true;  // guardar còpia dels documents al disc
        public string archivo = "";   // carpeta d'arxiu ("" = Documents\CybeRio\Documentos impresos)
        public bool insecureTls = false; // acceptar qualsevol certificat del servidor
    }

    // --- rutes ---
    static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeRio", "PrintBridge"); } }
    /// <summary>
    /// A running copy counts as installed only when its path equals this one; SelfInstallIfNeeded
    /// copies the executable here, and CloseInstalled compares process paths against it.
    /// </summary>
    static string InstalledExe { get { return Path.Combine(InstallDir, "cyberio-print-bridge.exe"); } }
    /// <summary>
    /// Tray mode and SaveCfg always use this path; --embedded and --once use it only when no path
    /// is given.
    /// </summary>
    static string CfgPath { get { return Path.Combine(InstallDir, "config.json"); } }

    /// <summary>
    /// WinForms controls and the WScript.Shell COM object used for the Start menu shortcut expect a
    /// single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // Any first argument that starts with "--" selects console mode: no install step and no
        // tray, and the process exit code is whatever Consola returns.
        if (args.Length > 0 && args[0].StartsWith("--")) { AttachConsole(-1); Environment.ExitCode = Consola(args); return; }
        // When the program runs from any other path, it copies itself to the install folder,
        // starts that copy and exits here; if the install fails it returns false and this process
        // carries on from where it is.
        if (SelfInstallIfNeeded()) return; // ens hem instal·lat i re-llançat des d'allà
        // The mutex is requested with initial ownership; isNew is false when another process
        // already created it.
        bool isNew; single = new Mutex(true, MUTEX_NAME, out isNew);
        if (!isNew) {
            MessageBox.Show("El CybeRio Print Bridge ja està en marxa: és la icona de la impressora a la safata, al costat del rellotge.\n\nBotó dret a la icona ▸ «Configuració...» per canviar-ne les dades o provar el calaix.", "CybeRio Print Bridge");
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // TLS 1.0/1.1/1.2 (els .NET vells no activen el 1.2 per defecte)
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        cfg = LoadCfg(CfgPath);
        // On a first run, or when the config is unreadable or incomplete, the setup dialog comes
        // before everything else; cancelling it ends the program without writing a file.
        if (cfg == null) { cfg = ShowSetup(null); if (cfg == null) return; SaveCfg(cfg); }
        if (cfg.insecureTls) ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        // Captured on the UI thread before the timer starts, so SetStatus, which is called from
        // timer threads, can post tray updates back to this thread.
        ui = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        SetupTray();
        // Example: an intervalMs of 500 in the file still gives a 1000 ms period; the first tick
        // comes 1500 ms after start.
        int ms = Math.Max(1000, cfg.intervalMs);
        timer = new System.Threading.Timer(_ => Poll(), null, 1500, ms);
        // Runs the message loop without a main form; it ends when the tray's exit item calls
        // Application.Exit.
        Application.Run();
        // Keeps the mutex reachable until the loop returns, so the garbage collector cannot
        // release it while the tray is running.
        GC.KeepAlive(single);
    }

    // ====================== mode consola (proves, automatització, embegut) ======================
    static int Consola(string[] a) {
        // Each option prints its result to stdout and returns an exit code. Any exception that
        // reaches the outer catch prints "FAIL: message" and returns 1, while --once and
        // --embedded return their own codes.
        try {
            string op = a[0];
            switch (op) {
                case "--version": Console.WriteLine("CybeRio Print Bridge " + VERSION); return 0;
                case "--embedded": {
                    // The arguments are --embedded [config] [parentPid]; a missing or non-numeric
                    // pid stays 0, which turns off the parent watcher.
                    int pid = 0; if (a.Length > 2) int.TryParse(a[2], out pid);
                    return Embedded(a.Length > 1 ? a[1] : CfgPath, pid);
                }
                case "--printers": {
                    // Prints one JSON object, for example {"printers":["A","B"],"default":"A"};
                    // the default is "" if it cannot be read.
                    string def; List<object> l = Printers(out def);
                    Dictionary<string, object> d = new Dictionary<string, object>(); d["printers"] = l; d["default"] = def;
                    Console.WriteLine(new JavaScriptSerializer().Serialize(d));
                    return 0;
                }
                // The arguments are a printer name and a file. This option catches its own errors
                // and always answers with one JSON line: {"ok":true,"bytes":N} or
                // {"ok":false,"error":"..."}.
                case "--rawwin": // bytes en cru cap a una impressora de Windows; "-" = entrada estàndard
                    try {
                        string p = a.Length > 1 ? a[1] : "", file = a.Length > 2 ? a[2] : "-";
                        byte[] bytes = file == "-" ? LeerStdin() : File.ReadAllBytes(file);
                        // Empty input is rejected before the spooler is opened, so no blank job is
                        // queued.
                        if (bytes.Length == 0) throw new Exception("sense dades");
                        PrintWindows(p, bytes);
                        Console.WriteLine("{\"ok\":true,\"bytes\":" + bytes.Length + "}");
                        return 0;
                    } catch (Exception ex) { Console.WriteLine("{\"ok\":false,\"error\":" + Json(ex.Message) + "}"); return 1; }
                case "--testtcp": {
                    // The port defaults to 9100; a non-numeric port makes int.Parse throw, and the
                    // outer catch prints FAIL.
                    string ip = a.Length > 1 ? a[1] : ""; int port = a.Length > 2 ? int.Parse(a[2]) : 9100;
                    PrintTcp(ip, port, Sample());
                    Console.WriteLine("OK TCP " + ip + ":" + port);
                    return 0;
                }
                case "--testwin": {
                    string p = a.Length > 1 ? a[1] : "";
                    PrintWindows(p, Sample());
                    Console.WriteLine("OK WIN " + p);
                    return 0;
                }
                case "--drawer": {
                    string p = a.Length > 1 ? a[1] : "";
                    // Without an explicit command, row 1 of DRAWER is sent; row 0 holds an empty
                    // string, which ParseCmd rejects as an empty command.
                    byte[] d = ParseCmd(a.Length > 2 ? a[2] : DRAWER[1][0]);
                    PrintWindows(p, d);
                    Console.WriteLine("OK CALAIX " + p + " · " + Hex(d));
                    return 0;
                }
                case "--drawertcp": {
                    string ip = a.Length > 1 ? a[1] : ""; int port = a.Length > 2 ? int.Parse(a[2]) : 9100;
                    byte[] d = ParseCmd(a.Length > 3 ? a[3] : DRAWER[1][0]);
                    PrintTcp(ip, port, d);
                    Console.WriteLine("OK CALAIX TCP " + ip + ":" + port + " · " + Hex(d));
                    return 0;
                }
                case "--pdfwin": {
                    string p = a.Length > 1 ? a[1] : "", pdf = a.Length > 2 ? a[2] : "";
                    // The optional fourth argument is an output path, made absolute; a fifth
                    // argument of "real" is passed inverted in the slot where PollA4 passes
                    // AjustarPagina, so the page is fitted unless "real" is given.
                    string sortida = a.Length > 3 && a[3] != "" ? Path.GetFullPath(a[3]) : null;
                    bool real = a.Length > 4 && a[4] == "real";
                    int pagines = PdfPrinter.Print(File.ReadAllBytes(pdf), p, 1, "A4", "auto", "CybeRio prova", sortida, !real);
                    Console.WriteLine("OK PDF " + p + " · " + pagines + " pàgina(es)");
                    return 0;
                }
                case "--once": {
                    // This path skips Main's setup, so the TLS protocol set and the config have to
                    // be applied here before polling.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    cfg = LoadCfg(a.Length > 1 ? a[1] : CfgPath);
                    if (cfg == null) throw new Exception("configuració buida o sense servidor/token");
                    if (cfg.insecureTls) ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                    // Runs exactly one synchronous poll cycle; ui is null here, so SetStatus only
                    // updates the status fields.
                    Poll();
                    Console.WriteLine(status);
                    if (cfg.token != "" && statusA4 != "") Console.WriteLine(statusA4);
                    // Returns 2 when the status starts with one of the failure prefixes set by
                    // PollTpv (error, no connection, invalid reply), and 0 otherwise. With only an
                    // A4 key, status holds the A4 text, which starts with "A4:", so the result is
                    // 0.
                    return status.StartsWith("error") || status.StartsWith("sense") || status.StartsWith("resposta") ? 2 : 0;
                }
                case "--setupshot": {
                    // Builds the setup form with sample values and saves a picture of it to a file
                    // (setup.png by default), without running it as a dialog or saving any config.
                    Application.EnableVisualStyles();
                    Cfg demo = new Cfg();
                    demo.name = "Comerç Mostra"; demo.server = "https://elteu.cyberio.example";
                    demo.token = "TOKEN-DEL-TERMINAL"; demo.a4Token = "CLAU-DE-L-ORDINADOR"; demo.drawerCmd = DRAWER[3][0];
                    Form f = BuildSetup(demo);
                    // Placing the form far off screen lets it be created and painted without being
                    // seen; DoEvents processes the paint messages before DrawToBitmap copies the
                    // form.
                    f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-3000, -3000); f.ShowInTaskbar = false;
                    f.Show();
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(a.Length > 1 ? a[1] : "setup.png");
                    }
                    f.Close();
                    Console.WriteLine("OK " + f.Width + "x" + f.Height);
                    return 0;
                }
            }
            // Reached only when no case matched; the throw lands in the catch below and becomes
            // "FAIL: ..." with exit code 1.
            throw new Exception("opció desconeguda: " + op);
        } catch (Exception ex) { Console.WriteLine("FAIL: " + ex.Message); return 1; }
    }

    // Mode embegut: sense safata; cada esdeveniment surt per stdout com una línia JSON.
    // Acaba quan es tanca el procés pare, quan arriba «quit» o quan es tanca l'entrada.
    static int Embedded(string cfgPath, int parentPid) {
        // Read by Emit; outside this mode Emit writes nothing.
        embedded = true;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        cfg = LoadCfg(cfgPath);
        // Exit code 2 means the config could not be loaded and 3 means another instance holds the
        // mutex; a config failure returns before the mutex is created.
        if (cfg == null) { Emit("fatal", ",\"msg\":\"config\""); return 2; }
        if (cfg.insecureTls) ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        bool isNew; single = new Mutex(true, MUTEX_NAME, out isNew);
        if (!isNew) { Emit("busy", ""); return 3; }
        if (parentPid > 0) {
            // The watcher ends this process when the parent exits. If the pid does not exist,
            // GetProcessById throws, the empty catch swallows it, and the process exits straight
            // away.
            Thread watch = new Thread(() => { try { Process.GetProcessById(parentPid).WaitForExit(); } catch {} Environment.Exit(0); });
            watch.IsBackground = true; watch.Start();
        }
        // Reads stdin line by line; a line reading "quit" (spaces around it ignored) or the end of
        // input exits the process, so closing the parent's pipe stops the bridge.
        Thread input = new Thread(() => {
            try { string line; while ((line = Console.In.ReadLine()) != null) if (line.Trim() == "quit") break; } catch {}
            Environment.Exit(0);
        });
        input.IsBackground = true; input.Start();
        // The first line on stdout, for example
        // {"ev":"ready","ts":"...","version":"1.6","pc":"NAME"}.
        Emit("ready", ",\"version\":\"" + VERSION + "\",\"pc\":" + Json(Environment.MachineName));
        // Polls on this thread with no exit condition; the process ends only through
        // Environment.Exit on one of the two background threads, or when it is terminated from
        // outside.
        while (true) { Poll(); Thread.Sleep(Math.Max(1000, cfg.intervalMs)); }
    }

    /// <summary>
    /// Writes one JSON object per line: ev, then a round-trip ISO 8601 timestamp, then extra
    /// appended as is. Extra must therefore be empty or start with a comma followed by valid JSON
    /// members.
    /// </summary>
    static void Emit(string ev, string extra) {
        if (!embedded) return;
        try {
            Console.Out.WriteLine("{\"ev\":\"" + ev + "\",\"ts\":\"" + DateTime.Now.ToString("o") + "\"" + extra + "}");
            // Flushing after each line lets a parent reading the pipe see each event straight
            // away; write errors, such as a closed pipe, are ignored.
            Console.Out.Flush();
        } catch {}
    }
    /// <summary>
    /// Serialising a bare string gives a quoted, escaped JSON literal; that is how free text such
    /// as error messages goes into the hand-built JSON lines, and null becomes "".
    /// </summary>
    static string Json(string s) { return new JavaScriptSerializer().Serialize(s ?? ""); }
    static byte[] LeerStdin() {
        // Reads stdin to the end, so --rawwin with "-" waits until the writer closes its side.
        using (Stream i = Console.OpenStandardInput()) using (MemoryStream m = new MemoryStream()) { i.CopyTo(m); return m.ToArray(); }
    }

    /// <summary>
    /// The same list feeds --printers and the A4 hello payload; the default name stays "" if
    /// reading it throws.
    /// </summary>
    static List<object> Printers(out string predeterminada) {
        List<object> l = new List<object>();
        foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) l.Add(p);
        predeterminada = "";
        try { predeterminada = new System.Drawing.Printing.PrinterSettings().PrinterName; } catch {}
        return l;
    }

    // ====================== configuració (config.json) ======================
    // UTF-8 sense BOM
    static System.Text.Encoding Utf8SenseBom { get { return new UTF8Encoding(false); } }
    /// <summary>
    /// A missing file, invalid JSON or JSON that is not an object all end in null. A null
    /// dictionary makes Str return "" and the first ContainsKey throw, which the catch turns into
    /// null, and Main treats that as a first run.
    /// </summary>
    static Cfg LoadCfg(string path) {
        try {
            if (!File.Exists(path)) return null;
            var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
            Cfg c = new Cfg();
            // Trailing slashes are removed so URLs built as server + "/TpvPrintQueue" never
            // contain a double slash.
            c.name = Str(d, "name"); c.server = Str(d, "server").TrimEnd('/'); c.token = Str(d, "token");
            c.windowsPrinter = Str(d, "windowsPrinter");
            // A non-numeric intervalMs falls back to 2000 through ToInt.
            c.intervalMs = d.ContainsKey("intervalMs") ? ToInt(d["intervalMs"], 2000) : 2000;
            // A stored command that does not parse becomes "", which means the drawer command sent
            // by the server is used.
            c.drawerCmd = NormCmd(Str(d, "drawerCmd"));
            c.a4Token = Str(d, "a4Token");
            c.insecureTls = d.ContainsKey("insecureTls") && d["insecureTls"] != null && Convert.ToBoolean(d["insecureTls"]);
            // Archiving defaults to on: it is off only when the key holds a value that
            // Convert.ToBoolean reads as false.
            c.archivar = !d.ContainsKey("archivar") || d["archivar"] == null || Convert.ToBoolean(d["archivar"]);
            c.archivo = Str(d, "archivo");
            c.verbose = d.ContainsKey("verbose") && d["verbose"] != null && Convert.ToBoolean(d["verbose"]);
            // A usable config needs the server plus the TPV token, the A4 key, or both.
            if (c.server == "" || (c.token == "" && c.a4Token == "")) return null;
            return c;
        } catch { return null; }
    }

    
    /// <summary>
    /// Writes every Cfg field to the fixed CfgPath, not to a path that --once or --embedded may
    /// have loaded from, and creates the folder first.
    /// </summary>
    static void SaveCfg(Cfg c) {
        Dictionary<string, object> d = new Dictionary<string, object>();
        d["name"] = c.name; d["server"] = c.server.TrimEnd('/'); d["token"] = c.token; d["windowsPrinter"] = c.windowsPrinter;
        d["intervalMs"] = c.intervalMs; d["verbose"] = c.verbose; d["drawerCmd"] = c.drawerCmd; d["a4Token"] = c.a4Token; d["insecureTls"] = c.insecureTls;
        d["archivar"] = c.archivar; d["archivo"] = c.archivo;
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
        // The encoding has no byte order mark, so the file starts directly with "{".
        File.WriteAllText(CfgPath, new JavaScriptSerializer().Serialize(d), Utf8SenseBom);
    }

    /// <summary>
    /// Missing keys and JSON nulls both read as ""; non-string values are turned into text with
    /// ToString.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) { return (d != null && d.ContainsKey(k) && d[k] != null) ? d[k].ToString() : ""; }

    // ajustar a la pàgina: per defecte s'ajusta, tret de les etiquetes
    // (clau «etiquetas...»), que van a mida real. El valor explícit d'«escala» sempre mana.
    static bool AjustarPagina(Dictionary<string, object> j) {
        // An explicit "escala" of "real" or "ajustar" wins; any other value falls through to the
        // "clave" rule. Example: clave "etiquetas_envio" with no escala gives false, and clave
        // "factura" gives true.
        string e = Str(j, "escala"); if (e == "real") return false; if (e == "ajustar") return true;
        return !Str(j, "clave").StartsWith("etiquetas");
    }
    /// <summary>
    /// Non-numeric text and numbers outside the int range return def instead of throwing.
    /// </summary>
    static int ToInt(object o, int def) { try { return Convert.ToInt32(o); } catch { return def; } }

    // Ordre -> bytes. O bé hexadecimal en parelles (amb espais, comes, guions o
    // dos punts opcionals), o bé text amb trossos hexadecimals entre <...>,
    // p. ex. <1B>p0<1414>.
    static byte[] ParseCmd(string s) {
        // Example: "<1B>p0<1414>" gives 1B, then the codes of 'p' and '0', then 14 14, five bytes
        // in all; "1B 70 00 19 FA" is read entirely as hex and also gives five bytes.
        s = (s ?? "").Trim();
        List<byte> o = new List<byte>();
        // Any '<' switches to mixed mode; without one, the whole string must be hex.
        if (s.IndexOf('<') >= 0) {
            int i = 0;
            while (i < s.Length) {
                if (s[i] == '<') {
                    int end = s.IndexOf('>', i + 1);
                    if (end < 0) throw new Exception("falta el «>»");
                    HexInto(s.Substring(i + 1, end - i - 1), o);
                    i = end + 1;
                } else {
                    // Literal characters are copied as one byte each, so only code points up to
                    // 255 are accepted.
                    if (s[i] > 255) throw new Exception("caràcter no vàlid: " + s[i]);
                    o.Add((byte)s[i]);
                    i++;
                }
            }
        } else HexInto(s, o);
        // The result must be 1 to 64 bytes; empty input reaches this check and throws, and NormCmd
        // turns that into "".
        if (o.Count == 0 || o.Count > 64) throw new Exception("ordre buida o massa llarga");
        return o.ToArray();
    }
    /// <summary>
    /// Spaces, commas, hyphens, colons and tabs are ignored; the remaining digits are then paired
    /// whatever the separators were, so "1B7 0" parses the same as "1B 70".
    /// </summary>
    static void HexInto(string s, List<byte> o) {
        StringBuilder p = new StringBuilder();
        foreach (char c in s) {
            if (Uri.IsHexDigit(c)) p.Append(c);
            else if (c != ' ' && c != ',' && c != '-' && c != ':' && c != '\t') throw new Exception("no és hexadecimal: «" + s + "»");
        }
        // An odd digit count such as "1B 7" is rejected rather than padded.
        if (p.Length % 2 != 0) throw new Exception("hexadecimal amb un nombre senar de xifres: «" + s + "»");
        for (int n = 0; n < p.Length; n += 2) o.Add(Convert.ToByte(p.ToString(n, 2), 16));
    }
    /// <summary>
    /// BitConverter gives uppercase pairs joined by hyphens, such as "1B-70-00"; replacing the
    /// hyphens gives the "1B 70 00" form that is stored in the config and shown in the UI.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", " "); }

    // "" si l'ordre no és vàlida: la normalització no pot trencar la configuració
    static string NormCmd(string s) { try { return string.IsNullOrEmpty((s ?? "").Trim()) ? "" : Hex(ParseCmd(s)); } catch { return ""; } }

    // el tiquet només porta ordres de calaix (ESC p / DLE DC4, amb ESC @ i salts de línia)
    static bool IsDrawerOnly(byte[] d) {
        // Null data, empty data and data over 48 bytes are never treated as drawer-only.
        if (d == null || d.Length == 0 || d.Length > 48) return false;
        int i = 0, n = 0;
        while (i < d.Length) {
            // A drawer command is the two-byte prefix plus three parameter bytes, and i + 4 <
            // Length checks that all five are present; a cut-off command falls through to the last
            // branch and returns false.
            if (d[i] == 0x1B && i + 1 < d.Length && d[i + 1] == 0x70 && i + 4 < d.Length) { i += 5; n++; }
            else if (d[i] == 0x10 && i + 1 < d.Length && d[i + 1] == 0x14 && i + 4 < d.Length) { i += 5; n++; }
            else if (d[i] == 0x1B && i + 1 < d.Length && d[i + 1] == 0x40) i += 2;
            else if (d[i] == 0x0A || d[i] == 0x0D) i++;
            else return false;
        }
        // Example: 1B 40 1B 70 00 19 FA 0A scans as a reset, one drawer command and a newline, so
        // n is 1 and the result is true; data holding only resets and newlines gives n 0 and
        // false.
        return n > 0;
    }

    // Etiqueta de cada pas de la prova: el número en gran i el nom de l'ordre, en text pla.
    static byte[] DrawerLabel(int n, int total, string nom) {
        // Starts with a printer reset, prints "PROVA CALAIX n/total" after a print-mode sequence,
        // sends the print-mode sequence again with a zero byte, then prints the command's name
        // reduced to ASCII and a blank line.
        string s = "\x1B" + "@" + "\x1B" + "!" + "0" + "PROVA CALAIX " + n + "/" + total + "\n" + "\x1B" + "!" + "\x00" + Ascii(nom) + "\n" + "\n";
        // Code page 28591 (ISO-8859-1) maps each character from 0 to 255 to the byte of the same
        // value, so control characters written as \x1B and \x00 reach the printer unchanged.
        return Encoding.GetEncoding(28591).GetBytes(s);
    }
    static string Ascii(string s) {
        // FormD splits accented letters into a base letter plus combining marks; keeping only
        // characters below 128 leaves the base letter, so "à" becomes "a", and characters with no
        // ASCII base disappear.
        string d = s.Normalize(System.Text.NormalizationForm.FormD);
        StringBuilder o = new StringBuilder();
        foreach (char c in d) if (c < 128) o.Append(c);
        return o.ToString();
    }

    // ====================== configuració (primer ús) ======================
    static Form BuildSetup(Cfg init) { return BuildSetupFull(init).f; }
    /// <summary>
    /// Holds the setup form's controls plus the state of a test-all run: tAll schedules the steps,
    /// and next is the DRAWER index to send on the next step.
    /// </summary>
    sealed class Setup {
        public Form f; public TextBox tName, tServer, tToken, tA4, tHex;
        public ComboBox cmb, cmbDrawer; public CheckBox chkAuto, chkLabel; public Label lblDrawer;
        public Button bAll; public System.Windows.Forms.Timer tAll; public int next;
    }
    // formulari de configuració, amb la prova de la impressora i del calaix
    static Setup BuildSetupFull(Cfg init) {
        // Builds the form but does not show it; ShowSetup runs it as a modal dialog and
        // --setupshot draws it to a bitmap. Every control is placed at fixed pixel coordinates
        // inside a 440x608 client area.
        Setup s = new Setup();
        Form f = new Form(); s.f = f; f.Text = "CybeRio Print Bridge " + VERSION + " — configuració";
        f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterScreen; f.MaximizeBox = false; f.MinimizeBox = false; f.ClientSize = new Size(440, 608);
        try { f.Icon = MakeIcon(); } catch {}
        // L and T add a label or a text box at a given vertical position, with the same left
        // margin and width.
        Action<string, int> L = (t, y) => { Label l = new Label(); l.Text = t; l.SetBounds(16, y, 410, 16); f.Controls.Add(l); };
        Func<int, TextBox> T = y => { TextBox tb = new TextBox(); tb.SetBounds(16, y, 408, 23); f.Controls.Add(tb); return tb; };
        L("Nom del negoci", 12); s.tName = T(30);
        L("URL del teu CybeRio (p.ex. https://elteu.cyberio.example)", 60); s.tServer = T(78);
        L("Token del terminal del TPV (buit si aquest PC no imprimeix tiquets)", 108); s.tToken = T(126);
        L("Clau d'impressió A4 (CybeRio ▸ Administració ▸ Sistema ▸ Impressores)", 156); s.tA4 = T(174);
        L("Impressora USB/sistema per als tiquets (buit si imprimeixes per xarxa/IP)", 206);
        ComboBox cmb = new ComboBox(); s.cmb = cmb; cmb.DropDownStyle = ComboBoxStyle.DropDownList; cmb.SetBounds(16, 224, 408, 23); f.Controls.Add(cmb);
        // Item 0 is the "none" entry, so each printer's combo index is one more than its index in
        // InstalledPrinters, and SelectedPrinter treats index 0 as no printer.
        cmb.Items.Add("— Cap (només xarxa/IP) —"); foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) cmb.Items.Add(p); cmb.SelectedIndex = 0;
        Button bT = new Button(); bT.Text = "Provar impressora"; bT.SetBounds(16, 256, 160, 28); f.Controls.Add(bT);
        bT.Click += delegate {
            string p = SelectedPrinter(s); if (p == "") { MessageBox.Show("Tria una impressora de la llista per provar-la.", "Provar"); return; }
            try { PrintWindows(p, Sample()); MessageBox.Show("Enviat a «" + p + "». Mira la impressora.", "Provar"); } catch (Exception ex) { MessageBox.Show("Error: " + ex.Message, "Provar"); }
        };
        GroupBox gb = new GroupBox(); gb.Text = "Calaix portamonedes (endollat a la impressora)"; gb.SetBounds(10, 296, 420, 236); f.Controls.Add(gb);
        Label lb = new Label(); lb.Text = "Ordre per obrir-lo (la que es desa s'aplica als tiquets del TPV):"; lb.SetBounds(8, 22, 404, 16); gb.Controls.Add(lb);
        ComboBox cd = new ComboBox(); s.cmbDrawer = cd; cd.DropDownStyle = ComboBoxStyle.DropDownList; cd.SetBounds(8, 40, 404, 23);
        // Combo indices match DRAWER indices; row 0 shows only its description, and the other rows
        // show description and hex.
        foreach (string[] o in DRAWER) cd.Items.Add(o[0] == "" ? o[1] : o[1] + "  —  " + o[0]);
        // Added last, so its index is DRAWER.Length.
        cd.Items.Add(DRAWER_CUSTOM);
        gb.Controls.Add(cd);
        Label lh = new Label(); lh.Text = "Ordre pròpia (hex 1B 70 00 19 FA o bé <1B>p0<1414>):"; lh.SetBounds(8, 70, 404, 16); gb.Controls.Add(lh);
        TextBox th = new TextBox(); s.tHex = th; th.SetBounds(8, 88, 404, 23); gb.Controls.Add(th);
        Button bD = new Button(); bD.Text = "Obrir calaix"; bD.SetBounds(8, 120, 130, 28); gb.Controls.Add(bD);
        s.bAll = new Button(); s.bAll.Text = "Provar-les totes"; s.bAll.SetBounds(144, 120, 130, 28); gb.Controls.Add(s.bAll);
        s.chkLabel = new CheckBox(); s.chkLabel.Text = "Imprimir el número"; s.chkLabel.Checked = true; s.chkLabel.SetBounds(284, 124, 130, 20); gb.Controls.Add(s.chkLabel);
        s.lblDrawer = new Label(); s.lblDrawer.SetBounds(8, 156, 404, 72);
        s.lblDrawer.Text = "«Provar-les totes» envia les ordres d'una en una, cada 4 segons, i marca a la llista la que està provant. Quan el calaix faci clac, prem «Aturar»: la que queda triada és la bona. Després, «Desar i iniciar».";
        gb.Controls.Add(s.lblDrawer);
        cd.SelectedIndex = 0;
        // The hex box can be edited only while the custom entry is selected, and ChosenDrawer
        // reads it only in that case.
        cd.SelectedIndexChanged += delegate { th.Enabled = (cd.SelectedIndex == DRAWER.Length); };
        th.Enabled = false;
        bD.Click += delegate {
            string p = SelectedPrinter(s); if (p == "") { MessageBox.Show("Tria la impressora on està endollat el calaix.", "Calaix"); return; }
            // With true, ChosenDrawer never returns null: the server entry is replaced by row 1,
            // so the button always sends a command.
            try { byte[] d = ChosenDrawer(s, true); PrintWindows(p, d); s.lblDrawer.Text = "Enviat a «" + p + "»: " + Hex(d) + ". Si no s'ha obert, prova una altra ordre o «Provar-les totes»."; }
            catch (Exception ex) { MessageBox.Show("Error: " + ex.Message, "Calaix"); }
        };
        // A WinForms timer, so DrawerStep runs on the UI thread and can change controls directly;
        // a step every 4 s matches the wording in lblDrawer.
        s.tAll = new System.Windows.Forms.Timer(); s.tAll.Interval = 4000; s.tAll.Tick += delegate { DrawerStep(s); };
        s.bAll.Click += delegate {
            // A second click stops the run. DrawerStep increments next after selecting a row, so
            // next - 1 is the test just sent, and the combo still shows it, ready to be saved.
            if (s.tAll.Enabled) { s.tAll.Stop(); s.bAll.Text = "Provar-les totes"; s.lblDrawer.Text = "Aturat a la prova " + (s.next - 1) + ": «" + DRAWER[s.cmbDrawer.SelectedIndex][1] + "». Si és la que ha obert el calaix, prem «Desar i iniciar»."; return; }
            if (SelectedPrinter(s) == "") { MessageBox.Show("Tria la impressora on està endollat el calaix.", "Calaix"); return; }
            // The first command is sent straight away, and the timer sends the rest.
            s.next = 1; s.bAll.Text = "Aturar"; DrawerStep(s); s.tAll.Start();
        };
        s.chkAuto = new CheckBox(); s.chkAuto.Text = "Iniciar amb Windows automàticament"; s.chkAuto.SetBounds(16, 542, 300, 20); f.Controls.Add(s.chkAuto);
        s.chkAuto.Checked = true;
        Button bOk = new Button(); bOk.Text = "Desar i iniciar"; bOk.SetBounds(210, 570, 120, 30); f.Controls.Add(bOk);
        // Setting DialogResult on the buttons makes ShowDialog close the form and return OK or
        // Cancel; ShowSetup shows the same form again when validation fails.
        bOk.DialogResult = DialogResult.OK;
        Button bNo = new Button(); bNo.Text = "Cancel·lar"; bNo.SetBounds(336, 570, 90, 30); f.Controls.Add(bNo);
        bNo.DialogResult = DialogResult.Cancel;
        f.AcceptButton = bOk; f.CancelButton = bNo;
        // En tancar el formulari, la prova del calaix no s'ha de quedar corrent
        f.FormClosing += delegate { s.tAll.Stop(); };
        if (init != null) {
            s.tName.Text = init.name; s.tServer.Text = init.server; s.tToken.Text = init.token; s.tA4.Text = init.a4Token;
            // IndexOf returns -1 for a saved printer that is no longer installed, and index 0 is
            // the "none" entry, so only i > 0 changes the selection.
            if (init.windowsPrinter != "") { int i = cmb.Items.IndexOf(init.windowsPrinter); if (i > 0) cmb.SelectedIndex = i; }
            s.chkAuto.Checked = IsAutostart();
            // The saved command is searched for from row 1 onward; a match selects that row, and
            // anything else selects the custom entry and puts the hex into the box.
            if (init.drawerCmd != "") { int found = -1; for (int n = 1; n < DRAWER.Length; n++) if (DRAWER[n][0] == init.drawerCmd) found = n; if (found > 0) cd.SelectedIndex = found; else { cd.SelectedIndex = DRAWER.Length; th.Text = init.drawerCmd; } }
        }
        return s;
    }
    /// <summary>
    /// Returns "" when no printer is chosen; the button handlers check for it and show a message
    /// instead of printing.
    /// </summary>
    static string SelectedPrinter(Setup s) { return s.cmb.SelectedIndex > 0 ? s.cmb.SelectedItem.ToString() : ""; }
    /// <summary>
    /// The custom entry parses the text box and can throw; a real row parses its hex. The server
    /// entry, or no selection (-1), gives null when saving, meaning the server's command is kept,
    /// and row 1 when testing.
    /// </summary>
    static byte[] ChosenDrawer(Setup s, bool paraProbar) {
        int i = s.cmbDrawer.SelectedIndex;
        if (i == DRAWER.Length) return ParseCmd(s.tHex.Text);
        if (i <= 0) return paraProbar ? ParseCmd(DRAWER[1][0]) : null;
        return ParseCmd(DRAWER[i][0]);
    }
    // --- un pas de «Provar-les totes» ---
    // Tria a la llista l'ordre següent, n'imprimeix l'etiqueta (si cal) i l'envia.
    // Quan el calaix fa clac, l'usuari atura la prova i la llista queda amb
    // l'última ordre provada.
    static void DrawerStep(Setup s) {
        // total leaves out row 0, so a run sends rows 1 to total. With the 11 DRAWER rows, total
        // is 10, next goes from 1 to 10, and the step after the tenth stops the timer.
        int total = DRAWER.Length - 1;
        if (s.next > total) { s.tAll.Stop(); s.bAll.Text = "Provar-les totes"; s.lblDrawer.Text = "Fetes les " + total + " proves. Si alguna ha obert el calaix, tria-la a la llista i prem «Desar i iniciar». Si no l'ha obert cap, revisa el cable (a la presa RJ11 del calaix), la clau del calaix i l'alimentació de la impressora."; return; }
        int i = s.next++;
        s.cmbDrawer.SelectedIndex = i;
        string p = SelectedPrinter(s);
        try {
            // With labels on, the label is sent as its own print job and the thread waits 400 ms
            // before the drawer command, so the number prints first; the UI thread is blocked
            // during that wait.
            if (s.chkLabel.Checked) { PrintWindows(p, DrawerLabel(i, total, DRAWER[i][1])); Thread.Sleep(400); }
            PrintWindows(p, ParseCmd(DRAWER[i][0]));
            s.lblDrawer.Text = "Prova " + i + " de " + total + ": " + DRAWER[i][1] + " (" + DRAWER[i][0] + "). Si el calaix fa clac, prem «Aturar».";
        } catch (Exception ex) { s.tAll.Stop(); s.bAll.Text = "Provar-les totes"; s.lblDrawer.Text = "Error a la prova " + i + ": " + ex.Message; }
    }

    
    /// <summary>
    /// Shows the form modally until the data is valid or the user cancels. It returns a new Cfg on
    /// OK and null on cancel, and the form is disposed in every case.
    /// </summary>
    static Cfg ShowSetup(Cfg init) {
        Setup su = BuildSetupFull(init);
        Form f = su.f;
        try {
            byte[] d;
            while (true) {
                if (f.ShowDialog() != DialogResult.OK) return null;
                string server = su.tServer.Text.Trim(), token = su.tToken.Text.Trim(), a4 = su.tA4.Text.Trim();
                // A validation failure shows a message and goes back to ShowDialog, with the
                // entered values still in the controls.
                if (server == "" || (token == "" && a4 == "")) { MessageBox.Show("Cal la URL del servidor i el token del terminal del TPV o la clau d'impressió A4 (o les dues).", "Falten dades"); continue; }
                string cmd = "";
                // An invalid custom command also reopens the dialog; a valid one is stored as
                // normalised hex, and the server entry is stored as "".
                try { d = ChosenDrawer(su, false); cmd = d == null ? "" : Hex(d); } catch (Exception ex) { MessageBox.Show("L'ordre del calaix no és vàlida: " + ex.Message, "Calaix"); continue; }
                if (!server.StartsWith("http", StringComparison.OrdinalIgnoreCase)) server = "https://" + server;
                Cfg c = new Cfg(); c.name = su.tName.Text.Trim(); c.server = server.TrimEnd('/');
                c.token = token; c.a4Token = a4; c.windowsPrinter = SelectedPrinter(su);
                // The autostart checkbox is written to the registry here, before the caller saves
                // the config; the interval is copied from the previous config, or defaults to
                // 2000.
                c.intervalMs = init != null ? init.intervalMs : 2000; c.drawerCmd = cmd; SetAutostart(su.chkAuto.Checked);
                // Fields with no control on the form keep their previous values; on a first run
                // they keep the Cfg defaults.
                if (init != null) { c.archivar = init.archivar; c.archivo = init.archivo; c.insecureTls = init.insecureTls; c.verbose = init.verbose; }
                return c;
            }
        } finally { if (f != null) f.Dispose(); }
    }

    // ====================== safata ======================
    static void SetupTray() {
        // Builds the tray icon and its menu; the menu handlers run on the UI thread, so they can
        // show dialogs directly.
        tray = new NotifyIcon();
        // If drawing the custom icon throws, the standard application icon is used so the tray
        // entry still appears.
        try { tray.Icon = MakeIcon(); } catch { tray.Icon = SystemIcons.Application; }
        tray.Text = "CybeRio Print Bridge " + VERSION; tray.Visible = true;
        ContextMenuStrip menu = new ContextMenuStrip();
        statusItem = new ToolStripMenuItem("Estat: iniciant..."); statusItem.Enabled = false; menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Configuració...", null, delegate {
            Cfg newCfg = ShowSetup(cfg);
            // A new config is saved and the timer is rescheduled with the new interval, with its
            // next tick after 500 ms; RefreshAuto then syncs the menu check mark with the
            // registry.
            if (newCfg != null) { cfg = newCfg; SaveCfg(cfg); if (timer != null) timer.Change(500, Math.Max(1000, cfg.intervalMs)); }
            RefreshAuto();
        }));
        menu.Items.Add(new ToolStripMenuItem("Obrir calaix", null, delegate {
            if (cfg.windowsPrinter == "") { MessageBox.Show("Tria a «Configuració...» la impressora on està endollat el calaix.", "Calaix"); return; }
            // Sends the saved command, or row 1 when the server's command is selected, since this
            // menu item has no ticket to take a command from.
            try { PrintWindows(cfg.windowsPrinter, ParseCmd(cfg.drawerCmd != "" ? cfg.drawerCmd : DRAWER[1][0])); SetStatus("calaix obert " + DateTime.Now.ToString("HH:mm:ss")); }
            catch (Exception ex) { MessageBox.Show("Error: " + ex.Message, "Calaix"); }
        }));
        // Each click reads the registry state and inverts it, rather than relying on the menu's
        // check mark.
        autoItem = new ToolStripMenuItem("Iniciar amb Windows", null, delegate { SetAutostart(!IsAutostart()); RefreshAuto(); });
        autoItem.Checked = IsAutostart(); menu.Items.Add(autoItem);
        menu.Items.Add(new ToolStripSeparator());
        // Hiding the icon first removes it from the tray at once; Application.Exit ends
        // Application.Run in Main.
        menu.Items.Add(new ToolStripMenuItem("Sortir", null, delegate { tray.Visible = false; Application.Exit(); }));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { tray.ShowBalloonTip(3000, "CybeRio Print Bridge " + VERSION, status, ToolTipIcon.Info); };
    }
    static void RefreshAuto() { if (autoItem != null) autoItem.Checked = IsAutostart(); }
    /// <summary>
    /// Updates the shared status and, in embedded mode, emits a status event; its tpv field is ""
    /// when no TPV token is configured.
    /// </summary>
    static void SetStatus(string s) {
        status = s;
        Emit("status", ",\"tpv\":" + Json(cfg != null && cfg.token != "" ? s : "") + ",\"a4\":" + Json(statusA4));
        // Called from timer and embedded threads, so control changes are posted to the UI context,
        // and nothing is posted when ui is null. NotifyIcon.Text rejects long text, hence the cut
        // to 62 characters.
        if (ui != null) ui.Post(_ => { try { if (statusItem != null) statusItem.Text = "Estat: " + s; string t = "CybeRio Bridge - " + s; if (t.Length > 62) t = t.Substring(0, 62); if (tray != null) tray.Text = t; } catch {} }, null);
    }

    // ====================== bucle: servidor -> impressora ======================
    static void Poll() {
        // Returns at once while a previous poll is still running; the finally clears the flag even
        // when a poll throws.
        if (busy) return; busy = true;
        try {
            if (cfg.token != "") PollTpv(); // mode TPV: només si hi ha punt d'impressió TPV configurat
            // With both paths configured the status reads "TPV text · A4 text", using the status
            // PollTpv has just set; with only A4 it is the A4 text alone.
            if (cfg.a4Token != "") { PollA4(); SetStatus(cfg.token != "" ? status + " · " + statusA4 : statusA4); }
        } finally { busy = false; }
    }
    /// <summary>
    /// One TPV cycle: fetch the queue, print each ticket, then acknowledge in one request only the
    /// ids that printed; skipped and failed tickets are left out of the acknowledgement.
    /// </summary>
    static void PollTpv() {
        try {
            string url = cfg.server + "/TpvPrintQueue?t=" + Uri.EscapeDataString(cfg.token);
            string json = HttpGet(url);
            var data = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            // The reply must be a JSON object with ok true; anything else sets the status and ends
            // the cycle without an acknowledgement.
            if (data == null || !((data.ContainsKey("ok") && Convert.ToBoolean(data["ok"])))) { SetStatus("resposta del servidor no vàlida"); return; }
            // A missing "tickets" key, or one that is not an array, is treated as an empty list.
            object[] tickets = data.ContainsKey("tickets") ? data["tickets"] as object[] : new object[0];
            if (tickets == null) tickets = new object[0];
            List<int> done = new List<int>();
            foreach (object o in tickets) {
                var t = o as Dictionary<string, object>; if (t == null) continue;
                int id = ToInt(t.ContainsKey("id") ? t["id"] : 0, 0);
                bool b64 = t.ContainsKey("base64") && Convert.ToBoolean(t["base64"]);
                string body = Str(t, "body");
                // The body is either base64-encoded raw bytes or text converted one character per
                // byte with code page 28591, so characters 0 to 255 keep their byte values.
                byte[] bytes = b64 ? Convert.FromBase64String(body) : Encoding.GetEncoding(28591).GetBytes(body);
                var conf = t.ContainsKey("cfg") ? t["cfg"] as Dictionary<string, object> : null;
                // Tickets without a "cfg" object are skipped and not acknowledged.
                if (conf == null) continue;
                // si el tiquet només obre el calaix, s'hi fa servir l'ordre configurada en aquest PC
                if (cfg.drawerCmd != "" && IsDrawerOnly(bytes)) bytes = ParseCmd(cfg.drawerCmd);
                // "red" sends to ip and p (default 9100) over TCP; "shared" and "usb" go through
                // the Windows spooler; any other kind prints nothing and is not acknowledged.
                string kind = Str(conf, "c");
                try {
                    if (kind == "red") {
                        string ip = Str(conf, "ip"); int port = conf.ContainsKey("p") ? ToInt(conf["p"], 9100) : 9100;
                        PrintTcp(ip, port, bytes); done.Add(id); Emit("printed", ",\"id\":" + id + ",\"kind\":\"red\"");
                    } else if (kind == "shared" || kind == "usb") {
                        // A Windows, qualsevol impressora (USB o de xarxa) es mou pel sistema;
                        // la del servidor només val si aquest PC no en té cap configurada.
                        string pn = cfg.windowsPrinter != "" ? cfg.windowsPrinter : Str(conf, "n");
                        // The printer saved on this PC takes priority over the name "n" sent by
                        // the server.
                        PrintWindows(pn, bytes); done.Add(id); Emit("printed", ",\"id\":" + id + ",\"kind\":\"" + kind + "\",\"printer\":" + Json(pn));
                    }
                } catch (Exception ex) { Emit("error", ",\"id\":" + id + ",\"msg\":" + Json(ex.Message)); SetStatus("error #" + id + ": " + ex.Message); }
            }
            // If the acknowledgement request throws, the outer catch reports no connection and the
            // tickets printed in this cycle stay unacknowledged.
            if (done.Count > 0) { HttpAck(done); SetStatus("imprès " + done.Count + " tiquet(s) " + DateTime.Now.ToString("HH:mm:ss")); }
            else SetStatus("connectat, esperant tiquets " + DateTime.Now.ToString("HH:mm:ss"));
        } catch (Exception ex) { Emit("error", ",\"msg\":" + Json(ex.Message)); SetStatus("sense connexió: " + ex.Message); }
    }

    // ---------- impressió A4 (DirectPrintAgente) ----------
    static string A4Url(string action) { return cfg.server + "/DirectPrintAgente?t=" + Uri.EscapeDataString(cfg.a4Token) + (action != "" ? "&action=" + action : ""); }
    /// <summary>
    /// Sends the version, machine name and installed printers; helloA4 is set only after the POST
    /// succeeds, so a failed hello throws into PollA4's catch and is retried on the next cycle.
    /// </summary>
    static void HelloA4() {
        string def; List<object> imps = Printers(out def);
        var d = new Dictionary<string, object>(); d["version"] = VERSION + (embedded ? " win" : ""); d["pc"] = Environment.MachineName; d["impresoras"] = imps; d["predeterminada"] = def;
        HttpPostJson(A4Url("hello"), new JavaScriptSerializer().Serialize(d)); helloA4 = DateTime.Now;
    }

    // Còpia del document al disc (Documents\CybeRio\Documentos impresos,
    // o la carpeta configurada a «archivo»), amb la mateixa ruta que rep del
    // servidor. No trenca en res: si falla, només ho anuncia.
    static void Archivar(byte[] data, string rel) {
        // Takes the relative path sent with the job and rebuilds it under the archive root one
        // segment at a time; any exception becomes an error event, so printing goes on.
        try {
            // Without a configured folder, the root is the user's Documents folder
            // (SpecialFolder.Personal) plus two subfolders.
            string arrel = string.IsNullOrEmpty(cfg.archivo) ? Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CybeRio"), "Documentos impresos") : cfg.archivo;
            string desti = arrel;
            // totes les barres i tots els «..» passen pel filtre de lletres: ningú
            // pot escapar de l’arrel triant el nom del document
            string[] parts = rel.Replace('\\', '/').Split('/');
            // In each segment, invalid file-name characters become '-' and the result is trimmed;
            // empty, "." and ".." segments are dropped. Example: "a\..\b:c.pdf" becomes
            // root\a\b-c.pdf.
            foreach (string seg in parts) {
                string net = seg; foreach (char c in Path.GetInvalidFileNameChars()) net = net.Replace(c, '-'); net = net.Trim();
                if (net != "" && net != "." && net != "..") desti = Path.Combine(desti, net);
            }
            // Nothing is written when no segment is left or the final name does not end in .pdf.
            if (desti == arrel || !desti.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(desti));
            // An existing file at the same path is overwritten.
            File.WriteAllBytes(desti, data);
            Emit("archivado", ",\"ruta\":" + Json(desti));
        } catch (Exception ex) { Emit("error", ",\"a4\":true,\"msg\":" + Json("No se ha podido guardar la copia: " + ex.Message)); }
    }
    /// <summary>
    /// One A4 cycle: send hello when it is due, fetch the job list, then download, archive, print
    /// and acknowledge each job in turn, and finally set statusA4.
    /// </summary>
    static void PollA4() {
        try {
            if ((DateTime.Now - helloA4).TotalSeconds > 60) HelloA4();
            string url = A4Url("");
            string json = HttpGet(url);
            var data = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            // An invalid reply changes only statusA4; no jobs are fetched or acknowledged.
            if (data == null || !((data.ContainsKey("ok") && Convert.ToBoolean(data["ok"])))) { statusA4 = "A4: resposta del servidor no vàlida"; return; }
            object[] jobs = data.ContainsKey("jobs") ? data["jobs"] as object[] : null;
            int done = 0;
            foreach (object o in jobs ?? new object[0]) {
                var j = o as Dictionary<string, object>; if (j == null) continue;
                int id = ToInt(j.ContainsKey("id") ? j["id"] : 0, 0);
                string imp = Str(j, "impresora"), err = "";
                try {
                    // Each job's bytes come from a separate request that carries its id; a reply
                    // shorter than 4 bytes counts as an empty file and fails the job.
                    byte[] bytes = HttpGetBytes(A4Url("file") + "&id=" + id);
                    // còpia del document a la carpeta d'arxiu, abans de donar-lo per imprès
                    string arch = Str(j, "archivo"); if (arch != "" && cfg.archivar) Archivar(bytes, arch);
                    // A missing, non-numeric, zero or negative copy count becomes 1.
                    int copias = j.ContainsKey("copias") ? Math.Max(1, ToInt(j["copias"], 1)) : 1;
                    string dip; int dport; bool xarxa = DestiXarxa(imp, out dip, out dport);
                    if (Str(j, "tipo") == "raw") {
                        // Raw jobs are sent once per copy, each as a separate job.
                        for (int i = 0; i < copias; i++) { if (xarxa) PrintTcp(dip, dport, bytes); else PrintWindows(imp, bytes); }
                    } else {
                        if (xarxa) throw new Exception("una impressora per IP només rep ordres en cru (ZPL, EPL, TSPL...), no PDF: posa-la a Windows");
                        // Any tipo other than "raw" is handled as a PDF, with copies, paper,
                        // orientation and title taken from the job and the fit flag from
                        // AjustarPagina.
                        PdfPrinter.Print(bytes, imp, copias, Str(j, "papel"), Str(j, "orientacion"), Str(j, "titulo"), null, AjustarPagina(j));
                    }
                    done++; Emit("printed", ",\"id\":" + id + ",\"a4\":true,\"printer\":" + Json(imp));
                } catch (Exception ex) { err = ex.Message; Emit("error", ",\"id\":" + id + ",\"a4\":true,\"msg\":" + Json(err)); }
                // Every job is acknowledged, whether it succeeded or failed, along with its error
                // text; a failed acknowledgement is ignored.
                var ack = new Dictionary<string, object>(); ack["id"] = id; ack["ok"] = (err == ""); ack["error"] = err;
                try { HttpPostJson(A4Url("ack"), new JavaScriptSerializer().Serialize(ack)); } catch {}
                if (err != "") statusA4 = "A4: error #" + id + " (" + imp + "): " + err;
            }
            // A later successful cycle replaces an old error; the idle message replaces neither an
            // error nor the last success count.
            if (done > 0) statusA4 = "A4: imprès " + done + " document(s) " + DateTime.Now.ToString("HH:mm:ss");
            else if (!statusA4.StartsWith("A4: error") && !statusA4.StartsWith("A4: imprès")) statusA4 = "A4: connectat, esperant documents " + DateTime.Now.ToString("HH:mm:ss");
        } catch (Exception ex) { statusA4 = "A4: sense connexió: " + ex.Message; Emit("error", ",\"a4\":true,\"msg\":" + Json(ex.Message)); }
    }

    /// <summary>
    /// Called only for A4 files, with a 60 s timeout against the 15 s used by the JSON requests.
    /// </summary>
    static byte[] HttpGetBytes(string url) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET"; req.Timeout = 60000;
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) using (Stream s = res.GetResponseStream()) using (MemoryStream m = new MemoryStream()) {
            s.CopyTo(m); byte[] b = m.ToArray(); if (b.Length < 4) throw new Exception("fitxer buit"); return b;
        }
    }
    /// <summary>
    /// The response body is never read; GetResponse throws a WebException on an HTTP error status,
    /// so a failed acknowledgement surfaces as an exception.
    /// </summary>
    static void HttpPostJson(string url, string json) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000;
        byte[] body = Encoding.UTF8.GetBytes(json); req.ContentLength = body.Length;
        using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {}
    }
    /// <summary>
    /// Reads the whole body as UTF-8 text for JavaScriptSerializer.
    /// </summary>
    static string HttpGet(string url) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET"; req.Timeout = 15000; req.Accept = "application/json";
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }
    /// <summary>
    /// The body is built by hand; ids 3, 7 and 9 give {"ids":[3,7,9]}.
    /// </summary>
    static void HttpAck(List<int> ids) {
        string url = cfg.server + "/TpvPrintQueue?t=" + Uri.EscapeDataString(cfg.token) + "&action=ack";
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000;
        StringBuilder sb = new StringBuilder(); sb.Append("{\"ids\":["); for (int i = 0; i < ids.Count; i++) { if (i > 0) sb.Append(","); sb.Append(ids[i]); } sb.Append("]}");
        byte[] body = Encoding.UTF8.GetBytes(sb.ToString()); req.ContentLength = body.Length;
        using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
        using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {}
    }

    // Diu si la cadena és l'adreça d'una impressora de xarxa (IP, o tcp://), i
    // en tal cas en separa l'adreça i el port.
    static bool DestiXarxa(string printer, out string ip, out int port) {
        ip = ""; port = 9100; string s = (printer ?? "").Trim();
        bool esTcp = s.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase);
        if (esTcp) s = s.Substring(6).TrimEnd('/');
        string net = s; int colon = s.LastIndexOf(':');
        // A colon after the first character must be followed by a port from 1 to 65535; otherwise
        // the string is not a network target.
        if (colon > 0) { int p; if (!int.TryParse(s.Substring(colon + 1), out p) || p < 1 || p > 65535) return false; net = s.Substring(0, colon); port = p; }
        // IPAddress.TryParse also accepts short forms such as a single number, so four
        // dot-separated parts are required as well.
        System.Net.IPAddress dummy; bool es = System.Net.IPAddress.TryParse(net, out dummy) && net.Split('.').Length == 4;
        if (!esTcp && !es) return false; // així «LECTURA_ZEBRA» no cau mai a una impressora de xarxa per error
        if (net == "") return false;
        ip = net; return true;
    }

    // ---------- impressió raw per TCP (impressora de xarxa) ----------
    
    static void PrintTcp(string ip, int port, byte[] data) {
        // Connects through BeginConnect with a 6 s wait, because TcpClient.Connect has no timeout
        // setting of its own; the whole buffer is then written in one call.
        if (String.IsNullOrEmpty(ip)) throw new Exception("falta la IP");
        using (TcpClient c = new TcpClient()) {
            IAsyncResult ar = c.BeginConnect(ip, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(6000)) throw new Exception("timeout TCP (port " + port + " tancat?)");
            c.EndConnect(ar);
            // Holds the connection for 300 ms after the flush, before disposal closes it.
            using (NetworkStream ns = c.GetStream()) { ns.Write(data, 0, data.Length); ns.Flush(); Thread.Sleep(300); }
        }
    }

    // ---------- impressió raw amb el driver de Windows ----------
    static void PrintWindows(string printer, byte[] bytes) {
        // Sends one spool document with one page and a single WritePrinter of the whole buffer.
        // The nested finally blocks end each stage that was started, in reverse order, free the
        // native buffer and close the handle even when a later call fails.
        if (string.IsNullOrEmpty(printer)) throw new Exception("falta el nom de la impressora de Windows");
        IntPtr h; if (!OpenPrinter(printer, out h, IntPtr.Zero)) throw new Exception("no s'ha pogut obrir «" + printer + "»");
        try {
            DOCINFOW di = new DOCINFOW(); di.pDocName = "CybeRio Ticket"; di.pDataType = "RAW";
            if (!StartDocPrinter(h, 1, di)) throw new Exception("StartDocPrinter");
            try {
                if (!StartPagePrinter(h)) throw new Exception("StartPagePrinter");
                IntPtr buf = Marshal.AllocCoTaskMem(bytes.Length);
                try { Marshal.Copy(bytes, 0, buf, bytes.Length); int wrote; if (!WritePrinter(h, buf, bytes.Length, out wrote)) throw new Exception("WritePrinter"); }
                finally { Marshal.FreeCoTaskMem(buf); EndPagePrinter(h); }
            } finally { EndDocPrinter(h); }
        } finally { ClosePrinter(h); }
    }

    /// <summary>
    /// The test ticket used by the printer test button, --testwin and --testtcp: a reset, a centred
    /// heading, the date and some text, a few line feeds, then the cut command.
    /// </summary>
    static byte[] Sample() {
        StringBuilder sb = new StringBuilder();
        sb.Append("\x1B" + "@");
        sb.Append("\x1B" + "a" + "\x01"); sb.Append("CYBERIO\n"); sb.Append("\x1B" + "a" + "\x00");
        sb.Append("------------------------------\n");
        sb.Append("PROVA D'IMPRESSORA\n"); sb.Append(DateTime.Now.ToString() + "\n");
        sb.Append("El pont d'impressio funciona!\n");
        sb.Append("------------------------------\n\n\n");
        sb.Append("\x1D" + "V" + "\x00");   // tall
        // Same single-byte code page as the tickets, so the escape characters keep their byte
        // values.
        return Encoding.GetEncoding(28591).GetBytes(sb.ToString());
    }

    // ====================== autoinstal·lació i abast d'usuari ======================
    static bool SelfInstallIfNeeded() {
        // Returns true only after the installed copy has been started, which tells Main to exit;
        // any failure returns false and this process goes on as a normal tray instance.
        try {
            string self = Application.ExecutablePath;
            if (string.Equals(self, InstalledExe, StringComparison.OrdinalIgnoreCase)) return false; // ja som a l'instal·lada
            Directory.CreateDirectory(InstallDir);
            CloseInstalled();  // si està en marxa, l'exe instal·lat no es pot sobreescriure
            // Overwrite is on, so an installed copy that is already there is replaced.
            File.Copy(self, InstalledExe, true);
            CreateStartMenuShortcut();
            // Autostart is registered for the installed path, not for the copy that is running
            // now.
            SetAutostartFor(InstalledExe, true);
            Process.Start(new ProcessStartInfo(InstalledExe) { WorkingDirectory = InstallDir, UseShellExecute = true });
            return true;
        } catch { return false; }
    }
    /// <summary>
    /// Kills other running processes with this name whose executable is the installed file, waiting
    /// up to 5 s for each; processes whose module path cannot be read are skipped by the catch.
    /// </summary>
    static void CloseInstalled() {
        foreach (Process p in Process.GetProcessesByName("cyberio-print-bridge")) {
            try { if (p.Id != Process.GetCurrentProcess().Id && string.Equals(p.MainModule.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } } catch {}
        }
    }
    /// <summary>
    /// Creates the Start menu shortcut through late-bound reflection calls on the WScript.Shell COM
    /// object, so no COM reference is needed at build time; any failure is ignored.
    /// </summary>
    static void CreateStartMenuShortcut() {
        try {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string lnk = Path.Combine(folder, "CybeRio Print Bridge.lnk");
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object o = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { lnk });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { InstallDir });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "CybeRio Print Bridge" });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        } catch {}
    }

    /// <summary>
    /// The per-user Run key; IsAutostart and SetAutostartFor both look for the value stored under
    /// this name.
    /// </summary>
    const string RUN_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run", RUN_NAME = "LandeTix";
    static void SetAutostart(bool on) { SetAutostartFor(Application.ExecutablePath, on); }
    static void SetAutostartFor(string exePath, bool on) {
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN_KEY)) {
                if (k == null) return;
                // The path is quoted so that a folder name containing spaces still starts
                // correctly.
                if (on) k.SetValue(RUN_NAME, "\"" + exePath + "\"");
                else k.DeleteValue(RUN_NAME, false);
            }
        } catch {}
    }
    /// <summary>
    /// Any value stored under the name counts as enabled; the path it holds is not compared with
    /// the current executable.
    /// </summary>
    static bool IsAutostart() { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN_KEY)) return k != null && k.GetValue(RUN_NAME) != null; } catch { return false; } }

    // ====================== icona de la safata ======================
    static Icon MakeIcon() {
        // Draws the tray picture with rectangles on a transparent 32x32 bitmap.
        Bitmap b = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(b)) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(13, 158, 128)), accent = new SolidBrush(Color.FromArgb(40, 230, 160))) {
                g.FillRectangle(Brushes.White, 9, 3, 14, 9); g.DrawRectangle(Pens.Gray, 9, 3, 13, 9);
                g.FillRectangle(dark, 4, 12, 24, 11);
                g.FillRectangle(Brushes.White, 9, 19, 14, 9); g.DrawRectangle(Pens.Gray, 9, 19, 13, 8);
                g.FillRectangle(accent, 23, 15, 3, 3);
            }
        }
        // GetHicon creates a native handle; cloning gives an Icon with its own copy, so the handle
        // can be destroyed and the bitmap disposed straight away.
        IntPtr h = b.GetHicon(); Icon i = (Icon)Icon.FromHandle(h).Clone(); DestroyIcon(h); b.Dispose(); return i;
    }
}

}
