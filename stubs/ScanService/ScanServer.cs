// Stand-in for the online file-scanning service's API v3, which can't be reached from here. It
// serves what Bratalix calls, on an HttpListener bound to 127.0.0.1:
//   GET  /api/v3/files/{sha256}           the file's report, or 404 when it has not analysed it
//   POST /api/v3/files                    multipart part "file": stores and analyses the file
//   GET  /api/v3/files/upload_url         {"data":"<one-off upload address>"}; a multipart POST
//                                         there does the same as the upload above
//   POST /api/v3/files/{sha256}/analyse   analyses the stored file again and stamps a new date
// Only the API keys it was given are accepted in the x-apikey header (others get 401), each with
// a number of requests a minute (past it, 429). The analysis is real work on the stored bytes: a
// handful of engines all find the EICAR test string, and one of them ("GenericHeuristic")
// also flags every Windows executable (a file starting with "MZ"). What it analysed is kept
// in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ScanService
{
    /// <summary>
    /// Answers HTTP requests on a loopback HttpListener: Start launches a background thread that
    /// accepts each request and hands it to the thread pool, and Dispose closes the listener, which
    /// ends that loop. Route first takes POSTs to a one-off upload address, removing the address so
    /// a second use gets 404. Otherwise it needs a known x-apikey, compared in lower case, which is
    /// counted in a one-minute sliding window, then dispatches on the path segments after
    /// /api/v3/files. Analyse stores each file under its lower-case hex SHA-256, replacing any
    /// earlier result. The maps shared between pool threads are guarded by one lock. Any exception
    /// while routing becomes a 400 error.
    /// </summary>
    public class ScanServer : IDisposable
    {
        private const string FilesPath = "/api/v3/files";
        private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

        private static readonly (string Name, Func<byte[], bool> Finds)[] Engines =
        {
            ("BitDefender", HasEicar),
            ("Kaspersky", HasEicar),
            ("Microsoft", HasEicar),
            ("GenericHeuristic", file => HasEicar(file) || (file.Length >= 2 && file[0] == 'M' && file[1] == 'Z')),
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, int> requestsAMinute;
        private readonly Dictionary<string, Queue<DateTime>> requestTimes = new Dictionary<string, Queue<DateTime>>();
        private readonly Dictionary<string, Analysis> analysed = new Dictionary<string, Analysis>();
        private readonly HashSet<string> uploadAddresses = new HashSet<string>();
        private readonly object sync = new object();

        /// <param name="keys">Each accepted API key with its number of requests a minute.</param>
        public ScanServer(int port, IDictionary<string, int> keys)
        {
            Address = $"http://127.0.0.1:{port}";
            requestsAMinute = keys.ToDictionary(k => k.Key.ToLowerInvariant(), k => k.Value);
            listener.Prefixes.Add(Address + "/");
        }

        public string Address { get; }

        public string FilesUrl => Address + FilesPath;

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        /// <summary>Analyses the file's bytes, dated as given, and keeps the result under its SHA-256.</summary>
        public string Analyse(byte[] file, DateTime date)
        {
            string sha;
            using (SHA256 sha256 = SHA256.Create())
                sha = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            var results = Engines.ToDictionary(engine => engine.Name, engine => engine.Finds(file));
            lock (sync)
                analysed[sha] = new Analysis { File = file, Date = date, Results = results };
            return sha;
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status;
            string body;
            try
            {
                (status, body) = Route(context.Request);
            }
            catch (Exception ex)
            {
                (status, body) = (400, Error("BadRequestError", ex.Message));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, string) Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool post = request.HttpMethod == "POST";

            // A one-off upload address needs no key: the address itself was handed to a key holder.
            if (post && path.StartsWith("/upload/"))
            {
                lock (sync)
                {
                    if (!uploadAddresses.Remove(path))
                        return (404, Error("NotFoundError", "Unknown upload address"));
                }
                return Upload(request);
            }

            string key = (request.Headers["x-apikey"] ?? "").ToLowerInvariant();
            if (!requestsAMinute.TryGetValue(key, out int limit))
                return (401, Error("WrongCredentialsError", "Wrong API key"));
            if (!Admit(key, limit))
                return (429, Error("QuotaExceededError", "Quota exceeded"));

            if (!path.StartsWith(FilesPath))
                return (404, Error("NotFoundError", "Not found"));
            string[] parts = path.Substring(FilesPath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (post && parts.Length == 0)
                return Upload(request);
            if (!post && parts.Length == 1 && parts[0] == "upload_url")
            {
                string address = "/upload/" + Guid.NewGuid().ToString("N");
                lock (sync)
                    uploadAddresses.Add(address);
                return (200, $"{{\"data\":\"{Address}{address}\"}}");
            }
            if (parts.Length >= 1)
            {
                Analysis analysis;
                lock (sync)
                    analysed.TryGetValue(parts[0].ToLowerInvariant(), out analysis);
                if (analysis == null)
                    return (404, Error("NotFoundError", $"File \"{parts[0]}\" not found"));
                if (!post && parts.Length == 1)
                    return (200, Report(parts[0].ToLowerInvariant(), analysis));
                if (post && parts.Length == 2 && parts[1] == "analyse")
                    return (200, AnalysisId(Analyse(analysis.File, DateTime.UtcNow)));
            }
            return (404, Error("NotFoundError", "Not found"));
        }

        /// <summary>Counts the request against the key's requests of the last minute.</summary>
        private bool Admit(string key, int limit)
        {
            lock (sync)
            {
                if (!requestTimes.TryGetValue(key, out Queue<DateTime> times))
                    requestTimes[key] = times = new Queue<DateTime>();
                while (times.Count > 0 && times.Peek() < DateTime.UtcNow.AddMinutes(-1))
                    times.Dequeue();
                if (times.Count >= limit)
                    return false;
                times.Enqueue(DateTime.UtcNow);
                return true;
            }
        }

        private (int, string) Upload(HttpListenerRequest request)
        {
            byte[] file = MultipartFile(request, "file");
            if (file == null)
                return (400, Error("BadRequestError", "No file part"));
            return (200, AnalysisId(Analyse(file, DateTime.UtcNow)));
        }

        private static string AnalysisId(string sha) => $"{{\"data\":{{\"type\":\"analysis\",\"id\":\"{sha}\"}}}}";

        private static string Error(string code, string message) => $"{{\"error\":{{\"code\":\"{code}\",\"message\":\"{message.Replace("\"", "\\\"")}\"}}}}";

        private static string Report(string sha, Analysis analysis)
        {
            long date = (long)(analysis.Date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var results = analysis.Results.Select(r =>
                $"\"{r.Key}\":{{\"category\":\"{(r.Value ? "malicious" : "undetected")}\",\"engine_name\":\"{r.Key}\",\"result\":{(r.Value ? "\"Detected\"" : "null")}}}");
            int malicious = analysis.Results.Count(r => r.Value);
            return $"{{\"data\":{{\"id\":\"{sha}\",\"type\":\"file\",\"attributes\":{{\"sha256\":\"{sha}\",\"last_analysis_date\":{date}," +
                   $"\"last_analysis_stats\":{{\"malicious\":{malicious},\"undetected\":{analysis.Results.Count - malicious}}}," +
                   $"\"last_analysis_results\":{{{string.Join(",", results)}}}}}}}}}";
        }

        /// <summary>Reads the named part of a multipart/form-data body.</summary>
        private static byte[] MultipartFile(HttpListenerRequest request, string name)
        {
            string contentType = request.ContentType ?? "";
            int at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return null;
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(at + 9).Split(';')[0].Trim('"'));
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                int headersStart = start + boundary.Length + 2;
                int dataStart = IndexOf(body, headerEnd, headersStart);
                int next = IndexOf(body, boundary, headersStart);
                if (dataStart < 0 || next < 0)
                    return null;
                string headers = Encoding.UTF8.GetString(body, headersStart, dataStart - headersStart);
                if (headers.IndexOf($"name=\"{name}\"", StringComparison.OrdinalIgnoreCase) >= 0 || headers.IndexOf($"name={name};", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dataStart += headerEnd.Length;
                    int dataEnd = next - 2; // the CRLF before the next boundary
                    byte[] file = new byte[dataEnd - dataStart];
                    Array.Copy(body, dataStart, file, 0, file.Length);
                    return file;
                }
                start = next;
            }
            return null;
        }

        private static bool HasEicar(byte[] file) => IndexOf(file, Eicar, 0) >= 0;

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private class Analysis
        {
            public byte[] File;
            public DateTime Date;
            public Dictionary<string, bool> Results;
        }
    }
}
