using System;

namespace nCrunch.Core.Settings
{
    /// <summary>
    /// Values combine as bit flags; EngineMode is Global together with GridNode, 1 | 8 = 9.
    /// </summary>
    [Flags]
    public enum SettingKind
    {
        Unknown = 0,
        Global = 1 << 0,
        Snapshot = 1 << 1,
        Component = 1 << 2,
        GridNode = 1 << 3,
        EngineMode = Global | GridNode
    }
}
