using System;

namespace Gameplay
{
    /// <summary>
    /// 提供给 AI 分析的结构化智能体状态
    /// </summary>
    [Serializable]
    public class StructuredAgentState
    {
        // 位置 [x, y, z]
        public float[] pos;
        
        // 旋转 [x, y, z] (欧拉角)
        public float[] rot;
        
        // 速度 [vx, vy, vz]
        public float[] velocity;
        
        // 当前持有物品
        public string held_object;
    }
}
