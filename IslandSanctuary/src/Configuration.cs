using Dalamud.Configuration;
using Dalamud.Plugin;
using System;

namespace IslandSanctuary
{
    [Serializable]
    public class Configuration : IPluginConfiguration
    {
        public int Version { get; set; } = 0;

        /// <summary>
        /// Groove in percent, 0 to 35; the window scales every shown value by it.
        /// </summary>
        public int Groove { get; set; } = 0;

        [NonSerialized]
        private DalamudPluginInterface pluginInterface;

        public void Initialize(DalamudPluginInterface pluginInterface)
        {
            this.pluginInterface = pluginInterface;
        }

        public void Save()
        {
            this.pluginInterface.SavePluginConfig(this);
        }
    }
}
