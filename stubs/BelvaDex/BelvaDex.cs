// STAND-IN for BelvaDex, the office program that the adapter (RenriNix) and the NOAH module
// (ZalneLor) hand patients to; it cannot be had here. A plain console program:
//
//   BelvaDex.exe                 runs it, signed in at once: the local API on 127.0.0.1 (port in
//                                HostApi.live.port) and the intake of patient drops from every
//                                Apps/*/FiledDocumentsOutbox. Records are kept in records.json.
//   BelvaDex.exe /return pt=<file.json> speech=<file.json> tymp=<file.json> ...
//                                the operator presses Return for the adapter's open request: the
//                                saved tests go back in a return parcel through RenriNix /return.
//   BelvaDex.exe /cancel         the operator presses Cancel for it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class BelvaDex
{
    static readonly string AppsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Apps");
    static readonly string OwnFolder = Path.Combine(AppsFolder, "BelvaDex");
    static readonly string PortFile = Path.Combine(OwnFolder, "HostApi.live.port");
    static readonly string RecordsFile = Path.Combine(OwnFolder, "records.json");
    static readonly string AdapterFolder = Path.Combine(AppsFolder, "RenriNix");
    static readonly object RecordsLock = new object();
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    static readonly Dictionary<string, string> Editors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "pt", "BelvaDexAudiometryPT" }, { "speech", "BelvaDexAudiometrySpeech" }, { "tymp", "BelvaDexAudiometryTymp" }
    };

    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].Equals("/return", StringComparison.OrdinalIgnoreCase))
            return ReturnOpenRequest("return", args.Skip(1).ToArray());
        if (args.Length > 0 && args[0].Equals("/cancel", StringComparison.OrdinalIgnoreCase))
            return ReturnOpenRequest("cancel", new string[0]);
        return Serve();
    }

    // ---------------------------------------------------------------- the running program

    static int Serve()
    {
        if (IsAlreadyAnswering())
        {
            Console.WriteLine("BelvaDex is already running.");
            return 0;
        }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Directory.CreateDirectory(OwnFolder);
        File.WriteAllText(PortFile, port.ToString(CultureInfo.InvariantCulture));
        Console.CancelKeyPress += (s, e) => { TryDelete(PortFile); };
        AppDomain.CurrentDomain.ProcessExit += (s, e) => TryDelete(PortFile);
        Console.WriteLine("BelvaDex stand-in signed in, listening on 127.0.0.1:" + port + ".");

        var intake = new Thread(() => { while (true) { TakeDrops(); Thread.Sleep(300); } }) { IsBackground = true };
        intake.Start();
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context); }
            catch (Exception ex) { Console.WriteLine("Request failed: " + ex.Message); }
        }
    }

    static bool IsAlreadyAnswering()
    {
        try
        {
            var port = File.ReadAllText(PortFile).Trim();
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/v1/health");
            request.Timeout = 1000;
            using (var response = (HttpWebResponse)request.GetResponse())
                return response.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception)
        {
            return false;
        }
    }

    static void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url.AbsolutePath.TrimEnd('/');
        var id = context.Request.QueryString["id"] ?? "";
        int status = 200;
        string body;
        if (path == "/api/v1/health")
            body = "{\"status\":\"ok\"}";
        else if (path == "/api/v1/external/record")
            body = "{\"exists\":" + (FindRecord(id) != null ? "true" : "false") + "}";
        else if (path == "/api/v1/external/open")
        {
            var record = FindRecord(id);
            if (record == null)
            {
                status = 404;
                body = "{\"opened\":false}";
            }
            else
            {
                body = "{\"opened\":true}";
                var test = context.Request.QueryString["test"];
                var note = context.Request.QueryString["note"];
                Console.WriteLine("Opened record " + id.ToUpperInvariant() + " (" + record["description"] + ")"
                    + (string.IsNullOrEmpty(test) ? "" : " and started the test " + test)
                    + (string.IsNullOrEmpty(note) ? "" : " at note " + note) + ".");
            }
        }
        else
        {
            status = 404;
            body = "{\"error\":\"not found\"}";
        }
        var bytes = Utf8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.OutputStream.Close();
    }

    // ---------------------------------------------------------------- records

    static Dictionary<string, object> LoadRecords()
    {
        if (!File.Exists(RecordsFile)) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var loaded = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(RecordsFile, Utf8));
        return new Dictionary<string, object>(loaded ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
    }

    static Dictionary<string, object> FindRecord(string id)
    {
        lock (RecordsLock)
        {
            object record;
            return LoadRecords().TryGetValue(id.Trim(), out record) ? record as Dictionary<string, object> : null;
        }
    }

    /// <summary>The record id both programs predict: SHA-1 over form + ":" + the canonical key.</summary>
    static string RecordId(string form, string externalKey)
    {
        var key = (externalKey ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("\t", "");
        using (var sha1 = SHA1.Create())
        {
            var hash = sha1.ComputeHash(Utf8.GetBytes(form + ":" + key));
            return string.Concat(hash.Select(b => b.ToString("x2"))).Substring(0, 32).ToUpperInvariant();
        }
    }

    // ---------------------------------------------------------------- patient drops

    static void TakeDrops()
    {
        if (!Directory.Exists(AppsFolder)) return;
        foreach (var outbox in Directory.GetDirectories(AppsFolder).Select(a => Path.Combine(a, "FiledDocumentsOutbox")).Where(Directory.Exists))
            foreach (var drop in Directory.GetFiles(outbox, "*.geodrop"))
            {
                try { TakeDrop(drop); }
                catch (Exception ex) { Console.WriteLine("Could not take " + Path.GetFileName(drop) + ": " + ex.Message); }
            }
    }

    static void TakeDrop(string drop)
    {
        Dictionary<string, Dictionary<string, string>> manifest;
        try
        {
            var zip = ProtectedData.Unprotect(File.ReadAllBytes(drop), null, DataProtectionScope.LocalMachine);
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            using (var reader = new StreamReader(archive.GetEntry("manifest.ini").Open(), Utf8))
                manifest = ParseIni(reader.ReadToEnd());
        }
        catch (FileNotFoundException)
        {
            return; // withdrawn meanwhile
        }
        catch (Exception ex)
        {
            Refuse(drop, "unreadable", ex.Message);
            return;
        }
        var document = Section(manifest, "FiledDocument");
        var fields = Section(manifest, "RecordFields");
        string form = Get(document, "RecordFormGuid");
        string key = Get(fields, "EditExternalPatientKey");
        lock (RecordsLock)
        {
            var records = LoadRecords();
            string id = RecordId(form, key);
            string legacy = Get(document, "AlsoAcceptFormGuid");
            if (!records.ContainsKey(id) && !string.IsNullOrEmpty(legacy) && records.ContainsKey(RecordId(legacy, key)))
                id = RecordId(legacy, key);

            object found;
            var record = records.TryGetValue(id, out found) ? (Dictionary<string, object>)found : null;
            if (record != null)
            {
                var existing = (Dictionary<string, object>)record["fields"];
                foreach (var name in Get(document, "RefuseIfExistingFieldsDiffer").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    object before;
                    string now;
                    if (existing.TryGetValue(name.Trim(), out before) && fields.TryGetValue(name.Trim(), out now)
                        && !string.Equals(before as string, now, StringComparison.OrdinalIgnoreCase))
                    {
                        Refuse(drop, "patient-mismatch", name.Trim() + " differs from record " + id);
                        return;
                    }
                }
                if (Get(document, "UpdateExistingFields") == "1")
                    foreach (var field in fields) existing[field.Key] = field.Value;
            }
            else
            {
                record = new Dictionary<string, object> { { "fields", fields.ToDictionary(f => f.Key, f => (object)f.Value) } };
                records[id] = record;
            }
            record["form"] = form;
            record["description"] = Get(document, "RecordDescription");
            record["folder"] = Get(document, "FolderPath");
            File.WriteAllText(RecordsFile + ".tmp", new JavaScriptSerializer().Serialize(records), Utf8);
            if (File.Exists(RecordsFile)) File.Delete(RecordsFile);
            File.Move(RecordsFile + ".tmp", RecordsFile);
            File.Delete(drop);
            Console.WriteLine((found == null ? "Filed" : "Updated") + " record " + id + ": " + record["description"] + " in folder " + record["folder"] + ".");
        }
    }

    static void Refuse(string drop, string reason, string detail)
    {
        var folder = Path.Combine(Path.GetDirectoryName(drop), "CouldNotImport");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(drop));
        TryDelete(target);
        File.Move(drop, target);
        File.WriteAllText(target + ".reason.txt", reason, Utf8);
        Console.WriteLine("Refused " + Path.GetFileName(drop) + ": " + reason + " (" + detail + ").");
    }

    // ---------------------------------------------------------------- Return / Cancel

    static int ReturnOpenRequest(string outcome, string[] tests)
    {
        var openFile = Path.Combine(AdapterFolder, "OpenRequest.json");
        if (!File.Exists(openFile))
        {
            Console.WriteLine("No test request is open.");
            return 1;
        }
        var open = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(openFile, Utf8));
        string requestId = open["request_id"] as string;
        var ini = new StringBuilder();
        ini.Append("[Return]\n")
           .Append("RequestId=").Append(requestId).Append('\n')
           .Append("RecordId=").Append(open["record_id"]).Append('\n')
           .Append("ExternalKey=").Append((open["source_system"] as string ?? "").ToLowerInvariant()).Append(':').Append(open["patient_index"]).Append('\n')
           .Append("Outcome=").Append(outcome).Append('\n')
           .Append("MosVersion=").Append(typeof(BelvaDex).Assembly.GetName().Version).Append('\n')
           .Append("NoteCount=").Append(tests.Length).Append('\n');

        var parcel = new MemoryStream();
        using (var archive = new ZipArchive(parcel, ZipArchiveMode.Create, true))
        {
            for (int i = 0; i < tests.Length; i++)
            {
                int equals = tests[i].IndexOf('=');
                string kind = equals > 0 ? tests[i].Substring(0, equals) : "";
                string file = tests[i].Substring(equals + 1);
                if (!Editors.ContainsKey(kind) || !File.Exists(file))
                {
                    Console.WriteLine("Give each test as pt=, speech= or tymp= and a saved test file: " + tests[i]);
                    return 2;
                }
                string dataFile = "note" + (i + 1) + ".json";
                string summaryFile = "note" + (i + 1) + ".html";
                var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                ini.Append("\n[Note").Append(i + 1).Append("]\n")
                   .Append("NoteId=").Append(Guid.NewGuid().ToString("N").ToUpperInvariant()).Append('\n')
                   .Append("Editor=").Append(Editors[kind]).Append('\n')
                   .Append("Caption=").Append(Path.GetFileNameWithoutExtension(file)).Append('\n')
                   .Append("CreatedUtc=").Append(now).Append('\n')
                   .Append("LastEditedUtc=").Append(now).Append('\n')
                   .Append("OperatorName=").Append(Environment.UserName).Append('\n')
                   .Append("DataFile=").Append(dataFile).Append('\n')
                   .Append("SummaryFile=").Append(summaryFile).Append('\n');
                var data = File.ReadAllBytes(file);
                // The printable summary BelvaDex keeps beside a saved test: here its caption and data.
                var summary = Utf8.GetBytes("<html><head><style>pre { font-size: 9pt; }</style></head><body><h2>"
                    + WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(file)) + "</h2><pre>"
                    + WebUtility.HtmlEncode(Utf8.GetString(data)) + "</pre></body></html>");
                foreach (var part in new[] { Tuple.Create(dataFile, data), Tuple.Create(summaryFile, summary) })
                    using (var entry = archive.CreateEntry(part.Item1).Open())
                        entry.Write(part.Item2, 0, part.Item2.Length);
            }
            using (var entry = archive.CreateEntry("manifest.ini").Open())
            {
                var bytes = Utf8.GetBytes(ini.ToString());
                entry.Write(bytes, 0, bytes.Length);
            }
        }
        var parcels = Path.Combine(AdapterFolder, "ReturnParcels");
        Directory.CreateDirectory(parcels);
        var parcelPath = Path.Combine(parcels, requestId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".parcel");
        File.WriteAllBytes(parcelPath, ProtectedData.Protect(parcel.ToArray(), null, DataProtectionScope.LocalMachine));

        var adapter = Path.Combine(Path.GetDirectoryName(typeof(BelvaDex).Assembly.Location), "RenriNix.exe");
        using (var run = Process.Start(new ProcessStartInfo(adapter, "/return \"" + parcelPath + "\"") { UseShellExecute = false }))
        {
            run.WaitForExit();
            Console.WriteLine("RenriNix /return exited with " + run.ExitCode + ".");
            var answer = Path.Combine(AdapterFolder, "ReturnAnswers", requestId + ".answer.json");
            if (File.Exists(answer)) Console.WriteLine(File.ReadAllText(answer, Utf8));
            return run.ExitCode;
        }
    }

    // ---------------------------------------------------------------- helpers

    static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = Section(sections, "");
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith("]")) { current = Section(sections, line.Substring(1, line.Length - 2).Trim()); continue; }
            int equals = line.IndexOf('=');
            if (equals > 0) current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        return sections;
    }

    static Dictionary<string, string> Section(Dictionary<string, Dictionary<string, string>> ini, string name)
    {
        Dictionary<string, string> section;
        if (!ini.TryGetValue(name, out section)) ini[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return section;
    }

    static string Get(Dictionary<string, string> section, string key)
    {
        string value;
        return section.TryGetValue(key, out value) ? value : "";
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }
}
