/*
 * Holds the settings kept between sessions: the shared height value, the max-height checkbox and
 * the active-mod flags, written out through the plugin interface each time Save is called.
 */
using Dalamud.Configuration;
using Dalamud.Plugin;
using System;

using HeightAdjuster;

namespace HeightAdjuster
{
    [Serializable]
    public class Configuration : IPluginConfiguration
    {
        public int Version { get; set; } = 0;
        
        public float size { get; set; } = 1.0f;

        public bool SetHeightToMaxOnChange { get; set; } = false;

        public int LastHeight { get; set; }

        public bool IsModActive { get; set; }
        // The below exist just to make saving less cumbersome
        public void Save()
        {
            Plugin.PluginInterface!.SavePluginConfig(this);
        }
    }
}
