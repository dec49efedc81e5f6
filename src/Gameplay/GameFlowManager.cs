/*
 * A singleton that holds the current mission stage and reacts to stage changes with scripted Ace
 * messages on the terminal. StartGame sets Intro and plays a timed intro dialog. AdvanceStage
 * records a new stage and, for the mission and ending stages, posts an alert and stops Ace.
 * TriggerGameWin and TriggerGameOver both log to the terminal, stop and disable Ace, and after a
 * delay reopen the main menu with a free cursor; only the loss path fires the cockpit alarm. UI
 * objects are looked up by type at each use rather than cached.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// 游戏主流程控制器 - 负责任务阶段切换与事件触发
    /// 对应策划案《失落航行》中的 3+1 任务结构
    /// </summary>
    public class GameFlowManager : MonoBehaviour
    {
        public static GameFlowManager Instance { get; private set; }

        [Header("Status")]
        [SerializeField] private GameStage currentStage;
        public GameStage CurrentStage => currentStage;

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            Debug.Log($"[GameFlow] Game Initialized. Current Stage: {currentStage}");
        }

        /// <summary>
        /// 开始游戏 (由 MainMenuController 调用)
        /// </summary>
        public void StartGame()
        {
            Debug.Log("[GameFlow] Starting Game Sequence...");
            // The stage is assigned directly rather than through AdvanceStage, so
            // HandleStageTransition is not run for Intro.
            currentStage = GameStage.Intro;
            
            // 初始剧情
            StartCoroutine(IntroSequenceRoutine());
        }

        private IEnumerator IntroSequenceRoutine()
        {
            // 给玩家一点时间适应 UI
            yield return new WaitForSeconds(2f);
            
            // 尝试触发 Ace 说话 (如果 UI 允许)
            var terminal = FindObjectOfType<UI.TerminalController>();
            if (terminal != null)
            {
                string introDialog = "指挥官，检测到您的神经连接已恢复。Nautilus 号在 3 小时前遭遇 Titan 级生物撞击，动力系统离线。";
                terminal.AppendLog("ACE", introDialog);
                
                yield return new WaitForSeconds(3f);

                string actionDialog = "当前氧气剩余不足 5 分钟，且逃生通道被岩石封死。我们需要立即行动。是否现在出发？";
                terminal.AppendLog("ACE", actionDialog);
            }
        }

        /// <summary>
        /// 推进到下一阶段
        /// </summary>
        public void AdvanceStage(GameStage newStage)
        {
            // Repeating the current stage is a no-op, so its alert and the Ace stop are not issued
            // twice.
            if (currentStage == newStage) return;
            
            Debug.Log($"[GameFlow] Advancing Stage: {currentStage} -> {newStage}");
            currentStage = newStage;
            
            // 触发阶段进入事件
            HandleStageTransition(newStage);
        }

        private void HandleStageTransition(GameStage stage)
        {
            // 在这里处理阶段切换时的 Ace 剧情触发
            
            string alertMsg = "";
            // Stages without a case leave alertMsg empty, and nothing below runs for them.
            switch (stage)
            {
                case GameStage.Mission1_Mimic:
                    alertMsg = "警告：检测到高威胁生物信号。视觉模式匹配：利维坦级拟态。建议先让ACE观察分析可疑物体，确认安全路线。";
                    break;
                case GameStage.Mission2_Stealth:
                    alertMsg = "建议：声纳传感器已激活。保持静默。请先让ace观察可疑物体，确认安全路线。";
                    break;
                case GameStage.Mission3_Blockade:
                    alertMsg = "警告：路径受阻。检测到重型障碍物。清除需要爆破手段。";
                    break;
                case GameStage.Ending:
                    alertMsg = "通知：检测到地表信号。上浮序列已启动。";
                    // For Ending, the win sequence runs before the alert below. The win lines
                    // reach the terminal first, and Ace is stopped again by the alert block.
                    TriggerGameWin("成功找到救援");
                    break;
            }

            if (!string.IsNullOrEmpty(alertMsg))
            {
                // 输出紧急警告 & 打断当前指令
                Debug.Log($"<color=red><b>[System Alert] {alertMsg}</b></color>");
                
                // Stop Ace to focus attention
                if (AceAgent.Instance != null) 
                {
                    AceAgent.Instance.Stop();
                    Debug.Log("[GameFlow] Ace emergency stop triggered.");
                }

                // 尝试通过 TerminalController 显示
                var terminal = FindObjectOfType<UI.TerminalController>();
                if (terminal != null) 
                {
                    terminal.AppendLog("ACE", $"[系统转录] {alertMsg}");
                }
                else
                {
                    Debug.LogWarning("[GameFlow] TerminalController not found! Cannot display alert on UI.");
                }
            }
        }

        public void TriggerGameWin(string message)
        {
            Debug.Log($"[GameFlow] GAME WIN: {message}");
            
            // Log to Terminal
            var terminal = FindObjectOfType<UI.TerminalController>();
            if (terminal != null)
            {
                terminal.AppendLog("SYSTEM", $"<color=green>MISSION ACCOMPLISHED: {message}</color>");
                terminal.AppendLog("SYSTEM", "<color=green>ASCENDING...</color>");
            }

            // Stop Ace
            if (AceAgent.Instance != null) AceAgent.Instance.Stop();
            // Ace is stopped before being disabled. Both checks guard the same instance.
            if (AceAgent.Instance != null) AceAgent.Instance.enabled = false;

            // Show Victory UI
            var menu = FindObjectOfType<UI.MainMenuController>();
            if (menu != null) 
            {
                menu.ShowWinUI(message);
                // The win UI shows at once and the main menu follows 4 seconds later. Game over
                // waits 2 seconds and shows no win UI.
                StartCoroutine(ShowMenuDelayed(menu, 4f));
            }
        }

        public void TriggerGameOver(string reason)
        {
            Debug.LogError($"[GameFlow] GAME OVER: {reason}");

            // Log to Terminal
            var terminal = FindObjectOfType<UI.TerminalController>();
            if (terminal != null)
            {
                terminal.AppendLog("SYSTEM", $"<color=red>CRITICAL FAILURE: {reason}</color>");
                terminal.AppendLog("SYSTEM", "<color=red>SIGNAL LOST...</color>");
            }

            // Alarm
            if (CockpitManager.Instance != null) CockpitManager.Instance.TriggerDamageEffect();
            
            // Stop Ace (Zero inputs)
            if (AceAgent.Instance != null) 
            {
                AceAgent.Instance.Stop();
                AceAgent.Instance.enabled = false; // Disable input handling
            }

            // Show Menu (Reuse MainMenu as GameOver)
            var menu = FindObjectOfType<UI.MainMenuController>();
            if (menu != null) 
            {
                StartCoroutine(ShowMenuDelayed(menu, 2f));
            }
        }

        /// <summary>
        /// WaitForSeconds uses scaled time, so a timeScale of zero holds the menu back
        /// indefinitely.
        /// </summary>
        private IEnumerator ShowMenuDelayed(UI.MainMenuController menu, float delay)
        {
            yield return new WaitForSeconds(delay);
            menu.ShowMenu(true); // Re-use main menu for Restart/Quit
            // The cursor is shown and unlocked so the menu can be used with the mouse.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }
}
