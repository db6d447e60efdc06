// Substitut de l'API de PDF de Windows (Windows.Foundation, Windows.Storage, Windows.Storage.Streams,
// Windows.Data.Pdf) per fer córrer el pont sota Mono: no és l'API de Windows, només els tipus i membres
// que fa servir src/PdfPrinter.cs. La feina la fan pdfinfo i pdftoppm (poppler-utils de Debian).
// Les operacions ja s'han acabat quan es tornen: Completed amb el resultat, o Error amb ErrorCode.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation {
  public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }
  public struct Size { public double Width, Height; public Size(double width, double height) { Width = width; Height = height; } }
  public interface IAsyncAction { AsyncStatus Status { get; } Exception ErrorCode { get; } }
  public interface IAsyncOperation<T> { AsyncStatus Status { get; } Exception ErrorCode { get; } T GetResults(); }
  public interface IAsyncOperationWithProgress<T, P> { AsyncStatus Status { get; } Exception ErrorCode { get; } T GetResults(); }

  // Fa la feina en crear-se; un error queda a ErrorCode (sense la pila, com un HRESULT).
  internal sealed class Done<T> : IAsyncAction, IAsyncOperation<T> {
    readonly T result;
    public AsyncStatus Status { get; private set; }
    public Exception ErrorCode { get; private set; }
    /// <summary>
    /// All the work runs synchronously inside this constructor, so the caller blocks until it ends
    /// and Status is never Started, whereas a Windows async operation returns while still running
    /// and has to be awaited.
    /// </summary>
    public Done(Func<T> work) {
      try { result = work(); Status = AsyncStatus.Completed; } catch (Exception ex) { ErrorCode = new Exception(ex.Message); Status = AsyncStatus.Error; }
    }
    public T GetResults() { if (Status != AsyncStatus.Completed) throw new InvalidOperationException(Status.ToString()); return result; }
  }

  // Executa una eina de poppler-utils i en torna la sortida; si falla, l'error és el que ha dit.
  internal static class Poppler {
    public static byte[] Run(string tool, string args) {
      ProcessStartInfo psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      using (Process p = Process.Start(psi)) using (MemoryStream m = new MemoryStream()) {
        Task<string> err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.BaseStream.CopyTo(m); p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception(tool + ": " + err.Result.Trim());
        return m.ToArray();
      }
    }
    public static string Quote(string path) { return "\"" + path.Replace("\"", "\\\"") + "\""; }
  }
}

namespace Windows.Storage {
  public sealed class StorageFile {
    internal string path;
    public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) {
      return new Done<StorageFile>(() => { if (!File.Exists(path)) throw new FileNotFoundException("no existeix: " + path); return new StorageFile { path = path }; });
    }
  }
}

namespace Windows.Storage.Streams {
  public interface IInputStream { }
  public interface IRandomAccessStream { }
  internal sealed class InputAt : IInputStream { internal Stream stream; }

  public sealed class InMemoryRandomAccessStream : IRandomAccessStream, IDisposable {
    internal readonly MemoryStream data = new MemoryStream();
    public void Dispose() { data.Dispose(); }
    public ulong Size { get { return (ulong)data.Length; } }
    public IInputStream GetInputStreamAt(ulong position) { return new InputAt { stream = new MemoryStream(data.ToArray(), (int)position, (int)(data.Length - (long)position)) }; }
  }

  public sealed class DataReader : IDisposable {
    readonly Stream from; readonly MemoryStream loaded = new MemoryStream();
    public void Dispose() { from.Dispose(); loaded.Dispose(); }
    public DataReader(IInputStream input) { from = ((InputAt)input).stream; }
    public IAsyncOperation<uint> LoadAsync(uint count) {
      return new Done<uint>(() => {
        byte[] b = new byte[count]; int n = 0, r;
        while (n < b.Length && (r = from.Read(b, n, b.Length - n)) > 0) n += r;
        long pos = loaded.Position; loaded.Seek(0, SeekOrigin.End); loaded.Write(b, 0, n); loaded.Position = pos;
        return (uint)n;
      });
    }
    public void ReadBytes(byte[] value) {
      if (loaded.Length - loaded.Position < value.Length) throw new EndOfStreamException();
      loaded.Read(value, 0, value.Length);
    }
  }
}

namespace Windows.Data.Pdf {
  public sealed class PdfPageRenderOptions { public uint DestinationWidth { get; set; } public uint DestinationHeight { get; set; } }

  public sealed class PdfDocument {
    string path; Size[] sizes;
    public uint PageCount { get { return (uint)sizes.Length; } }
    // Mides de pdfinfo en punts (1/72 de polzada) passades a 1/96, girades segons «rot», com a Windows.
    public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) {
      return new Done<PdfDocument>(() => {
        string info = System.Text.Encoding.UTF8.GetString(Poppler.Run("pdfinfo", "-f 1 -l 2147483647 " + Poppler.Quote(file.path)));
        Size[] s = new Size[int.Parse(Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value)];
        foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+) size:\s+([\d.]+) x ([\d.]+)", RegexOptions.Multiline)) {
          int n = int.Parse(m.Groups[1].Value) - 1;
          double w = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72, h = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * 96 / 72;
          int rot = int.Parse(Regex.Match(info, @"^Page\s+" + (n + 1) + @" rot:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value);
          s[n] = rot % 180 == 90 ? new Size(h, w) : new Size(w, h);
        }
        return new PdfDocument { path = file.path, sizes = s };
      });
    }
    public PdfPage GetPage(uint pageIndex) { return new PdfPage(path, pageIndex, sizes[pageIndex]); }
  }

  public sealed class PdfPage : IDisposable {
    readonly string path; readonly uint index;
    internal PdfPage(string path, uint index, Size size) { this.path = path; this.index = index; Size = size; }
    public Size Size { get; private set; }
    // La pàgina en PNG a DestinationWidth x DestinationHeight píxels.
    public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) {
      return new Done<bool>(() => {
        byte[] png = Poppler.Run("pdftoppm", "-png -singlefile -f " + (index + 1) + " -l " + (index + 1) + " -scale-to-x " + options.DestinationWidth + " -scale-to-y " + options.DestinationHeight + " " + Poppler.Quote(path));
        MemoryStream data = ((InMemoryRandomAccessStream)outputStream).data; data.SetLength(0); data.Write(png, 0, png.Length);
        return true;
      });
    }
    /// <summary>
    /// Does nothing in this stub, unlike the Windows PdfPage, whose Dispose closes the page and
    /// frees its resources.
    /// </summary>
    public void Dispose() { }
  }
}
