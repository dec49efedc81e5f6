// Stand-in for the chat-completions web service: computes each reply from the request, in the
// service's request and reply format. Tool calls come from the tools of the request that the last
// user message names; tool results get a final report; anything else gets a plain answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatServer
{
    public static class Replies
    {
        private const string SensorsHeading = "[VISUAL SENSORS (Nearby Objects)]:";
        private static readonly string[] FillerWords = { "the", "and", "then" };
        private static readonly string[] OnWords = { "on", "true" };
        private static readonly string[] OffWords = { "off", "false" };

        public static JObject Error(string message) =>
            new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error" } };

        /// <summary>The HTTP status and body that answer a request body.</summary>
        public static (int Status, JObject Body) Answer(string requestBody)
        {
            JObject request;
            try
            {
                request = JObject.Parse(requestBody);
            }
            catch (JsonException e)
            {
                return (400, Error("The body is not a JSON request: " + e.Message));
            }
            if (!(request["messages"] is JArray messages) || messages.Count == 0)
            {
                return (400, Error("'messages' must be a non-empty array."));
            }

            // A tool message must answer a call of the assistant message it follows.
            var openCalls = new HashSet<string>();
            foreach (JToken message in messages)
            {
                if ((string)message["role"] == "tool")
                {
                    string id = (string)message["tool_call_id"];
                    if (id == null || !openCalls.Contains(id))
                    {
                        return (400, Error($"Invalid parameter: a 'tool' message (tool_call_id '{id}') must be a response to a preceding message with 'tool_calls'."));
                    }
                    continue;
                }
                openCalls.Clear();
                if ((string)message["role"] == "assistant" && message["tool_calls"] is JArray calls)
                {
                    foreach (JToken call in calls) openCalls.Add((string)call["id"]);
                }
            }

            JToken last = messages.Last;
            JObject reply;
            string finishReason = "stop";
            if ((string)last["role"] == "tool")
            {
                List<string> results = messages.Reverse().TakeWhile(m => (string)m["role"] == "tool").Reverse().Select(m => (string)m["content"]).ToList();
                reply = Assistant($"<thought>{results.Count} tool result(s) came back; report them to the commander.</thought>Report: {string.Join(" | ", results)}");
            }
            else
            {
                string text = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? "";
                JArray toolCalls = ToolCalls(text, request["tools"] as JArray);
                if (toolCalls.Count > 0)
                {
                    string names = string.Join(", ", toolCalls.Select(c => (string)c["function"]["name"]));
                    reply = Assistant($"<thought>The commander asks for: {names}.</thought>");
                    reply["tool_calls"] = toolCalls;
                    finishReason = "tool_calls";
                }
                else
                {
                    reply = Assistant($"<thought>No action requested; answer the commander.</thought>Copy, Commander: \"{text}\". {SensorSummary(messages)}");
                }
            }

            return (200, new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = request["model"],
                ["choices"] = new JArray { new JObject { ["index"] = 0, ["message"] = reply, ["finish_reason"] = finishReason } },
            });
        }

        private static JObject Assistant(string content) => new JObject { ["role"] = "assistant", ["content"] = content };

        /// <summary>Each tool named in the text, with arguments from the words that follow the name.</summary>
        private static JArray ToolCalls(string text, JArray tools)
        {
            var calls = new JArray();
            if (tools == null) return calls;
            Dictionary<string, JObject> byName = tools
                .Where(t => t["function"]?["name"] != null)
                .GroupBy(t => ((string)t["function"]["name"]).ToLowerInvariant())
                .ToDictionary(g => g.Key, g => (JObject)g.First()["function"]);
            List<string> words = Regex.Matches(text.ToLowerInvariant(), @"[\w.\-]+").Select(m => m.Value.Trim('.')).Where(w => w.Length > 0).ToList();

            for (int i = 0; i < words.Count; i++)
            {
                if (!byName.TryGetValue(words[i], out JObject function)) continue;
                int end = i + 1;
                while (end < words.Count && !byName.ContainsKey(words[end])) end++;
                JObject arguments = Arguments(function["parameters"]?["properties"] as JObject, words.GetRange(i + 1, end - i - 1));
                calls.Add(new JObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = (string)function["name"], ["arguments"] = arguments.ToString(Formatting.None) },
                });
            }
            return calls;
        }

        /// <summary>
        /// "name value" pairs first; then enum values, numbers (in the schema's order) and on/off
        /// fill the parameters of that kind; the remaining words make the first plain string one.
        /// </summary>
        private static JObject Arguments(JObject properties, List<string> words)
        {
            var arguments = new JObject();
            if (properties == null) return arguments;
            var rest = new List<string>();
            for (int i = 0; i < words.Count; i++)
            {
                string word = words[i];
                if (properties[word] is JObject named && i + 1 < words.Count && Value(named, words[i + 1]) is JToken pairValue)
                {
                    arguments[word] = pairValue;
                    i++;
                    continue;
                }
                JProperty free = properties.Properties().FirstOrDefault(p => arguments[p.Name] == null && !IsPlainString(p.Value) && Value(p.Value, word) != null);
                if (free != null) arguments[free.Name] = Value(free.Value, word);
                else if (!FillerWords.Contains(word)) rest.Add(word);
            }
            JProperty target = properties.Properties().FirstOrDefault(p => arguments[p.Name] == null && IsPlainString(p.Value));
            if (target != null && rest.Count > 0) arguments[target.Name] = string.Join(" ", rest);
            return arguments;
        }

        private static bool IsPlainString(JToken schema) => (string)schema["type"] == "string" && schema["enum"] == null;

        /// <summary>The word as a value of that parameter's type, or null if it is not one.</summary>
        private static JToken Value(JToken schema, string word)
        {
            switch ((string)schema["type"])
            {
                case "number":
                    return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? new JValue(number) : null;
                case "boolean":
                    return OnWords.Contains(word) ? new JValue(true) : OffWords.Contains(word) ? new JValue(false) : null;
                case "string" when schema["enum"] is JArray values:
                    return values.Any(v => (string)v == word) ? new JValue(word) : null;
                case "string":
                    return new JValue(word);
                default:
                    return null;
            }
        }

        /// <summary>Names the objects that the system message's visual sensors list.</summary>
        private static string SensorSummary(JArray messages)
        {
            string system = (string)messages.FirstOrDefault(m => (string)m["role"] == "system")?["content"] ?? "";
            int at = system.IndexOf(SensorsHeading, StringComparison.Ordinal);
            if (at < 0) return "My sensors detect nothing nearby.";
            string json = system.Substring(at + SensorsHeading.Length).TrimStart().Split('\n')[0];
            try
            {
                IEnumerable<string> seen = JArray.Parse(json).Select(o => $"{o["name"]} ({(double)o["dist"]:F1} m)");
                return "I can see: " + string.Join(", ", seen) + ".";
            }
            catch (JsonException)
            {
                return "My sensor feed is unreadable.";
            }
        }
    }
}
