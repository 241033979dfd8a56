// Stand-in for CurlSharp (libcurl for .NET), the calls BIFConnect makes: an HTTP(S) POST through
// HttpWebRequest, with an HTTP proxy when one is set; the response body goes to WriteFunction and
// the status code to GetInfo(ResponseCode). See README "Stand-ins".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace CurlSharp
{
    public enum CurlCode { Ok = 0, UnsupportedProtocol = 1, CouldntConnect = 7, HttpPostError = 34 }
    public enum CurlInitFlag { Nothing = 0, Ssl = 1, Win32 = 2, All = 3 }
    public enum CurlInfo { ResponseCode = 0x200002 }
    public enum CurlProxyType { Http = 0, Socks4 = 4, Socks5 = 5 }
    public enum CurlOption
    {
        Url = 10002, Post = 47, PostFields = 10015, PostFieldSize = 60, Proxy = 10004, ProxyPort = 59, ProxyType = 101,
        ProxyUserName = 10175, ProxyPassword = 10176, SslVerifyPeer = 64, SslVerifyHost = 81,
    }

    public delegate int CurlWriteCallback(byte[] buf, int size, int nmemb, object extraData);

    public static class Curl
    {
        public static CurlCode GlobalInit(CurlInitFlag flags) { return CurlCode.Ok; }
        public static void GlobalCleanup() { }
    }

    public class CurlEasy : IDisposable
    {
        private readonly Dictionary<CurlOption, object> m_options = new Dictionary<CurlOption, object>();
        private int m_responseCode;

        public CurlWriteCallback WriteFunction { get; set; }
        public object WriteData { get; set; }

        public CurlCode SetOpt(CurlOption option, object parameter)
        {
            m_options[option] = parameter;
            return CurlCode.Ok;
        }

        private string Option(CurlOption option)
        {
            object value;
            return m_options.TryGetValue(option, out value) && value != null ? Convert.ToString(value) : null;
        }

        public CurlCode Perform()
        {
            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(Option(CurlOption.Url));
            }
            catch (Exception)
            {
                return CurlCode.UnsupportedProtocol;
            }
            if (Option(CurlOption.Proxy) != null)
            {
                if (Option(CurlOption.ProxyType) != null && Option(CurlOption.ProxyType) != CurlProxyType.Http.ToString()) return CurlCode.CouldntConnect;
                WebProxy proxy = new WebProxy(Option(CurlOption.Proxy), int.Parse(Option(CurlOption.ProxyPort) ?? "1080"));
                if (Option(CurlOption.ProxyUserName) != null) proxy.Credentials = new NetworkCredential(Option(CurlOption.ProxyUserName), Option(CurlOption.ProxyPassword));
                request.Proxy = proxy;
            }
            try
            {
                if (Option(CurlOption.Post) == "1")
                {
                    byte[] body = Encoding.UTF8.GetBytes(Option(CurlOption.PostFields) ?? string.Empty);
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                using (Stream s = response.GetResponseStream())
                {
                    m_responseCode = (int)response.StatusCode;
                    byte[] chunk = new byte[16384];
                    int read;
                    while ((read = s.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        byte[] data = new byte[read];
                        Buffer.BlockCopy(chunk, 0, data, 0, read);
                        if (WriteFunction != null && WriteFunction(data, 1, read, WriteData) != read) return CurlCode.HttpPostError;
                    }
                }
                return CurlCode.Ok;
            }
            catch (WebException)
            {
                return CurlCode.CouldntConnect;
            }
        }

        public CurlCode GetInfo(CurlInfo info, ref int intVal)
        {
            intVal = m_responseCode;
            return CurlCode.Ok;
        }

        public void Dispose()
        {
            m_options.Clear();
        }
    }
}
