/*
 * Serves chat-completion requests on a loopback port picked at start. A background loop parses
 * each posted JSON body, appends it to Requests, and writes back whatever the supplied function
 * returns for it. Reply and Call build answers in the service's shape. Disposing the server closes
 * the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>A chat endpoint on a free loopback port that records each request and answers with the given function.</summary>
    public sealed class ScriptedServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<JObject, JObject> answer;
        public readonly List<JObject> Requests = new List<JObject>();

        public ScriptedServer(Func<JObject, JObject> answer)
        {
            this.answer = answer;
            // Port 0 lets the system pick a free port; the probe is stopped so that the
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/v1/chat/completions";
            probe.Stop();
            // The prefix is the port's root, so any path under it reaches Serve.
            listener.Prefixes.Add(Url.Replace("v1/chat/completions", ""));
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>A reply in the service's format.</summary>
        public static JObject Reply(string content, JArray toolCalls = null) => new JObject
        {
            ["choices"] = new JArray
            {
                new JObject
                {
                    // tool_calls stays null when none are given, and finish_reason follows it:
                    // stop, or tool_calls.
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = content, ["tool_calls"] = toolCalls },
                    ["finish_reason"] = toolCalls == null ? "stop" : "tool_calls",
                },
            },
        };

        /// <summary>
        /// Each call gets a fresh id, so a tool result can name the call it answers.
        /// </summary>
        public static JArray Call(string name, string arguments) => new JArray
        {
            new JObject { ["id"] = "call_" + Guid.NewGuid().ToString("N"), ["type"] = "function", ["function"] = new JObject { ["name"] = name, ["arguments"] = arguments } },
        };

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose makes the pending wait throw, which ends the
                    // loop.
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                var request = JObject.Parse(reader.ReadToEnd());
                // Requests are served one at a time; the lock guards the list that the tests read.
                lock (Requests) Requests.Add(request);
                byte[] body = Encoding.UTF8.GetBytes(answer(request).ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
