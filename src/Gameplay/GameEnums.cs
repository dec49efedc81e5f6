using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Members run in story order, Intro through Ending.
    /// </summary>
    public enum GameStage
    {
        Intro,           // Ch1 开场
        Mission1_Mimic,  // Ch2 ASH 通讯
        Mission2_Stealth,// Ch3 高压管道
        Mission3_Blockade,// Ch4 数据堵截
        Ending           // 结局
    }

    /// <summary>
    /// Scared, Glitch and Dead each map to a distinct on-screen look.
    /// </summary>
    public enum AceEmotion
    {
        Normal,
        Happy,
        Thinking,
        Scared, // 红色警戒
        Glitch, // 代码错乱
        Dead    // 屏幕碎裂
    }
}
