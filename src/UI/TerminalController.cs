/*
 * Runs an in-game chat terminal. Submitted text is echoed to a colour-coded rich-text log. Lines
 * starting with a slash are handled as local commands. Anything else goes to LLMManager.SendChat,
 * whose callbacks later append either the reply or the error. While a request is pending, the Ace
 * actor plays a thinking animation, which is started before the send and stopped in every
 * completion branch. Each log append starts a coroutine that scrolls the view to the newest entry
 * once layout has caught up.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections;
using Core; // 引用 LLMManager
using Gameplay;

namespace UI
{
    /// <summary>
    /// 终端 UI 控制器
    /// 负责显示日志、处理指令输入、自动滚动
    /// </summary>
    public class TerminalController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField]
        [Tooltip("玩家输入框")]
        private TMP_InputField inputField;

        [SerializeField]
        [Tooltip("日志显示文本")]
        private TextMeshProUGUI logText;

        [SerializeField]
        [Tooltip("滚动视图，用于自动滚动")]
        private ScrollRect scrollView;

        [SerializeField]
        [Tooltip("发送按钮")]
        private Button sendButton;

        [Header("Scene References")]
        [SerializeField]
        [Tooltip("艾斯表演控制器")]
        private AceIdleActing aceActor;

        [Header("Settings")]
        [SerializeField] private Color commanderColor = Color.green;
        [SerializeField] private Color aceColor = new Color(1f, 0.69f, 0f); // Amber
        [SerializeField] private Color systemColor = Color.red;

        private void Start()
        {
            // Clears whatever placeholder text the log object held in the scene before writing the
            // boot banner.
            logText.text = "";
            AppendLog("SYSTEM", "INITIALIZING NEURAL LINK...\nCONNECTION ESTABLISHED.\nACE AGENT ONLINE.\n");

            // 绑定按钮事件
            if (sendButton != null)
            {
                sendButton.onClick.AddListener(OnSubmit);
            }

            if (inputField != null)
            {
                // The submitted string passed in is ignored because OnSubmit reads the input field
                // directly, so the button and the Enter key follow the same path.
                inputField.onSubmit.AddListener((val) => OnSubmit());
            }

            // 聚焦输入框
            if (inputField != null)
            {
                inputField.ActivateInputField();
            }
        }

        /// <summary>
        /// 提交输入
        /// </summary>
        public void OnSubmit()
        {
            // Empty or whitespace-only input is dropped without logging, and the field keeps its
            // contents.
            if (inputField == null || string.IsNullOrWhiteSpace(inputField.text)) return;

            string message = inputField.text.Trim();
            // The field is cleared before the request is sent, so the player can type again while
            // the reply is still pending.
            inputField.text = "";
            inputField.ActivateInputField(); // 保持聚焦

            // 显示玩家输入
            AppendLog("COMMANDER", message);

            // 检查是否是本地指令
            if (message.StartsWith("/"))
            {
                HandleLocalCommand(message);
                return;
            }

            // --- 发送给 LLM ---
            AppendLog("SYSTEM", "TRANSMITTING DATA...");

            // Every branch below calls StopThinkingIdle after this call: the reply callback, the
            // error callback and the missing-manager case.
            if (aceActor != null)
            {
                aceActor.PlayThinkingIdle();
            }
            else
            {
                Debug.LogWarning("[TerminalController] Ace Actor reference is missing! Please assign it in Inspector.");
            }

            if (LLMManager.Instance != null)
            {
                // The reply arrives later through a callback, so other messages or commands may be
                // logged before it.
                LLMManager.Instance.SendChat(message, (response) =>
                {
                    if (aceActor != null) aceActor.StopThinkingIdle();
                    AppendLog("ACE", response);
                }, (error) =>
                {
                    if (aceActor != null) aceActor.StopThinkingIdle();
                    AppendLog("ERROR", "SIGNAL LOST: " + error);
                });
            }
            else
            {
                if (aceActor != null) aceActor.StopThinkingIdle();
                AppendLog("ERROR", "LLM MANAGER NOT FOUND.");
            }
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        public void AppendLog(string sender, string message)
        {
            if (logText == null) return;

            string colorHex = ColorUtility.ToHtmlStringRGB(Color.white);
            // Senders other than the four known tags keep the default white.
            if (sender == "COMMANDER") colorHex = ColorUtility.ToHtmlStringRGB(commanderColor);
            else if (sender == "ACE") colorHex = ColorUtility.ToHtmlStringRGB(aceColor);
            else if (sender == "SYSTEM" || sender == "ERROR") colorHex = ColorUtility.ToHtmlStringRGB(systemColor);

            // The message is inserted as-is, so any rich-text tags it contains are interpreted by
            // the text component. Each entry is followed by a blank line.
            logText.text += $"<color=#{colorHex}><b>[{sender}]</b></color>: {message}\n\n";

            // 触发自动滚动 (协程确保UI更新后滚动)
            StartCoroutine(AutoScroll());
        }

        /// <summary>
        /// 处理本地控制台指令 (/alarm, /reset, /say)
        /// </summary>
        private void HandleLocalCommand(string cmd)
        {
            // The lowercase copy is used only for matching. The /say text is cut from the original
            // string, so its casing is kept.
            string lowerCmd = cmd.ToLower();

            if (lowerCmd == "/alarm")
            {
                if (CockpitManager.Instance != null)
                {
                    AppendLog("SYSTEM", "TESTING ALARM SYSTEMS...");
                    CockpitManager.Instance.TriggerDamageEffect();
                }
                else
                {
                    AppendLog("ERROR", "COCKPIT MANAGER NOT FOUND.");
                }
            }
            else if (lowerCmd == "/reset")
            {
                if (CockpitManager.Instance != null)
                {
                    AppendLog("SYSTEM", "RESETTING SYSTEMS...");
                    CockpitManager.Instance.ResetSystems();
                }
                else
                {
                    AppendLog("ERROR", "COCKPIT MANAGER NOT FOUND.");
                }
            }
            else if (lowerCmd.StartsWith("/say "))
            {
                // /say 之后的全部内容作为消息发送
                string talkMsg = cmd.Substring(5).Trim();
                // Substring(5) skips the five characters of "/say ". For example, "/SAY Hello"
                // sends "Hello". Input like "/say   " trims to empty and is ignored with no log
                // line. A bare "/say" has no trailing space, so it falls through to the
                // unknown-command branch.
                if (!string.IsNullOrEmpty(talkMsg))
                {
                    AppendLog("SYSTEM", "TRANSMITTING DATA...");
                    if (aceActor != null) aceActor.PlayThinkingIdle();

                    if (LLMManager.Instance != null)
                    {
                        LLMManager.Instance.SendChat(talkMsg, (response) =>
                        {
                            if (aceActor != null) aceActor.StopThinkingIdle();
                            AppendLog("ACE", response);
                        }, (error) =>
                        {
                            if (aceActor != null) aceActor.StopThinkingIdle();
                            AppendLog("ERROR", "SIGNAL LOST: " + error);
                        });
                    }
                    else
                    {
                        if (aceActor != null) aceActor.StopThinkingIdle();
                        AppendLog("ERROR", "LLM MANAGER NOT FOUND.");
                    }
                }
            }
            else
            {
                // 未知指令警告
                AppendLog("SYSTEM", $"UNKNOWN COMMAND: {cmd}");
            }
        }

        /// <summary>
        /// 协程：强制更新布局并滚动到底部
        /// </summary>
        private IEnumerator AutoScroll()
        {
            // 等待一帧让 UI 计算布局
            yield return null;
            // The first yield lets the new text be laid out in the next frame. The second waits
            // until that frame has finished rendering, after which the content size reflects the
            // added entry.
            yield return new WaitForEndOfFrame();

            // The rebuild makes the content height include the latest text before scrolling. A
            // vertical normalized position of 0 is the bottom of the scroll view.
            if (scrollView != null)
            {
                // 强制重建布局
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollView.content);
                
                // 设置滚动位置为底部 (0)
                scrollView.verticalNormalizedPosition = 0f;
            }
        }
    }
}
