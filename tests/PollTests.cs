/*
 * Runs the bridge against the stub server: --once does one pass and exits, and --embedded keeps
 * running and reports JSON lines over stdio. Each test fills the server folder with tickets or A4
 * jobs, writes a config that points at the server, and runs the bridge. It then checks the bytes
 * the printers received and what is left in the folder, where acknowledged entries have lost their
 * .json files and A4 acks remain as .ack files.
 */
using System.Text;
using System.Text.Json;
using Xunit;

// Una passada pel servidor (--once) i el mode embegut (--embedded), contra el servidor substitut.
public class PollTests {
    /// <summary>
    /// Base64 of the Latin-1 bytes, so a body with control bytes decodes back to exactly those
    /// bytes.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Bridge.Latin1.GetBytes(s));

    [Fact]
    public void OncePrintsReceiptsByKindAndAcknowledgesThem() {
        using var server = new Server(); using var receipts = new Printer(9100); using var network = new Printer();
        server.Ticket(1, new { id = 1, base64 = true, body = B64("\x1B@xarxa en base64\n"), cfg = new { c = "red", ip = "127.0.0.1", p = network.Port } });
        // Sent as usb to a printer named by the server, yet expected on the tiquets queue that
        // windowsPrinter names in the config.
        server.Ticket(2, new { id = 2, body = "usb en text pla: àé\n", cfg = new { c = "usb", n = "la-del-servidor" } });
        // This body is the bare drawer pulse 1B 70 00 19 FA, which the bridge has to replace with
        // the config's drawerCmd.
        server.Ticket(3, new { id = 3, body = "\x1Bp\0\x19\xFA", cfg = new { c = "red", ip = "127.0.0.1", p = network.Port } });
        string cfg = server.Config(new { token = Server.Token, windowsPrinter = "tiquets", drawerCmd = "1B 70 01 64 64" });
        var (code, output) = Bridge.Run($"--once \"{cfg}\"");
        Assert.Equal(0, code); Assert.StartsWith("imprès 3 tiquet(s) ", output);
        Assert.Single(network.WaitFor(Bridge.Latin1.GetBytes("\x1B@xarxa en base64\n")));
        Assert.Single(receipts.WaitFor(Bridge.Latin1.GetBytes("usb en text pla: àé\n")));
        // el tiquet que només obre el calaix porta l'ordre d'aquest PC
        Assert.Single(network.WaitFor(new byte[] { 0x1B, 0x70, 0x01, 0x64, 0x64 }));
        // The stub deletes the tickets named in an ack, so an empty folder means all three ids
        // were acknowledged.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Dir, "tiquets")));
    }

    [Fact]
    public void OnceReportsAWrongTokenAndAMissingServer() {
        using var server = new Server();
        // The stub answers an unknown token with ok:false, which the bridge reports with exit 2,
        // the same code as an unreachable server; a config with no token gives exit 1 instead.
        Assert.Equal((2, "resposta del servidor no vàlida"), Bridge.Run($"--once \"{server.Config(new { token = "UN-ALTRE" })}\""));
        // A port just released by FreePort has no listener, so the connection is refused.
        string cfg = server.Config(new { token = Server.Token, server = "http://127.0.0.1:" + Bridge.FreePort() });
        var (code, output) = Bridge.Run($"--once \"{cfg}\"");
        Assert.Equal(2, code); Assert.StartsWith("sense connexió: ", output);
        Assert.Equal((1, "FAIL: configuració buida o sense servidor/token"), Bridge.Run($"--once \"{server.Config()}\""));
    }

    [Fact]
    public void OncePrintsA4JobsArchivesThemAndAcknowledgesEach() {
        using var server = new Server(); using var a4 = new Printer(9101); using var label = new Printer();
        byte[] pdf = Bridge.TwoPagePdf(), zpl = Encoding.ASCII.GetBytes("^XA^FDprova^FS^XZ");
        server.Job(1, new { id = 1, impresora = "tcp://127.0.0.1:" + label.Port, tipo = "raw", copias = 2 }, zpl);
        // The archivo path is taken under the archive folder from the config, and the PDF must be
        // saved there unchanged.
        server.Job(2, new { id = 2, impresora = "a4", tipo = "pdf", papel = "A4", orientacion = "auto", titulo = "Factura F-1", archivo = "2026/factures/F-1.pdf" }, pdf);
        // A PDF sent to a bare IP address is refused and acknowledged with ok false, so the output
        // counts two documents out of three.
        server.Job(3, new { id = 3, impresora = "127.0.0.1:" + label.Port, tipo = "pdf" }, pdf);
        string archive = Bridge.TempDir(), cfg = server.Config(new { a4Token = Server.Key, archivo = archive });
        var (code, output) = Bridge.Run($"--once \"{cfg}\"");
        Assert.Equal(0, code); Assert.StartsWith("A4: imprès 2 document(s) ", output);
        // hello.json holds the body the bridge posted to the hello action, with its version and
        // the printers it sees.
        var hello = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.Dir, "hello.json"))).RootElement;
        Assert.Equal("1.6", hello.GetProperty("version").GetString());
        Assert.Contains("a4", hello.GetProperty("impresoras").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal(2, label.WaitFor(zpl, 2).Count);
        Assert.NotEmpty(a4.WaitFor(j => Bridge.Latin1.GetString(j).Contains("%%Pages: 2")));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(archive, "2026", "factures", "F-1.pdf")));
        JsonElement Ack(int id) => JsonDocument.Parse(File.ReadAllText(Path.Combine(server.Dir, "a4", id + ".ack"))).RootElement;
        Assert.True(Ack(1).GetProperty("ok").GetBoolean()); Assert.True(Ack(2).GetProperty("ok").GetBoolean());
        Assert.False(Ack(3).GetProperty("ok").GetBoolean());
        Assert.StartsWith("una impressora per IP només rep ordres en cru", Ack(3).GetProperty("error").GetString());
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Dir, "a4"), "*.json"));
    }

    [Fact]
    public void EmbeddedEmitsEventsAndStopsOnQuit() {
        using var server = new Server(); using var network = new Printer();
        server.Ticket(7, new { id = 7, body = "embegut\n", cfg = new { c = "red", ip = "127.0.0.1", p = network.Port } });
        using var p = Bridge.Start(Bridge.Exe, $"--embedded \"{server.Config(new { token = Server.Token })}\"");
        var events = new List<string>();
        while (!events.Contains("status")) events.Add(JsonDocument.Parse(p.StandardOutput.ReadLine()).RootElement.GetProperty("ev").GetString());
        Assert.Equal(new[] { "ready", "printed", "status" }, events);
        Assert.Single(network.WaitFor(Encoding.ASCII.GetBytes("embegut\n")));
        // A quit line on stdin has to end the process with exit 0 within 20 s.
        p.StandardInput.WriteLine("quit");
        Assert.True(p.WaitForExit(20_000)); Assert.Equal(0, p.ExitCode);
        // A config file that does not exist makes embedded mode print a fatal event and exit with
        // 2.
        var (code, output) = Bridge.Run($"--embedded \"{Path.Combine(server.Dir, "no-hi-és.json")}\"");
        Assert.Equal(2, code); Assert.Contains("\"ev\":\"fatal\"", output);
    }
}
