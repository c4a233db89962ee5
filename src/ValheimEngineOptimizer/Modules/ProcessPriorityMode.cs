/*
 * Lists the process priority levels that a preset can choose.
 */
using BepInEx.Configuration;

namespace ValheimEngineOptimizer.Modules
{
    public enum ProcessPriorityMode
    {
        Normal,
        AboveNormal,
        High
    }
}
