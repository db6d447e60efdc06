// Substitut del servidor de la botiga, que aquí no hi és: no és el servidor de debò, només respon les
// crides que fa el pont (src/Program.cs: PollTpv, HttpAck, HelloA4, PollA4), amb el que hi ha en una carpeta.
//   mono bin/stub-server.exe <port> <token del TPV> <clau A4> <carpeta>
// A la carpeta:
//   tiquets/<id>.json  un tiquet de la cua del TPV: {"id":<id>,"body":"...","base64":false,"cfg":{"c":"red","ip":"127.0.0.1","p":9100}}
//   a4/<id>.json       una feina A4: {"id":<id>,"impresora":"a4","tipo":"pdf","copias":1,"papel":"A4","archivo":"..."}
//   a4/<id>.bin        el fitxer d'aquesta feina
//   hello.json         el darrer hello del pont (versió, pc, impressores)
//   a4/<id>.ack        l'ack del pont per a la feina (ok, error); la feina surt de la llista
// Un token o una clau que no toca rep {"ok":false}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class StubServer {
    static void Main(string[] a) {
        int port = int.Parse(a[0]); string token = a[1], key = a[2], dir = a[3];
        Directory.CreateDirectory(Path.Combine(dir, "tiquets")); Directory.CreateDirectory(Path.Combine(dir, "a4"));
        HttpListener http = new HttpListener(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
        Console.WriteLine("servidor substitut a http://127.0.0.1:" + port + "/ amb la carpeta " + Path.GetFullPath(dir));
        while (true) {
            HttpListenerContext cx = http.GetContext();
            try { Answer(cx, token, key, dir); } catch (Exception ex) { Send(cx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
        }
    }

    static void Answer(HttpListenerContext cx, string token, string key, string dir) {
        var q = cx.Request.QueryString; string path = cx.Request.Url.AbsolutePath, action = q["action"] ?? "", post = cx.Request.HttpMethod == "POST" ? "POST " : "GET ";
        string body; using (StreamReader r = new StreamReader(cx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        if (path == "/TpvPrintQueue") {
            if (q["t"] != token) { Json(cx, "{\"ok\":false}"); return; }
            string cua = Path.Combine(dir, "tiquets");
            switch (post + action) {
                case "GET ": Json(cx, Queued("tickets", cua)); return;
                case "POST ack":
                    foreach (object id in (object[])Parse(body)["ids"]) File.Delete(Path.Combine(cua, Convert.ToInt32(id) + ".json"));
                    Json(cx, "{\"ok\":true}"); return;
            }
        } else if (path == "/DirectPrintAgente") {
            if (q["t"] != key) { Json(cx, "{\"ok\":false}"); return; }
            string cua = Path.Combine(dir, "a4");
            switch (post + action) {
                case "POST hello": File.WriteAllText(Path.Combine(dir, "hello.json"), body); Json(cx, "{\"ok\":true}"); return;
                case "GET ": Json(cx, Queued("jobs", cua)); return;
                case "GET file": {
                    string f = Path.Combine(cua, int.Parse(q["id"]) + ".bin");
                    if (File.Exists(f)) { Send(cx, 200, "application/octet-stream", File.ReadAllBytes(f)); return; }
                    break;
                }
                case "POST ack": {
                    int id = Convert.ToInt32(Parse(body)["id"]);
                    File.WriteAllText(Path.Combine(cua, id + ".ack"), body);
                    File.Delete(Path.Combine(cua, id + ".json")); File.Delete(Path.Combine(cua, id + ".bin"));
                    Json(cx, "{\"ok\":true}"); return;
                }
            }
        }
        Send(cx, 404, "text/plain", Encoding.UTF8.GetBytes("no hi és"));
    }

    // {"ok":true,"<camp>":[...]} amb els <id>.json d'una cua, per ordre d'id
    static string Queued(string camp, string cua) {
        var files = Directory.GetFiles(cua, "*.json").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)));
        return "{\"ok\":true,\"" + camp + "\":[" + string.Join(",", files.Select(File.ReadAllText)) + "]}";
    }
    static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); }
    static void Json(HttpListenerContext cx, string json) { Send(cx, 200, "application/json", Encoding.UTF8.GetBytes(json)); }
    static void Send(HttpListenerContext cx, int code, string type, byte[] data) {
        cx.Response.StatusCode = code; cx.Response.ContentType = type; cx.Response.ContentLength64 = data.Length;
        cx.Response.OutputStream.Write(data, 0, data.Length); cx.Response.Close();
    }
}
