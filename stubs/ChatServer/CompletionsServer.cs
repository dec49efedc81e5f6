// Stand-in for the chat-completions web service: an HTTP listener on the loopback address that
// answers each request with the reply that Replies computes from it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ChatServer
{
    public sealed class CompletionsServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        private CompletionsServer(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(Serve);
        }

        public int Port { get; }
        public string Url => $"http://127.0.0.1:{Port}/v1/chat/completions";

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one.</summary>
        public static CompletionsServer Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new CompletionsServer(port);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                Handle(context);
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            int status;
            JObject reply;
            // The path may carry a provider's prefix, as long as it ends in chat/completions.
            if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/chat/completions"))
            {
                (status, reply) = (404, Replies.Error($"No route for {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}."));
            }
            else
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                (status, reply) = Replies.Answer(reader.ReadToEnd());
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            // Each answer closes its connection, so no client keeps one the listener drops when idle.
            context.Response.KeepAlive = false;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
