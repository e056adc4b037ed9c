// A stand-in for the licence server, not the real thing: it listens on loopback, answers any HEAD with
// its date (the client takes it as the server time) and refuses every licence request with an unsigned
// response document (it holds no signing key), recording each request body it saw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.LicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();

        /// <summary>Port 0 takes a free one.</summary>
        public LicenseServerStandIn(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            Address = new Uri("http://127.0.0.1:" + port + "/lic/");
            listener.Prefixes.Add(Address.ToString());
        }

        /// <summary>The base address a licence client's setting points at.</summary>
        public Uri Address { get; }

        /// <summary>The form bodies of the licence requests, in the order they came.</summary>
        public IReadOnlyList<string> Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        public void Dispose() => Stop();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST")
                    {
                        continue;
                    }

                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        lock (requests) requests.Add(reader.ReadToEnd());
                    }

                    var refusal = Encoding.UTF8.GetBytes("<response><code>2</code><message>The licence server stand-in refuses every licence.</message></response>");
                    response.ContentType = "text/xml";
                    response.OutputStream.Write(refusal, 0, refusal.Length);
                }
            }
        }
    }
}
