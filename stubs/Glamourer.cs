// Stand-in for Glamourer, the appearance plug-in reached over IPC, with its API (Glamourer.Api),
// which no registry serves. GlamourerPlugin answers an actor's state as JSON built from game
// memory, keeps what ApplyState gives it, and answers InvalidState for a locked actor. While it is
// not loaded every call throws, as a missing IPC provider does.
using System;
using System.Collections.Generic;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using Glamourer.Api.Enums;
using Newtonsoft.Json.Linq;

namespace Glamourer.Api.Enums
{
    public enum GlamourerApiEc
    {
        Success,
        ActorNotFound,
        InvalidState,
    }

    [Flags]
    public enum ApplyFlag : ulong
    {
        Once = 1,
        Equipment = 2,
        Customization = 4,
    }
}

namespace Glamourer.Api.IpcSubscribers
{
    public class ApiVersion
    {
        public ApiVersion(IDalamudPluginInterface pluginInterface) { }

        public (int Major, int Minor) Invoke() => ((int, int))CallGate.Get("Glamourer.ApiVersion").Invoke()!;
    }

    public class GetState
    {
        public GetState(IDalamudPluginInterface pluginInterface) { }

        public (GlamourerApiEc, JObject?) Invoke(int objectIndex) =>
            ((GlamourerApiEc, JObject?))CallGate.Get("Glamourer.GetState").Invoke(objectIndex)!;
    }

    public class ApplyState
    {
        public ApplyState(IDalamudPluginInterface pluginInterface) { }

        public GlamourerApiEc Invoke(JObject state, int objectIndex, uint key, ApplyFlag flags) =>
            (GlamourerApiEc)CallGate.Get("Glamourer.ApplyState").Invoke(state, objectIndex, key, flags)!;
    }
}

namespace Glamourer
{
    public class GlamourerPlugin : IDisposable
    {
        private readonly IObjectTable objects;
        private readonly Dictionary<string, Delegate> gates;

        /// <summary>Loads the plug-in: its IPC gates answer from now on.</summary>
        public GlamourerPlugin(IObjectTable objects)
        {
            this.objects = objects;
            gates = new()
            {
                ["Glamourer.ApiVersion"] = () => (1, 0),
                ["Glamourer.GetState"] = GetState,
                ["Glamourer.ApplyState"] = ApplyState,
            };
            foreach (var (label, handler) in gates)
                CallGate.Get(label).Register(handler);
        }

        /// <summary>Object indexes whose state is locked by another plug-in.</summary>
        public HashSet<int> Locked { get; } = new();

        /// <summary>The states ApplyState was given, by object index.</summary>
        public Dictionary<int, JObject> States { get; } = new();

        public void Dispose()
        {
            foreach (var label in gates.Keys)
                CallGate.Get(label).Unregister();
        }

        public unsafe (GlamourerApiEc, JObject?) GetState(int index)
        {
            if (objects[index] is not { } actor)
                return (GlamourerApiEc.ActorNotFound, null);
            if (Locked.Contains(index))
                return (GlamourerApiEc.InvalidState, null);
            if (States.TryGetValue(index, out var state))
                return (GlamourerApiEc.Success, (JObject)state.DeepClone());
            var customize = ((Character*)actor.Address)->DrawData.CustomizeData;
            return (GlamourerApiEc.Success, new JObject
            {
                ["Customize"] = new JObject
                {
                    ["Race"] = Option(customize.Race),
                    ["Gender"] = Option(customize.Sex),
                    ["Clan"] = Option(customize.Tribe),
                    ["Height"] = Option(customize.Height),
                },
            });
        }

        private static JObject Option(byte value) => new() { ["Value"] = value, ["Apply"] = true };

        private GlamourerApiEc ApplyState(JObject state, int index, uint key, ApplyFlag flags)
        {
            if (objects[index] == null)
                return GlamourerApiEc.ActorNotFound;
            if (Locked.Contains(index))
                return GlamourerApiEc.InvalidState;
            States[index] = (JObject)state.DeepClone();
            return GlamourerApiEc.Success;
        }
    }
}
