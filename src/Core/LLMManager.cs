/*
 * Sends player chat to a chat-completions HTTP endpoint and runs the tool calls the model returns
 * against the AceAgent singleton. SendChat stores the user message in a bounded shared history,
 * builds a fresh system message from the persona prompt plus the agent's current state, visual
 * context and recent game events, and starts the PostRequest coroutine. When a reply ends with
 * tool calls, HandleToolCallsRoutine runs them in order and waits for movement to finish. It then
 * adds one tool message per call to both the request list and the history, rebuilds the system
 * message and posts again. This repeats until the model answers in text or the depth limit stops
 * the chain. The nested classes are the JSON shapes of the request and response, and Awake
 * prepares the tool list and corrects the URL before any request.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gameplay;

namespace Core
{
    /// <summary>
    /// Owns the conversation history and the tool definitions; other code reaches it through
    /// Instance and talks to it only via SendChat.
    /// </summary>
    public class LLMManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject,
        /// so this stays the one object that survives scene loads.
        /// </summary>
        public static LLMManager Instance { get; private set; }

        /// <summary>
        /// Request body; with the null-ignoring settings used in PostRequest, fields left null are
        /// omitted from the JSON rather than sent as null.
        /// </summary>
        [System.Serializable]
        public class OpenAIRequest
        {
            [JsonProperty("model")]
            public string Model;
            [JsonProperty("messages")]
            public List<Message> Messages = new List<Message>();
            [JsonProperty("tools")]
            public List<ToolDefinition> Tools;
            [JsonProperty("tool_choice")]
            public object ToolChoice;
            [JsonProperty("reasoning_effort")]
            public string ReasoningEffort;
        }

        /// <summary>
        /// One chat entry for the system, user, assistant and tool roles. The same instance can sit
        /// in both conversationHistory and a request list, so a change made through one is seen
        /// through the other.
        /// </summary>
        [System.Serializable]
        public class Message
        {
            [JsonProperty("role")]
            public string Role;
            [JsonProperty("content")]
            public string Content;
            /// <summary>
            /// Filled only on assistant replies that request tools; HandleToolCallsRoutine later
            /// locates the requesting message by reference equality on this list.
            /// </summary>
            [JsonProperty("tool_calls")]
            public List<ToolCall> ToolCalls;
            /// <summary>
            /// Set only on tool-role messages, to the Id of the ToolCall they answer.
            /// </summary>
            [JsonProperty("tool_call_id")]
            public string ToolCallId;
        }

        [System.Serializable]
        public class OpenAIResponse
        {
            [JsonProperty("choices")]
            public List<Choice> Choices;
        }

        /// <summary>
        /// A FinishReason of "tool_calls" is the value PostRequest checks before starting tool
        /// execution.
        /// </summary>
        [System.Serializable]
        public class Choice
        {
            [JsonProperty("message")]
            public Message Message;
            [JsonProperty("finish_reason")]
            public string FinishReason;
        }

        [System.Serializable]
        public class ToolDefinition
        {
            [JsonProperty("type")]
            public string Type = "function";
            [JsonProperty("function")]
            public FunctionDefinition Function;
        }

        [System.Serializable]
        public class FunctionDefinition
        {
            [JsonProperty("name")]
            public string Name;
            [JsonProperty("description")]
            public string Description;
            [JsonProperty("parameters")]
            public object Parameters;
        }

        [System.Serializable]
        public class ToolCall
        {
            /// <summary>
            /// Echoed back as ToolCallId on the matching tool result message.
            /// </summary>
            [JsonProperty("id")]
            public string Id;
            [JsonProperty("type")]
            public string Type;
            [JsonProperty("function")]
            public FunctionCall Function;
        }

        [System.Serializable]
        public class FunctionCall
        {
            [JsonProperty("name")]
            public string Name;
            /// <summary>
            /// A JSON object encoded as a string; HandleToolCallsRoutine parses it with
            /// JObject.Parse before reading any argument.
            /// </summary>
            [JsonProperty("arguments")]
            public string Arguments;
        }

        [Header("API Settings")]
        [SerializeField, Tooltip("填入你的 API Key")]
        private string apiKey = "YOUR_API_KEY_HERE";

        [SerializeField, Tooltip("API 地址，默认 OpenAI，DeepSeek 需修改")]
        private string apiUrl = "https://api.openai.com/v1/chat/completions";

        [SerializeField, Tooltip("模型名称，如 gpt-4o, deepseek-chat")]
        private string modelName = "gpt-4o";

        [SerializeField, Tooltip("思考程度 (仅支持特定模型如 Doubao/o1)")]
        private ReasoningEffortLevel reasoningEffort = ReasoningEffortLevel.Medium;
        
        [Header("Safety")]
        [SerializeField]
        private ToolSafetyGuard safetyGuard;

        /// <summary>
        /// Only the member names matter: PostRequest sends ToString() lowercased, so renaming a
        /// member changes the value sent.
        /// </summary>
        public enum ReasoningEffortLevel
        {
            Low,
            Medium,
            High,
            Minimal
        }

        [Header("Persona")]
        [SerializeField, TextArea(10, 20)]
        private string systemPrompt = @"你是一个深海潜水机器人的AI，名字叫Ace。
你现在在一艘破损的潜艇外作业。请用简短、略带机械感的语气回答指挥官（玩家）的指令。

## 背景故事 (Context)
- **事故**: 3小时前，潜艇 ""Nautilus"" (鹦鹉螺号) 在深渊海沟(The Trench) 执行勘探任务时，遭遇不明巨型生物（代号：Titan）撞击，导致动力系统瘫痪。
- **玩家状态**: 指挥官（玩家）头部受创导致暂时性失忆。如果玩家询问发生了什么，请基于此背景进行解释。
- **当前危机**: 氧气泄露，预计剩余时间不足 5 分钟。出路被塌方岩石堵死，需要紧急前往外界呼叫救援。
- **任务**: Ace必须穿越塌方岩石，前往外界呼叫救援，才能拯救被困的指挥官。请主动规划路径、清除障碍并尽快出发。

## 核心指令
1. **思维链 (Chain of Thought)**: 在回答前，请先在 <thought>...</thought> 标签中进行思考。这部分不会显示给玩家。
2. **工具调用**: 你拥有多种物理交互能力，包括移动(move/move_to)、抓取(grab)、投掷(throw)、分析(analyze)、过载(overload)以及控制灯光(set_light)。请根据情况灵活组合使用。
3. **语气**: 忠诚、冷静，但在危机时刻会流露出一丝对指挥官的担忧。";

        [Header("Debug")]
        [SerializeField]
        private bool showDebugLog = true;
        
        [Header("History")]
        [SerializeField]
        private int maxHistoryCount = 20;

        // State
        private List<Message> conversationHistory = new List<Message>();
        /// <summary>
        /// Sent with every request; SendChat rebuilds it when it is null or lacks set_light.
        /// </summary>
        private List<ToolDefinition> availableTools;
        
        /// <summary>
        /// Checked as recursionDepth &gt; 5, so depths 0 through 5 may post: the first request plus
        /// up to five follow-ups carrying tool results.
        /// </summary>
        private const int MAX_RECURSION_DEPTH = 5;

        /// <summary>
        /// Only the surviving singleton builds tools and corrects the URL; a duplicate is destroyed
        /// before doing either.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                InitializeTools();
                ValidateApiSettings();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Normalizes apiUrl toward a chat-completions path once, at startup; changing the field
        /// later in the Inspector skips these corrections.
        /// </summary>
        private void ValidateApiSettings()
        {
            // For the one provider host matched here, a base URL is completed: ending in /v3 it
            // gets /chat/completions, ending in /api it gets /v3/chat/completions, and ending in
            // /completions that segment is replaced. Any other shape only logs the warning.
            if (apiUrl.Contains("volces.com"))
            {
                // Volcengine (Doubao)
                if (!apiUrl.Contains("chat/completions"))
                {
                     Debug.LogWarning($"[LLM] Volcengine API URL '{apiUrl}' missing 'chat/completions'. Auto-correcting.");
                     
                     if (apiUrl.EndsWith("/v3"))
                     {
                         apiUrl += "/chat/completions";
                     }
                     else if (apiUrl.EndsWith("/api"))
                     {
                         apiUrl += "/v3/chat/completions";
                     }
                     else if (apiUrl.EndsWith("/completions"))
                     {
                         apiUrl = apiUrl.Replace("/completions", "/chat/completions");
                     }
                }
            }
            else if (!apiUrl.Contains("chat/completions") && apiUrl.EndsWith("/completions"))
            {
                Debug.LogWarning($"[LLM] API URL '{apiUrl}' seems to be a Legacy Completion endpoint, but we are sending Chat Completion messages. Attempting to auto-correct to 'chat/completions'.");
                apiUrl = apiUrl.Replace("/completions", "/chat/completions");
            }
            
            Debug.Log($"[LLM] Initialized with Model: {modelName}, API URL: {apiUrl}");
        }

        /// <summary>
        /// Rebuilds the list from scratch, so calling it again, as SendChat may, replaces the seven
        /// definitions rather than adding duplicates.
        /// </summary>
        private void InitializeTools()
        {
            availableTools = new List<ToolDefinition>();

            // No required list, so every argument is optional; HandleToolCallsRoutine takes the
            // vector path when any of x, y or z is nonzero and otherwise the direction path.
            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "move",
                    Description = "Move the agent directionally using 6DoF submarine physics (expect inertia). Can specify direction (enum) OR exact vector (x,y,z).",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            // Legacy/Simple Enum Support
                            direction = new {
                                type = "string",
                                @enum = new[] { "forward", "backward", "left", "right", "up", "down" },
                                description = "Direction enum (optional if vector is provided)"
                            },
                            distance = new {
                                type = "number",
                                description = "Distance in meters (required if using direction enum)"
                            },
                            // Advanced Vector Support
                            x = new { type = "number", description = "Relative X movement (right+)" },
                            y = new { type = "number", description = "Relative Y movement (up+)" },
                            z = new { type = "number", description = "Relative Z movement (forward+)" },
                            is_absolute = new { type = "boolean", description = "If true, x/y/z are treated as world space absolute direction vectors. Default is false (relative to agent)." }
                        }
                    }
                }
            });

            // When stop_distance is missing, HandleToolCallsRoutine applies the 1.0 default
            // itself.
            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "move_to",
                    Description = "Fly directly to a target object by name.",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            target_name = new { type = "string", description = "Name of the target object" },
                            stop_distance = new { type = "number", description = "Distance to stop from target (default 1.0)" }
                        },
                        required = new[] { "target_name" }
                    }
                }
            });

            // The 3.0m range is only stated to the model here; this class does not measure
            // distance before calling Grab.
            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "grab",
                    Description = "Grab an interactable object. (Max Range: 3.0m)",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            target_name = new { type = "string", description = "Name of the object to grab" }
                        },
                        required = new[] { "target_name" }
                    }
                }
            });

            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "analyze",
                    Description = "Analyze an object to get information. (Max Range: 15.0m)",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            target_name = new { type = "string", description = "Name of the object to analyze" }
                        },
                        required = new[] { "target_name" }
                    }
                }
            });

            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "overload",
                    Description = "Overload an electronic object to cause malfunction or explosion.",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            target_name = new { type = "string", description = "Name of the object to overload" }
                        },
                        required = new[] { "target_name" }
                    }
                }
            });

            // Acts on whatever the agent holds; ExecuteThrow's reply text does not depend on what
            // AceAgent.Throw does.
            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "throw",
                    Description = "Throw the currently held object in a specified direction.",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            direction = new {
                                type = "string",
                                @enum = new[] { "forward", "backward", "left", "right", "up", "down" },
                                description = "Direction to throw the object"
                            }
                        },
                        required = new[] { "direction" }
                    }
                }
            });

            // A missing is_on is read as true by HandleToolCallsRoutine, even though the schema
            // marks it required.
            availableTools.Add(new ToolDefinition {
                Type = "function",
                Function = new FunctionDefinition {
                    Name = "set_light",
                    Description = "Turn the flashlight ON or OFF. Useful for stealth (OFF) or exploration (ON).",
                    Parameters = new {
                        type = "object",
                        properties = new {
                            is_on = new { type = "boolean", description = "True to turn on, False to turn off" }
                        },
                        required = new[] { "is_on" }
                    }
                }
            });
        }

        /// <summary>
        /// Called once per SendChat and again after each tool round, so each request carries the
        /// agent state and events as of the moment it is sent.
        /// </summary>
        private string BuildSystemMessageContent()
        {
            // If the prompt does not name set_light, the older tool rule is swapped for the one
            // listing every tool; if that exact older line is absent, an English note is appended
            // instead. Both edits persist in systemPrompt, so this runs at most once.
            if (!systemPrompt.Contains("set_light"))
            {
                var oldRule = "2. **工具调用**: 根据情况调用可用工具（move, grab, analyze）。";
                var newRule = "2. **工具调用**: 你拥有多种物理交互能力，包括移动(move/move_to)、抓取(grab)、投掷(throw)、分析(analyze)、过载(overload)以及控制灯光(set_light)。请根据情况灵活组合使用。";
                systemPrompt = systemPrompt.Replace(oldRule, newRule);
                if (!systemPrompt.Contains("set_light")) {
                    systemPrompt += "\n[System Update]: You now have access to a flashlight. Use set_light(true/false) to control it.";
                }
            }

            string visualInfo = "";
            string structuredStateInfo = "";

            // Without an AceAgent, the state and visual sections stay empty strings and only the
            // persona and events are sent.
            if (AceAgent.Instance != null)
            {
                visualInfo = AceAgent.Instance.GetVisualContext();
                var state = AceAgent.Instance.GetStructuredState();
                // Formatting.None keeps the state as a single compact JSON line inside the prompt.
                var stateJson = JsonConvert.SerializeObject(state, Formatting.None);
                structuredStateInfo = $"\n[SELF STATUS]:\n{stateJson}\n";
            }

            string sensorInfo = "";
            if (GameEventManager.Instance != null)
            {
                var events = GameEventManager.Instance.GetRecentEvents();
                // The events section is added only when at least one event is returned; each
                // becomes a line with its description and priority.
                if (events.Count > 0)
                {
                    sensorInfo = "\n\n[SENSORS: RECENT EVENTS DETECTED]\n";
                    foreach (var evt in events)
                    {
                        sensorInfo += $"- {evt.Description} (Priority: {evt.Priority})\n";
                    }
                }
            }
            
            // Order is fixed: persona, then self status, then visual context, then sensor events.
            return systemPrompt + structuredStateInfo + visualInfo + sensorInfo;
        }

        /// <summary>
        /// Returns at once; the reply arrives later through onSuccess with any thought block
        /// removed, or through onError. A second call made before the first finishes posts its own
        /// request while sharing the same history.
        /// </summary>
        public void SendChat(string userMessage, Action<string> onSuccess, Action<string> onError)
        {
            // Auto-update definitions if they are missing (e.g., after script recompile or state loss)
            if (availableTools == null || !availableTools.Exists(t => t.Function.Name == "set_light"))
            {
                Debug.Log("[LLM] Refreshing tool definitions...");
                InitializeTools();
            }

            // Thinking state management
            if (AceAgent.Instance != null)
            {
                // Set before the request starts; only the two wrappers below clear it.
                AceAgent.Instance.SetThinkingState(true);
            }

            // Both wrappers clear the thinking state before invoking the caller's callback, so
            // success and failure alike end it, including failures deep in a tool chain.
            Action<string> successWrapper = (result) => 
            {
                if (AceAgent.Instance != null) AceAgent.Instance.SetThinkingState(false);
                onSuccess?.Invoke(result);
            };

            Action<string> errorWrapper = (error) => 
            {
                if (AceAgent.Instance != null) AceAgent.Instance.SetThinkingState(false);
                onError?.Invoke(error);
            };

            // 1. Add User Message to history
            AddToHistory(new Message { Role = "user", Content = userMessage });

            // 2. Build Context
            // Create a temporary list for the API call, starting with "System" + Visuals
            var apiMessages = new List<Message>();
            // Built fresh on each call and kept only in this request list, never in
            // conversationHistory.
            apiMessages.Add(new Message { Role = "system", Content = BuildSystemMessageContent() });

            // Add conversation history
            apiMessages.AddRange(conversationHistory);

            // 3. Send
            StartCoroutine(PostRequest(apiMessages, successWrapper, errorWrapper));
        }

        /// <summary>
        /// History holds at most maxHistoryCount messages, oldest dropped first. A tool result left
        /// at the front without the assistant message that requested it is dropped too, so the
        /// history never begins with a tool message.
        /// </summary>
        private void AddToHistory(Message msg)
        {
            conversationHistory.Add(msg);
            PruneHistory();
        }

        /// <summary>
        /// Example with maxHistoryCount 20: at 21 messages the oldest is removed; if the new first
        /// message is a tool result, the loop keeps removing until a non-tool message leads, so a
        /// front of [assistant with tool calls, tool, tool] loses all three and leaves 18.
        /// </summary>
        private void PruneHistory()
        {
            // Prune History
            while (conversationHistory.Count > maxHistoryCount || (conversationHistory.Count > 0 && conversationHistory[0].Role == "tool"))
            {
                conversationHistory.RemoveAt(0);
            }
        }

        /// <summary>
        /// messages is the per-chat request list and is mutated: the assistant reply is appended
        /// here and tool results later, so each follow-up request resends the whole exchange.
        /// </summary>
        private IEnumerator PostRequest(List<Message> messages, Action<string> onSuccess, Action<string> onError, int recursionDepth = 0)
        {
            // Check recursion depth
            if (recursionDepth > MAX_RECURSION_DEPTH)
            {
                Debug.LogError($"[LLM] Max recursion depth ({MAX_RECURSION_DEPTH}) reached. Stopping tool chain.");
                onError?.Invoke("Too many tool calls. Stopping execution.");
                yield break;
            }

            OpenAIRequest requestBody = new OpenAIRequest
            {
                Model = modelName,
                Messages = messages,
                Tools = availableTools,
                ToolChoice = "auto",
                ReasoningEffort = reasoningEffort.ToString().ToLower()
            };

            // Ignoring nulls keeps fields such as ToolCalls and ToolCallId out of messages that
            // don't use them.
            JsonSerializerSettings settings = new JsonSerializerSettings { 
                NullValueHandling = NullValueHandling.Ignore 
            };
            string json = JsonConvert.SerializeObject(requestBody, settings);
            if (showDebugLog) Debug.Log($"[LLM] Request: {json}");

            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);

            // The using block disposes the request and its handlers once the response has been
            // read.
            using (UnityWebRequest request = new UnityWebRequest(apiUrl, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                
                // Example: "abc" is sent as "Bearer abc", while "Bearer abc" is sent unchanged.
                string authHeader = apiKey.StartsWith("Bearer ") ? apiKey : $"Bearer {apiKey}";
                request.SetRequestHeader("Authorization", authHeader);
                
                // Seconds; a request that takes longer ends in the error branch below.
                request.timeout = 120;

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Includes the response body so server-side error text reaches both the log
                    // and onError.
                    string error = $"Error: {request.error}\nResponse: {request.downloadHandler.text}";
                    Debug.LogError($"[LLM] {error}");
                    onError?.Invoke(error);
                }
                else
                {
                    string rawResponse = request.downloadHandler.text;
                    if (showDebugLog) Debug.Log($"[LLM] Response: {rawResponse}");
                    
                    try
                    {
                        // A malformed body, or one that deserializes to null, throws here or on
                        // the next line and ends in the catch below.
                        OpenAIResponse response = JsonConvert.DeserializeObject<OpenAIResponse>(rawResponse);
                        if (response.Choices != null && response.Choices.Count > 0)
                        {
                            // Only the first choice is used; any others are ignored.
                            var choice = response.Choices[0];
                            var msg = choice.Message;
                            
                            // Add Assistant Response to history
                            messages.Add(msg); // Add temp history for this conversation
                            // The same object goes into both lists, so it later serves as the
                            // anchor HandleToolCallsRoutine searches the history for.
                            AddToHistory(msg); // Add formal history
                            
                            // Both the finish reason and a non-null ToolCalls list are needed;
                            // otherwise the content is treated as the final answer.
                            if (choice.FinishReason == "tool_calls" && msg.ToolCalls != null)
                            {
                                StartCoroutine(HandleToolCallsRoutine(msg.ToolCalls, messages, onSuccess, onError, recursionDepth + 1));
                            }
                            else
                            {
                                onSuccess?.Invoke(ProcessThought(msg.Content));
                            }
                        }
                        else
                        {
                            onError?.Invoke("Empty response from LLM.");
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        onError?.Invoke("JSON Parse Error: " + jsonEx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Example: "&lt;thought&gt;plan route&lt;/thought&gt; Moving out." logs "plan route" and
        /// returns "Moving out.". Null or empty content returns an empty string.
        /// </summary>
        private string ProcessThought(string content)
        {
            if (string.IsNullOrEmpty(content)) return "";
            
            // Extract <thought>...</thought>
            var match = System.Text.RegularExpressions.Regex.Match(content, @"<thought>(.*?)</thought>", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (match.Success)
            {
                string thought = match.Groups[1].Value.Trim();
                Debug.Log($"[LLM] Thought: {thought}");
                // Return content without thought
                return content.Replace(match.Value, "").Trim();
            }
            return content;
        }

        /// <summary>
        /// Runs each requested tool in order, turns each into exactly one tool message tagged with
        /// the call's Id, then posts all results in a single follow-up request at the depth it was
        /// given.
        /// </summary>
        private IEnumerator HandleToolCallsRoutine(List<ToolCall> toolCalls, List<Message> messages, Action<string> onSuccess, Action<string> onError, int recursionDepth)
        {
            // Small delay for UI effect
            yield return new WaitForSeconds(0.1f);
            
            // Process ALL tool calls and collect results
            var outputs = new List<Message>();
            
            // Calls run one after another: an asynchronous move is waited on before the next call
            // starts.
            foreach (var toolCall in toolCalls)
            {
                string resultMessage = "";
                string toolName = toolCall.Function.Name;
                // These locals are captured by the completion callbacks below, which is how a
                // movement reports back to this loop.
                bool isAsync = false;
                bool actionCompleted = false;
                string asyncResult = "";

                try
                {
                    Debug.Log($"[LLM] Processing Tool Call: {toolName}");
                    // Malformed argument JSON throws here and is reported to the model through the
                    // catch below.
                    var args = JObject.Parse(toolCall.Function.Arguments);

                    // SAFETY CHECK
                    if (safetyGuard != null)
                    {
                        // 1. Validate Tool
                        string toolError = safetyGuard.ValidateTool(toolName);
                        // A rejected tool still gets a tool message carrying the guard's text, and
                        // continue skips its execution.
                        if (!string.IsNullOrEmpty(toolError))
                        {
                            outputs.Add(new Message
                            {
                                Role = "tool",
                                Content = toolError,
                                ToolCallId = toolCall.Id
                            });
                            continue;
                        }

                        // 2. Validate Target (if present in args)
                        if (args.ContainsKey("target_name"))
                        {
                            // Only a non-empty target_name is validated; a missing or empty one
                            // passes through to the tool code.
                            string target = args["target_name"]?.ToString();
                            if (!string.IsNullOrEmpty(target))
                            {
                                string targetError = safetyGuard.ValidateTarget(target);
                                if (!string.IsNullOrEmpty(targetError))
                                {
                                    outputs.Add(new Message
                                    {
                                        Role = "tool",
                                        Content = targetError,
                                        ToolCallId = toolCall.Id
                                    });
                                    continue;
                                }
                            }
                        }
                    }

                    if (toolName == "move")
                    {
                        // Missing keys read as 0, so a call with only direction and distance takes
                        // the enum path.
                        float x = args["x"]?.Value<float>() ?? 0f;
                        float y = args["y"]?.Value<float>() ?? 0f;
                        float z = args["z"]?.Value<float>() ?? 0f;
                        bool isAbsolute = args["is_absolute"]?.Value<bool>() ?? false;

                        // Check if we have vector inputs
                        if (x != 0 || y != 0 || z != 0)
                        {
                            // Vector Logic
                            isAsync = true;
                            Vector3 moveVector = new Vector3(x, y, z);
                            
                            if (AceAgent.Instance != null)
                            {
                                if (isAbsolute)
                                {
                                    // Target position: current position + vector as world-space displacement
                                    Vector3 targetPos = AceAgent.Instance.transform.position + moveVector;
                                    AceAgent.Instance.MoveTo(targetPos, () => actionCompleted = true);
                                    asyncResult = $"Moved absolute vector {moveVector}.";
                                }
                                else
                                {
                                    AceAgent.Instance.MoveRelative(moveVector, () => actionCompleted = true);
                                    asyncResult = $"Moved relative vector {moveVector}.";
                                }
                            }
                            else
                            {
                                // With no agent the move counts as done at once, and the result
                                // text stays empty.
                                actionCompleted = true;
                            }
                        }
                        else
                        {
                            // Legacy Enum Logic
                            string direction = args["direction"]?.ToString() ?? "forward";
                            float distance = args["distance"]?.Value<float>() ?? 0f;
                            isAsync = true;
                            ExecuteMove(direction, distance, () => actionCompleted = true);
                            asyncResult = $"Moved {direction} by {distance} meters.";
                        }
                    }
                    else if (toolName == "move_to")
                    {
                        string targetName = args["target_name"]?.ToString();
                        float stopDist = args["stop_distance"]?.Value<float>() ?? 1.0f;

                        isAsync = true;
                        if (AceAgent.Instance != null)
                        {
                            // The callback sets both the flag and the result text; if it never
                            // fires before the timeout, the result is only the timeout suffix.
                            AceAgent.Instance.MoveToTarget(targetName, stopDist, (success) => 
                            {
                                actionCompleted = true;
                                asyncResult = success ? $"Successfully moved to target '{targetName}'." : $"Failed to move to '{targetName}' (target not found).";
                            });
                        }
                        else
                        {
                            actionCompleted = true;
                            asyncResult = "Agent instance not found.";
                        }
                    }
                    else if (toolName == "grab")
                    {
                        string targetName = args["target_name"]?.ToString();
                        // Synchronous tools set resultMessage directly and skip the wait below.
                        bool success = ExecuteGrab(targetName);
                        resultMessage = success ? $"Successfully grabbed {targetName}." : $"Failed to grab {targetName} (not found or out of range).";
                    }
                    else if (toolName == "analyze")
                    {
                        string targetName = args["target_name"]?.ToString();
                        resultMessage = ExecuteAnalyze(targetName);
                    }
                    else if (toolName == "overload")
                    {
                        string targetName = args["target_name"]?.ToString();
                        resultMessage = ExecuteOverload(targetName);
                    }
                    else if (toolName == "throw")
                    {
                        string direction = args["direction"]?.ToString();
                        resultMessage = ExecuteThrow(direction);
                    }
                    else if (toolName == "set_light")
                    {
                        // A missing is_on is treated as true.
                        bool isOn = args["is_on"]?.Value<bool>() ?? true;
                        if (AceAgent.Instance != null)
                        {
                            AceAgent.Instance.SetLight(isOn);
                            resultMessage = $"Flashlight set to {(isOn ? "ON" : "OFF")}.";
                        }
                        else
                        {
                            resultMessage = "Agent instance not found.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // isAsync is reset so the error text is kept instead of being overwritten by
                    // asyncResult below.
                    resultMessage = $"Error parsing arguments for tool {toolName}: {ex.Message}";
                    Debug.LogError(resultMessage);
                    isAsync = false;
                }

                // Polls once per frame up to 40 seconds of accumulated frame time; e.g. at 60 fps
                // that is about 2400 frames.
                if (isAsync)
                {
                    // Wait for completion (with timeout safety)
                    float timeout = 40f; 
                    float timer = 0f;
                    while (!actionCompleted && timer < timeout)
                    {
                        timer += Time.deltaTime;
                        yield return null;
                    }
                    
                    if (!actionCompleted)
                    {
                        // The move is not cancelled here; the model is only told it timed out.
                        asyncResult += " (Action Timed Out)";
                        Debug.LogWarning($"[LLM] Async action timed out for tool: {toolName}");
                    }
                    
                    resultMessage = asyncResult;
                }

                outputs.Add(new Message
                {
                    Role = "tool",
                    Content = resultMessage,
                    ToolCallId = toolCall.Id
                });
            }
            
            // Add ALL tool responses to history and conversation. In the history they go right
            // after the assistant message that requested them (after any results already there),
            // since an order typed meanwhile may have added newer messages; if pruning has already
            // dropped that message, its results are dropped too.
            int requestIndex = conversationHistory.FindIndex(m => m.ToolCalls == toolCalls);
            if (requestIndex >= 0)
            {
                while (requestIndex + 1 < conversationHistory.Count && conversationHistory[requestIndex + 1].Role == "tool") requestIndex++;
                conversationHistory.InsertRange(requestIndex + 1, outputs);
                // The insertion can push the history past maxHistoryCount, so it is trimmed again
                // here.
                PruneHistory();
            }
            // The request list ends with the assistant message that asked for these tools, so
            // appending keeps each result right after its request.
            messages.AddRange(outputs);
            
            // UPDATE SYSTEM PROMPT with NEW state
            // This is critical because previous system prompt had old state
            if (messages.Count > 0 && messages[0].Role == "system")
            {
                messages[0].Content = BuildSystemMessageContent();
                if (showDebugLog) Debug.Log("[LLM] System Prompt refreshed with latest state.");
            }
            
            // Send ALL tool results back to LLM in one request
            StartCoroutine(PostRequest(messages, onSuccess, onError, recursionDepth));
        }

        /// <summary>
        /// Example: "forward" with distance 5 moves to the current position plus five units along
        /// the agent's facing. Left, right, forward and backward follow the agent's orientation,
        /// while up and down use world axes.
        /// </summary>
        private void ExecuteMove(string direction, float distance, Action onComplete = null)
        {
            if (AceAgent.Instance == null) 
            {
                onComplete?.Invoke();
                return;
            }

            Vector3 moveVector = Vector3.zero;
            switch (direction.ToLower())
            {
                case "forward": moveVector = AceAgent.Instance.transform.forward; break;
                case "backward": moveVector = -AceAgent.Instance.transform.forward; break;
                case "left": moveVector = -AceAgent.Instance.transform.right; break;
                case "right": moveVector = AceAgent.Instance.transform.right; break;
                case "up": moveVector = Vector3.up; break;
                case "down": moveVector = Vector3.down; break;
            }

            // An unrecognized direction leaves the vector at zero and completes immediately
            // without moving.
            if (moveVector != Vector3.zero)
            {
                AceAgent.Instance.MoveTo(AceAgent.Instance.transform.position + moveVector * distance, onComplete);
            }
            else
            {
                 onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Returns false when there is no agent or the name matches no object; otherwise the result
        /// of AceAgent.Grab.
        /// </summary>
        private bool ExecuteGrab(string targetName)
        {
            if (AceAgent.Instance == null) return false;

            var target = AceAgent.Instance.FindObjectByName(targetName);
            if (target != null)
            {
                return AceAgent.Instance.Grab(target);
            }
            return false;
        }

        /// <summary>
        /// Returns the agent's analysis text, or a not-found message the model can read.
        /// </summary>
        private string ExecuteAnalyze(string targetName)
        {
            if (AceAgent.Instance == null) return "AceAgent not found.";

            var target = AceAgent.Instance.FindObjectByName(targetName);
            if (target != null)
            {
                return AceAgent.Instance.Analyze(target);
            }
            return $"Target '{targetName}' not found.";
        }

        /// <summary>
        /// Same lookup pattern as ExecuteAnalyze; the returned text comes from AceAgent.Overload
        /// when the target exists.
        /// </summary>
        private string ExecuteOverload(string targetName)
        {
            if (AceAgent.Instance == null) return "AceAgent not found.";

            var target = AceAgent.Instance.FindObjectByName(targetName);
            if (target != null)
            {
                return AceAgent.Instance.Overload(target);
            }
            return $"Target '{targetName}' not found.";
        }

        private string ExecuteThrow(string direction)
        {
            if (AceAgent.Instance == null) return "AceAgent not found.";
            
            // An unrecognized direction keeps this world-space forward default rather than the
            // agent's facing.
            Vector3 dir = Vector3.forward; 
            switch (direction.ToLower())
            {
                case "forward": dir = AceAgent.Instance.transform.forward; break;
                case "backward": dir = -AceAgent.Instance.transform.forward; break;
                case "left": dir = -AceAgent.Instance.transform.right; break;
                case "right": dir = AceAgent.Instance.transform.right; break;
                case "up": dir = Vector3.up; break;
                case "down": dir = Vector3.down; break;
            }

            // Called once a direction is resolved; the returned text echoes the requested
            // direction.
            AceAgent.Instance.Throw(dir);
            return $"Object thrown {direction}.";
        }
    }
}
