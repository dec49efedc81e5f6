// Stand-in for the chat-completions web service: serves POST /v1/chat/completions on 127.0.0.1
// at the port given on the command line (default 5005) until it is stopped.
using System;
using System.Threading;
using ChatServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 5005;
using CompletionsServer server = CompletionsServer.Start(port);
Console.WriteLine($"Chat stand-in listening on {server.Url} (Ctrl+C stops it)");
Thread.Sleep(Timeout.Infinite);
