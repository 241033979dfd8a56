// Stand-in for the servers LogProcessor talks to over HTTP: an OfficeScan server's console API and a
// Deep Security Manager's web service, answering from hosts.json (a wrong password is refused, 401);
// the web console's export page, which writes the export file into the export folder and answers
// __CALLEDOR_EXPORT_SUCCESS__<file>; and the BIF feedback receiver, which appends each POST body as
// one line to bif-received.log in the data folder.
// Run: mono Hosts.exe [http://localhost:18080/] [folder of hosts.json] [export folder]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALLEDOR.Stubs.Hosts
{
    public class HostServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly JObject m_data;
        private readonly HashSet<string> m_sessions = new HashSet<string>();
        private readonly string m_dataFolder;
        private readonly string m_exportFolder;
        private int m_exports;

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:18080/";
            string folder = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
            string exportFolder = args.Length > 2 ? args[2] : Path.Combine(folder, "ExportTmp");
            using (HostServer server = new HostServer(prefix, folder, exportFolder))
            {
                Console.WriteLine("Hosts listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public HostServer(string prefix, string dataFolder, string exportFolder)
        {
            m_dataFolder = dataFolder;
            m_exportFolder = exportFolder;
            m_data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "hosts.json")));
            m_listener.Prefixes.Add(prefix);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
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
            int status = 200;
            string body;
            try
            {
                string request;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request = reader.ReadToEnd();
                body = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.QueryString, request, ref status);
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Route(string method, string path, NameValueCollection query, string request, ref int status)
        {
            JObject osce = (JObject)m_data["osce"], dsm = (JObject)m_data["dsm"];
            switch (method + " " + path)
            {
                case "POST /officescan/console/logon":
                    NameValueCollection form = HttpUtility.ParseQueryString(request);
                    return Logon(osce, form["user"], form["password"], ref status, s => JsonConvert.SerializeObject(new { session = s }));
                case "GET /officescan/console/version":
                    return Session(query["session"], ref status) ? JsonConvert.SerializeObject(new { version = (string)osce["version"] }) : null;
                case "GET /officescan/console/domains":
                    return Session(query["session"], ref status) ? JsonConvert.SerializeObject(((JObject)osce["domains"]).Properties().Select(p => p.Name)) : null;
                case "GET /officescan/console/clients":
                    return Session(query["session"], ref status) ? (osce["domains"][query["domain"]] ?? new JArray()).ToString() : null;
                case "GET /Webapp/AdHocQuery/AdHocQuery_Processor.aspx":
                    return Export(query);
                case "POST /bif/feedback":
                    lock (m_data) File.AppendAllText(Path.Combine(m_dataFolder, "bif-received.log"), request + "\n");
                    return "OK";
                case "POST /rest/authentication/login":
                    JObject login = JObject.Parse(request);
                    return Logon(dsm, (string)login["userName"], (string)login["password"], ref status, s => s);
                case "GET /rest/hosts":
                    return Session(query["sID"], ref status) ? dsm["hosts"].ToString() : null;
                default:
                    status = 404;
                    return "Not found: " + method + " " + path;
            }
        }

        /// <summary>Writes the export the request asks for (its parameters, one per line) and names the file.</summary>
        private string Export(NameValueCollection query)
        {
            string action = query["Action"];
            if (action != "SummarytoExportDLP" && action != "SummaryToExportDDEI") return "Unknown action: " + action;
            string extension = action == "SummarytoExportDLP" ? (query["Format"] ?? "csv") : "json";
            string file = string.Format("{0}_{1:yyyyMMddHHmmss}_{2}.{3}", action, DateTime.Now, Interlocked.Increment(ref m_exports), extension);
            try
            {
                Directory.CreateDirectory(m_exportFolder);
                File.WriteAllLines(Path.Combine(m_exportFolder, file), query.AllKeys.Select(k => k + "=" + query[k]));
            }
            catch (IOException e)
            {
                return "Export failed: " + e.Message;
            }
            return "__CALLEDOR_EXPORT_SUCCESS__" + file;
        }

        private string Logon(JObject server, string user, string password, ref int status, Func<string, string> answer)
        {
            if (user == null || (string)server["users"][user] != password)
            {
                status = 401;
                return "Logon refused";
            }
            string session = Guid.NewGuid().ToString("N");
            lock (m_sessions) m_sessions.Add(session);
            return answer(session);
        }

        private bool Session(string session, ref int status)
        {
            lock (m_sessions)
            {
                if (session != null && m_sessions.Contains(session)) return true;
            }
            status = 403;
            return false;
        }
    }
}
