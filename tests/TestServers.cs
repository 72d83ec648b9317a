using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 standing in for the Splunk and Loki servers: it keeps every
    /// request it gets and answers 200.
    /// </summary>
    internal sealed class HttpCapture : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();

        public sealed class Request
        {
            public string Path;
            public WebHeaderCollection Headers;
            public string Body;
        }

        public HttpCapture()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public List<Request> Requests(string path)
        {
            lock (_requests)
            {
                return _requests.Where(r => r.Path == path).ToList();
            }
        }

        public string Bodies(string path) => string.Concat(Requests(path).Select(r => r.Body));

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        var request = new Request { Path = context.Request.Url.AbsolutePath, Headers = (WebHeaderCollection)context.Request.Headers, Body = reader.ReadToEnd() };
                        lock (_requests)
                        {
                            _requests.Add(request);
                        }
                    }
                    var answer = Encoding.UTF8.GetBytes("{\"text\":\"Success\",\"code\":0}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // Stopped.
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The machine's HKLM\SOFTWARE\Obrotro keys, removed before and after a test that writes them.
    /// Mono keeps the registry in files: each call opens and closes its key, so it reads what the
    /// service wrote (saved within 3 s) and the service reads what it wrote (flushed at once).
    /// </summary>
    internal sealed class RegistryScope : IDisposable
    {
        public RegistryScope()
        {
            Dispose();
            // Installed with the service, so its volatile Splunk status key is the only volatile one.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\CdfCaptureService").Dispose();
        }

        public void Set(string keyPath, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\" + keyPath))
            {
                key.SetValue(name, value, kind);
                key.Flush();
            }
        }

        public object Get(string keyPath, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\" + keyPath))
            {
                return key?.GetValue(name);
            }
        }

        public void Dispose() => Delete(@"SOFTWARE\Obrotro");

        // Mono's DeleteSubKeyTree refuses a tree that holds a volatile key, and Mono leaves the
        // folder of a deleted volatile key behind, which makes its parent undeletable.
        private static void Delete(string keyPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                foreach (var subKey in key?.GetSubKeyNames() ?? new string[0])
                {
                    Delete(keyPath + "\\" + subKey);
                }
            }
            var volatileFolder = Path.Combine("/etc/mono/registry/volatile-keys/LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'));
            if (Directory.Exists(volatileFolder) && Directory.GetFileSystemEntries(volatileFolder).Length == 0)
            {
                Directory.Delete(volatileFolder);
            }
            Registry.LocalMachine.DeleteSubKey(keyPath, false);
        }
    }
}
