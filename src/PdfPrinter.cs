/*
 * Prints a PDF byte array by saving it to a temporary folder, opening it with the Windows PDF
 * reader and drawing each page as an image into a System.Drawing print job. Print checks the
 * header, removes old temporary files, loads the document and sets up the PrintDocument's printer,
 * copies and paper. Its two event handlers share the page index i: QueryPageSettings reads it to
 * choose the orientation, and PrintPage renders that page and then advances it. The Wait helpers
 * block by polling the WinRT async calls, so the whole job runs on the caller's thread and Print
 * returns the page count.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace LandeTix {
  internal static class PdfPrinter {
    /// <summary>
    /// Polls every 10 ms while the status is Started. Any final status other than Completed becomes
    /// an exception carrying the status and error code, so GetResults is reached only after
    /// completion.
    /// </summary>
    private static T Wait<T>(IAsyncOperation<T> op) {
      while (op.Status == AsyncStatus.Started) { Thread.Sleep(10); }
      if (op.Status != AsyncStatus.Completed) { throw new Exception("lector de PDF de Windows: " + op.Status + " " + op.ErrorCode); }
      return op.GetResults();
    }
    private static void Wait(IAsyncAction op) {
      while (op.Status == AsyncStatus.Started) { Thread.Sleep(10); }
      if (op.Status != AsyncStatus.Completed) { throw new Exception("lector de PDF de Windows: " + op.Status + " " + op.ErrorCode); }
    }
    private static T Wait<T, P>(IAsyncOperationWithProgress<T, P> op) {
      while (op.Status == AsyncStatus.Started) { Thread.Sleep(10); }
      if (op.Status != AsyncStatus.Completed) { throw new Exception("lector de PDF de Windows: " + op.Status + " " + op.ErrorCode); }
      return op.GetResults();
    }

    /// <summary>
    /// An unrecognised or null papel means A4. Returns the printer's first size of that kind, or
    /// null if it has none, and then the printer's default paper stays in use.
    /// </summary>
    private static System.Drawing.Printing.PaperSize Paper(PrinterSettings ps, string papel) {
      var kind = PaperKind.A4;
      if (papel == "A5") { kind = PaperKind.A5; }
      else if (papel == "Letter") { kind = PaperKind.Letter; }
      else if (papel == "Legal") { kind = PaperKind.Legal; }
      foreach (System.Drawing.Printing.PaperSize s in ps.PaperSizes) {
        if (s.Kind == kind) { return s; }
      }
      return null;
    }

    /// <summary>
    /// Renders at the given pixel size, clamped to at least 1, and copies the stream's bytes into a
    /// decoded image. The caller disposes the returned image.
    /// </summary>
    private static Image Render(PdfPage page, int ancho, int alto) {
      var stream = new InMemoryRandomAccessStream();
      var options = new PdfPageRenderOptions();
      options.DestinationWidth = (uint)Math.Max(1, ancho);
      options.DestinationHeight = (uint)Math.Max(1, alto);
      Wait(page.RenderToStreamAsync(stream, options));
      ulong len = stream.Size;
      var reader = new DataReader(stream.GetInputStreamAt(0));
      Wait(reader.LoadAsync((uint)len));
      byte[] buffer = new byte[len];
      reader.ReadBytes(buffer);
      reader.Dispose(); stream.Dispose();
      return Image.FromStream(new MemoryStream(buffer));
    }

    public static int Print(byte[] pdf, string printer, int copias, string papel, string orientacion, string titulo, string printToFile, bool ajustar) {
      // Rejects null input, input shorter than 5 bytes, and data that does not start with "%PDF".
      if (pdf == null || pdf.Length < 5 || System.Text.Encoding.ASCII.GetString(pdf, 0, 4) != "%PDF") { throw new Exception("el fitxer no és un PDF"); }
      string dir = Path.Combine(Path.GetTempPath(), "CybeRio-PrintBridge");
      Directory.CreateDirectory(dir);
      // Deletes PDFs here older than one hour. Errors such as a locked file are swallowed so that
      // cleanup never stops a print.
      foreach (string f in Directory.GetFiles(dir, "*.pdf")) {
        try { if ((DateTime.Now - File.GetLastWriteTime(f)).TotalHours > 1) { File.Delete(f); } } catch { }
      }
      // A GUID name keeps simultaneous jobs from overwriting each other's file.
      string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");
      File.WriteAllBytes(path, pdf);
      StorageFile file = Wait(StorageFile.GetFileFromPathAsync(path));
      PdfDocument doc = Wait(PdfDocument.LoadFromFileAsync(file));
      int total = (int)doc.PageCount;
      if (total < 1) { throw new Exception("el PDF no té pàgines"); }
      PrintDocument pd = new PrintDocument();
      try {
        System.Drawing.Printing.PaperSize ps = null;
        // Only PrintPage increments i. QueryPageSettings runs before each page, so it sees the
        // index of the page that is about to print.
        int i = 0;
        pd.DocumentName = string.IsNullOrEmpty(titulo) ? "CybeRio" : titulo;
        // Sense pantalla de progrés.
        pd.PrintController = new StandardPrintController();
        // Mono, amb un nom que CUPS no coneix, falla aquí en lloc de deixar IsValid a fals.
        if (!string.IsNullOrEmpty(printer)) { try { pd.PrinterSettings.PrinterName = printer; } catch (NullReferenceException) { } }
        if (!pd.PrinterSettings.IsValid) { throw new Exception("la impressora «" + printer + "» no existeix en aquest PC"); }
        if (printToFile != null) {
          pd.PrinterSettings.PrintToFile = true;
          pd.PrinterSettings.PrintFileName = printToFile;
        }
        // Clamps copies to between 1 and MaximumCopies, and a maximum below 1 counts as 1. For
        // example, copias 0 gives 1, and copias 50 with a maximum of 10 gives 10.
        pd.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(copias, Math.Max(1, pd.PrinterSettings.MaximumCopies)));
        pd.PrinterSettings.Collate = true;
        // El paper demanat s'aplica al document i a cada pàgina.
        ps = Paper(pd.PrinterSettings, papel);
        if (ps != null) { pd.DefaultPageSettings.PaperSize = ps; }
        pd.QueryPageSettings += delegate(object o, QueryPageSettingsEventArgs e) {
          if (ps != null) { e.PageSettings.PaperSize = ps; }
          bool land;
          // Any orientacion other than "horizontal" or "vertical" follows the page's own shape:
          // landscape when it is wider than tall.
          if (orientacion == "horizontal") { land = true; }
          else if (orientacion == "vertical") { land = false; }
          else {
            PdfPage pg = doc.GetPage((uint)i);
            land = pg.Size.Width > pg.Size.Height;
            pg.Dispose();
          }
          e.PageSettings.Landscape = land;
        };
        pd.PrintPage += delegate(object o, PrintPageEventArgs e) {
          PdfPage pg = doc.GetPage((uint)i);
          try {
            float ox = e.PageBounds.Width, oy = e.PageBounds.Height;
            float pw = (float)pg.Size.Width, ph = (float)pg.Size.Height;
            float mx = 0, my = 0, ax = ox, ay = oy;
            RectangleF vis = e.Graphics.VisibleClipBounds;
            // Without ajustar, or when the clip is 100 or less, the page is fitted to the whole
            // sheet instead.
            if (ajustar && vis.Width > 100 && vis.Height > 100) {
              // Es col·loca dins l'àrea imprimible real de la
              // impressora i s'escala cap a ella, perquè el marge
              // dur no retalli la pàgina.
              mx = e.PageSettings.HardMarginX + vis.X;
              my = e.PageSettings.HardMarginY + vis.Y;
              ax = Math.Min(vis.Width, ox - mx);
              ay = Math.Min(vis.Height, oy - my);
            }
            // One scale for both axes keeps the aspect ratio. Subtracting the hard margins moves
            // the result into graphics coordinates, whose origin is the printable corner. For a
            // 612×792 page on an 850×1100 sheet, escala is about 1.389, w is 850 and h is 1100.
            float escala = Math.Min(ax / pw, ay / ph);
            float w = pw * escala, h = ph * escala;
            float left = mx + (ax - w) / 2 - e.PageSettings.HardMarginX;
            float top = my + (ay - h) / 2 - e.PageSettings.HardMarginY;
            // Unknown resolution means 300, otherwise 150–300 dpi. Sizes are in hundredths of an
            // inch, so w=850 at 600 dpi gives 300 dpi and 2550 px.
            int res = e.PageSettings.PrinterResolution.X;
            res = res <= 0 ? 300 : Math.Min(300, Math.Max(150, res));
            using (Image img = Render(pg, (int)(w / 100f * res), (int)(h / 100f * res))) {
              e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
              e.Graphics.DrawImage(img, left, top, w, h);
            }
          } finally { pg.Dispose(); }
          i++;
          e.HasMorePages = i < total;
        };
        pd.Print();
      } finally { pd.Dispose(); }
      // If printing throws, this line is skipped and the hourly cleanup removes the file later.
      try { File.Delete(path); } catch { }
      return total;
    }
  }
}
