/*
 * Static service locator. Dalamud injects the properties marked with PluginService. Configuration,
 * penumbraApi and modTracker are assigned elsewhere by plugin code and remain null until then, so
 * any PenumbraIpc call that reads them must run after that setup.
 */
using Dalamud.IoC;
using Dalamud.Plugin;
using HeightAdjuster.Utils;
using Dalamud.Plugin.Services;
namespace HeightAdjuster.Utils;

internal class Service
{
    internal static Configuration configuration { get; set; } = null!;
    public static PenumbraIpc penumbraApi { get; set; } = null!;
    public static ActiveModTracker modTracker { get; set; } = null!;

    [PluginService] public static IDalamudPluginInterface pluginInterface { get; set; } = null!;
    [PluginService] public static IChatGui chatGui { get; private set; } = null!;
    [PluginService] public static ICommandManager commandManager { get; private set; } = null!;
    [PluginService] public static IClientState clientState { get; private set; } = null!;
    [PluginService] public static IObjectTable objectTable { get; private set; } = null!;
    [PluginService] public static ITargetManager targetManager { get; private set; } = null!;
}
