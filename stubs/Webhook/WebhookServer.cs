// Stand-in for the chat service behind FinishWebhook (not the real one): a local HTTP listener that keeps each post.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public sealed class WebhookServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _bodies = new List<string>();

        /// <summary>The URL to set as FinishWebhook: a free port on this machine.</summary>
        public string Url { get; }

        /// <summary>Raised on the listener's thread with each body posted.</summary>
        public event Action<string> Received;

        public WebhookServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string[] Bodies
        {
            get { lock (_bodies) return _bodies.ToArray(); }
        }

        /// <summary>Waits up to the timeout for at least that many posts.</summary>
        public bool WaitFor(int count, int timeoutMs = 5000)
        {
            for (int waited = 0; Bodies.Length < count && waited < timeoutMs; waited += 20)
                Thread.Sleep(20);
            return Bodies.Length >= count;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_bodies) _bodies.Add(body);
                context.Response.StatusCode = 204;
                context.Response.Close();
                Received?.Invoke(body);
            }
        }

        public void Dispose() => _listener.Close();
    }
}
