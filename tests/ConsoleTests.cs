/*
 * Runs the bridge's one-shot console commands through Bridge.Run and checks the exact exit code
 * and stdout of each. It also checks the bytes that reach fake printers behind the CUPS queues or
 * on a free network port. In the cases shown, success prints an OK line or JSON with exit 0, and
 * refused input prints FAIL or ok:false with exit 1.
 */
using System.Text;
using Xunit;

// Les ordres de consola, amb les cues de CUPS «tiquets» (port 9100) i «a4» (port 9101).
public class ConsoleTests {
    /// <summary>
    /// Finds a marker anywhere in the job, including control sequences such as GS V NUL.
    /// </summary>
    static bool Contains(byte[] job, string text) => Bridge.Latin1.GetString(job).Contains(text);

    [Fact]
    public void VersionAndUnknownOption() {
        Assert.Equal((0, "CybeRio Print Bridge 1.6"), Bridge.Run("--version"));
        Assert.Equal((1, "FAIL: opció desconeguda: --res"), Bridge.Run("--res"));
    }

    [Fact]
    public void PrintersListsTheQueuesAndTheDefault() {
        var (code, output) = Bridge.Run("--printers");
        Assert.Equal(0, code);
        var d = System.Text.Json.JsonDocument.Parse(output).RootElement;
        Assert.Contains("tiquets", d.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
        Assert.Contains("a4", d.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal("a4", d.GetProperty("default").GetString());
    }

    [Fact]
    public void RawwinSendsFileAndStdinUnchanged() {
        using var receipts = new Printer(9100);
        // The file mixes ESC/POS bytes, accented Latin-1 letters and a NUL, so a job that is
        // transcoded or cut short fails the exact match.
        byte[] file = Bridge.Latin1.GetBytes("\x1B@fitxer àé\n\x1DV\0"), stdin = Bridge.Latin1.GetBytes("entrada estàndard\n");
        string path = Path.Combine(Bridge.TempDir(), "tiquet.bin"); File.WriteAllBytes(path, file);
        Assert.Equal((0, "{\"ok\":true,\"bytes\":" + file.Length + "}"), Bridge.Run($"--rawwin tiquets \"{path}\""));
        // The dash reads the job from stdin; an empty stdin is refused further down with exit 1.
        Assert.Equal(0, Bridge.Run("--rawwin tiquets -", stdin).code);
        Assert.Single(receipts.WaitFor(file)); Assert.Single(receipts.WaitFor(stdin));
        Assert.Equal((1, "{\"ok\":false,\"error\":\"sense dades\"}"), Bridge.Run("--rawwin tiquets -", new byte[0]));
    }

    [Fact]
    public void TestTicketToSystemAndNetworkPrinter() {
        using var receipts = new Printer(9100); using var network = new Printer();
        Assert.Equal((0, "OK WIN tiquets"), Bridge.Run("--testwin tiquets"));
        // The test page has to reach the queue's device carrying both its title text and the GS V
        // NUL cut sequence.
        Assert.Single(receipts.WaitFor(j => Contains(j, "PROVA D'IMPRESSORA") && Contains(j, "\x1DV\0")));
        Assert.Equal((1, "FAIL: no s'ha pogut obrir «no-hi-és»"), Bridge.Run("--testwin no-hi-és"));
        Assert.Equal((0, "OK TCP 127.0.0.1:" + network.Port), Bridge.Run("--testtcp 127.0.0.1 " + network.Port));
        Assert.Single(network.WaitFor(j => Contains(j, "El pont d'impressio funciona!")));
    }

    [Fact]
    public void DrawerCommandsArriveExactlyAndBadOnesAreRefused() {
        using var receipts = new Printer(9100); using var network = new Printer();
        // With no command argument the drawer gets 1B 70 00 19 FA; the output echoes the bytes
        // sent as spaced hex.
        Assert.Equal((0, "OK CALAIX tiquets · 1B 70 00 19 FA"), Bridge.Run("--drawer tiquets"));
        Assert.Equal((0, "OK CALAIX tiquets · 10 14 01 00 03"), Bridge.Run("--drawer tiquets \"10:14:01:00:03\""));
        // Inside angle brackets the text is hex, and any other character goes as its own byte:
        // <1B>p0<1414> gives 1B, 70 for p, 30 for 0, then 14 14.
        Assert.Equal((0, $"OK CALAIX TCP 127.0.0.1:{network.Port} · 1B 70 30 14 14"), Bridge.Run($"--drawertcp 127.0.0.1 {network.Port} \"<1B>p0<1414>\""));
        Assert.Single(receipts.WaitFor(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }));
        Assert.Single(receipts.WaitFor(new byte[] { 0x10, 0x14, 0x01, 0x00, 0x03 }));
        Assert.Single(network.WaitFor(new byte[] { 0x1B, 0x70, 0x30, 0x14, 0x14 }));
        // Each malformed command is refused with exit 1 and names the problem: an odd number of
        // digits, an unclosed bracket, a non-hex digit, or a command that is only a space.
        Assert.Equal((1, "FAIL: hexadecimal amb un nombre senar de xifres: «1B 70 0»"), Bridge.Run("--drawer tiquets \"1B 70 0\""));
        Assert.Equal((1, "FAIL: falta el «>»"), Bridge.Run($"--drawertcp 127.0.0.1 {network.Port} \"<1B>p0<14\""));
        Assert.Equal((1, "FAIL: no és hexadecimal: «1G»"), Bridge.Run("--drawer tiquets 1G"));
        Assert.Equal((1, "FAIL: ordre buida o massa llarga"), Bridge.Run("--drawer tiquets \" \""));
    }

    [Fact]
    public void PdfwinPrintsEveryPageToThePrinterOrAFile() {
        using var a4 = new Printer(9101);
        string dir = Bridge.TempDir(), pdf = Path.Combine(dir, "doc.pdf"), ps = Path.Combine(dir, "doc.ps");
        File.WriteAllBytes(pdf, Bridge.TwoPagePdf());
        Assert.Equal((0, "OK PDF a4 · 2 pàgina(es)"), Bridge.Run($"--pdfwin a4 \"{pdf}\""));
        // Sent to a printer, the PDF becomes PostScript, so the job is found by its %!PS header
        // and its page count.
        Assert.NotEmpty(a4.WaitFor(j => Contains(j, "%!PS") && Contains(j, "%%Pages: 2")));
        // A third argument writes the PostScript to that file instead, so each page's bounding box
        // can be read.
        Assert.Equal((0, "OK PDF a4 · 2 pàgina(es)"), Bridge.Run($"--pdfwin a4 \"{pdf}\" \"{ps}\""));
        string[] pages = File.ReadAllLines(ps).Where(l => l.StartsWith("%%PageBoundingBox:")).ToArray();
        Assert.Equal(2, pages.Length);
        // cada pàgina s'escala sense deformar-se: la vertical i l'apaïsada guarden les seves proporcions
        double Ratio(string l) { int[] b = l.Split(' ').Skip(1).Select(int.Parse).ToArray(); return (b[2] - b[0]) / (double)(b[3] - b[1]); }
        // A4 portrait is 595/842 ≈ 0.707 and landscape 842/595 ≈ 1.415, so each page lands in its
        // range only if scaling kept its shape.
        Assert.InRange(Ratio(pages[0]), 0.69, 0.73); Assert.InRange(Ratio(pages[1]), 1.38, 1.44);
        // Text without a PDF header is refused before any rendering.
        File.WriteAllText(pdf, "no és un pdf");
        Assert.Equal((1, "FAIL: el fitxer no és un PDF"), Bridge.Run($"--pdfwin a4 \"{pdf}\""));
        File.WriteAllBytes(pdf, Bridge.TwoPagePdf());
        Assert.Equal((1, "FAIL: la impressora «no-hi-és» no existeix en aquest PC"), Bridge.Run($"--pdfwin no-hi-és \"{pdf}\""));
        // Cutting the file to 200 bytes keeps the PDF header but drops the xref table and trailer,
        // so it passes the first check and fails in the PDF reader.
        File.WriteAllBytes(pdf, Bridge.TwoPagePdf().Take(200).ToArray());
        Assert.StartsWith("FAIL: lector de PDF de Windows: Error", Bridge.Run($"--pdfwin a4 \"{pdf}\"").output);
    }

    [Fact]
    public void SetupshotSavesAPictureOfTheForm() {
        string png = Path.Combine(Bridge.TempDir(), "setup.png");
        var (code, output) = Bridge.Run($"--setupshot \"{png}\"");
        Assert.Equal(0, code);
        byte[] b = File.ReadAllBytes(png);
        Assert.Equal("\x89PNG", Bridge.Latin1.GetString(b, 0, 4));
        // A PNG starts with an 8-byte signature and then the IHDR chunk's length and type, so
        // bytes 16–19 and 20–23 hold the width and height as big-endian integers.
        int width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
        Assert.Equal($"OK {width}x{height}", output);
        // The reported size has to match the file, and the picture must be at least 401 by 601
        // pixels.
        Assert.True(width > 400 && height > 600);
    }
}
