using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Explicit values keep serialized or stored numbers stable, so insert new entries at the end.
    /// </summary>
    public enum InteractableProperty
    {
        /// <summary>
        /// Zero means no property, which is also the default for an unset field.
        /// </summary>
        None        = 0,
        Flammable   = 1,  // 可燃
        Conductive  = 2,  // 导电
        Heavy       = 3,  // 重物
        Fragile     = 4,  // 易碎
        Radioactive = 5,  // 放射
        Liquid      = 6,  // 液体
        Explosive   = 7,  // 爆炸
        Rock        = 8,  // 岩石/陨石
        Solid       = 9,  // 固体
        Unstable    = 10, // 不稳定 (易爆)
        Light       = 11  // 光源
    }
}
