/*
 * Switches the screen between the main menu, the in-game HUD canvas and the win screen. Starting a
 * new game reloads the active scene and passes a static flag across the reload. The fresh
 * controller's Start reads that flag, hides the menu and starts the game flow, instead of showing
 * the menu as it would on a first load. Escape toggles between menu and HUD during play.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UI
{
    /// <summary>
    /// 主菜单控制器
    /// 管理菜单与游戏的显示切换
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// The flag is static, so it survives the scene reload that discards this component. It is
        /// the only state carried from the old scene into the new one.
        /// </summary>
        public static bool ShouldAutoStart = false;

        [Header("UI References")]
        [SerializeField]
        [Tooltip("包含所有主菜单UI元素的根对象")]
        private GameObject menuRoot;
        
        [SerializeField]
        [Tooltip("开始游戏按钮")]
        private Button startButton;
        
        [SerializeField]
        [Tooltip("游戏内的主HUD画布（Terminal等）")]
        private GameObject mainCanvas;

        [SerializeField]
        [Tooltip("胜利UI根节点")]
        private GameObject winRoot;

        [SerializeField]
        [Tooltip("胜利信息文本")]
        private TMPro.TextMeshProUGUI winText;

        [Header("Settings")]
        [SerializeField]
        [Tooltip("是否在按ESC时切换菜单显示")]
        private bool toggleOnEsc = true;

        private void Start()
        {
            // 绑定开始按钮
            if (startButton != null)
            {
                startButton.onClick.AddListener(OnStartButtonClicked);
            }

            // 检查是否需要自动开始游戏
            if (ShouldAutoStart)
            {
                // The flag is cleared before anything else so that any later reload which does not
                // come from the button opens on the menu again.
                ShouldAutoStart = false; // 重置标记
                ShowMenu(false);

                // 查找并启动 GameFlowManager
                if (Gameplay.GameFlowManager.Instance != null)
                {
                    // The game only starts if a GameFlowManager instance exists. Otherwise the HUD
                    // is simply shown with nothing started.
                    Gameplay.GameFlowManager.Instance.StartGame();
                }
            }
            else
            {
                // 初始状态：显示菜单
                ShowMenu(true);
            }

            // 确保胜利UI初始是关闭的
            if (winRoot != null) winRoot.SetActive(false);
        }

        private void Update()
        {
            // 简单的ESC切换检测
            if (toggleOnEsc && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                // The toggle direction comes from the menu root's own active state, so the
                // controller stores no separate menu flag.
                if (menuRoot.activeSelf)
                {
                    ShowMenu(false);
                }
                else
                {
                    ShowMenu(true);
                }
            }
        }

        /// <summary>
        /// 开始游戏按钮点击回调
        /// 改为重新加载场景 (Reset Scene)，以确保游戏状态完全重置 (如鱼群已被吞噬的情况)
        /// </summary>
        public void OnStartButtonClicked()
        {
            Debug.Log("[MainMenu] Start New Game Clicked - Resetting Scene...");
            
            // 标记：下一帧开始游戏
            ShouldAutoStart = true;
            
            // 重新加载当前场景
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// 切换菜单显示状态
        /// </summary>
        /// <param name="show">true显示菜单，false显示游戏</param>
        public void ShowMenu(bool show)
        {
            // 控制菜单显示
            if (menuRoot != null)
            {
                menuRoot.SetActive(show);
            }

            // 控制游戏画面显示
            if (mainCanvas != null)
            {
                // The HUD is always set to the opposite of the menu, so exactly one of them is
                // active whenever both are assigned.
                mainCanvas.SetActive(!show);
            }
            
            // 显示并解锁鼠标
            Cursor.visible = true;
            // The cursor is freed in both directions, including when returning to gameplay, so
            // play runs with a visible, unlocked mouse.
            Cursor.lockState = CursorLockMode.None;
        }
        /// <summary>
        /// 显示胜利UI
        /// </summary>
        public void ShowWinUI(string message)
        {
            // 启用胜利UI
            if (winRoot != null)
            {
                winRoot.SetActive(true);
                
                // 设置文本
                if (winText != null)
                {
                    // The text is only written when the win root exists.
                    winText.text = message;
                }
            }

            // 隐藏其他UI
            if (menuRoot != null) menuRoot.SetActive(false);
            // The cursor state is left as it was.
            if (mainCanvas != null) mainCanvas.SetActive(false);
        }
    }
}
