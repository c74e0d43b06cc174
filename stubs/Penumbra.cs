// Stand-in for Penumbra, the mod-loading plug-in reached over IPC, with its API (Penumbra.Api) and
// game data enums (Penumbra.GameData). Neither is served by a registry. PenumbraPlugin does the
// real work for the calls the plug-ins make: temporary collections, their assignment to object
// indexes, temporary mods by tag, collection and priority with their manipulations decoded, and
// redraws counted. While it is not loaded every call throws, as a missing IPC provider does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Penumbra.Api.Enums;

namespace Penumbra.GameData.Enums
{
    /// <summary>The clans, in the game's order of tribe ids.</summary>
    public enum SubRace : byte
    {
        Unknown,
        Midlander,
        Highlander,
        Wildwood,
        Duskwight,
        Plainsfolk,
        Dunesfolk,
        SeekerOfTheSun,
        KeeperOfTheMoon,
        Seawolf,
        Hellsguard,
        Raen,
        Xaela,
        Hellion,
        Lost,
        Rava,
        Veena,
    }
}

namespace Penumbra.GameData.Structs
{
    public readonly record struct ItemId(uint Id);
}

namespace Penumbra.Api.Enums
{
    public enum PenumbraApiEc
    {
        Success,
        NothingChanged,
        CollectionMissing,
        InvalidManipulation,
    }
}

namespace Penumbra.Api.IpcSubscribers
{
    public class ApiVersion
    {
        public ApiVersion(IDalamudPluginInterface pluginInterface) { }

        public (int Breaking, int Features) Invoke() => ((int, int))CallGate.Get("Penumbra.ApiVersion").Invoke()!;
    }

    public class RedrawObject
    {
        public RedrawObject(IDalamudPluginInterface pluginInterface) { }

        public void Invoke(int objectIndex) => CallGate.Get("Penumbra.RedrawObject").Invoke(objectIndex);
    }

    public class CreateTemporaryCollection
    {
        public CreateTemporaryCollection(IDalamudPluginInterface pluginInterface) { }

        public PenumbraApiEc Invoke(string identity, string name, out Guid collectionId)
        {
            var (result, id) = ((PenumbraApiEc, Guid))CallGate.Get("Penumbra.CreateTemporaryCollection").Invoke(identity, name)!;
            collectionId = id;
            return result;
        }
    }

    public class DeleteTemporaryCollection
    {
        public DeleteTemporaryCollection(IDalamudPluginInterface pluginInterface) { }

        public PenumbraApiEc Invoke(Guid collectionId) =>
            (PenumbraApiEc)CallGate.Get("Penumbra.DeleteTemporaryCollection").Invoke(collectionId)!;
    }

    public class AssignTemporaryCollection
    {
        public AssignTemporaryCollection(IDalamudPluginInterface pluginInterface) { }

        public PenumbraApiEc Invoke(Guid collectionId, int actorIndex, bool forceAssignment) =>
            (PenumbraApiEc)CallGate.Get("Penumbra.AssignTemporaryCollection").Invoke(collectionId, actorIndex, forceAssignment)!;
    }

    public class GetCollectionForObject
    {
        public GetCollectionForObject(IDalamudPluginInterface pluginInterface) { }

        public (bool ObjectValid, bool IndividualSet, (Guid Id, string Name) EffectiveCollection) Invoke(int gameObjectIdx) =>
            ((bool, bool, (Guid, string)))CallGate.Get("Penumbra.GetCollectionForObject").Invoke(gameObjectIdx)!;
    }

    public class AddTemporaryMod
    {
        public AddTemporaryMod(IDalamudPluginInterface pluginInterface) { }

        public PenumbraApiEc Invoke(string tag, Guid collectionId, Dictionary<string, string> paths, string manipString, int priority) =>
            (PenumbraApiEc)CallGate.Get("Penumbra.AddTemporaryMod").Invoke(tag, collectionId, paths, manipString, priority)!;
    }

    public class RemoveTemporaryMod
    {
        public RemoveTemporaryMod(IDalamudPluginInterface pluginInterface) { }

        public PenumbraApiEc Invoke(string tag, Guid collectionId, int priority) =>
            (PenumbraApiEc)CallGate.Get("Penumbra.RemoveTemporaryMod").Invoke(tag, collectionId, priority)!;
    }
}

namespace Penumbra
{
    public class PenumbraPlugin : IDisposable
    {
        private readonly IObjectTable objects;
        private readonly Dictionary<string, Delegate> gates;

        /// <summary>Loads the plug-in: its IPC gates answer from now on.</summary>
        public PenumbraPlugin(IObjectTable objects)
        {
            this.objects = objects;
            // ApiVersion always answers 5.0 here, and RedrawObject only counts calls per object
            // index in Redraws, where the real Penumbra redraws the object.
            gates = new()
            {
                ["Penumbra.ApiVersion"] = () => (5, 0),
                ["Penumbra.RedrawObject"] = (int index) => Redraws[index] = Redraws.GetValueOrDefault(index) + 1,
                ["Penumbra.CreateTemporaryCollection"] = CreateTemporaryCollection,
                ["Penumbra.DeleteTemporaryCollection"] = DeleteTemporaryCollection,
                ["Penumbra.AssignTemporaryCollection"] = AssignTemporaryCollection,
                ["Penumbra.GetCollectionForObject"] = GetCollectionForObject,
                ["Penumbra.AddTemporaryMod"] = AddTemporaryMod,
                ["Penumbra.RemoveTemporaryMod"] = RemoveTemporaryMod,
            };
            foreach (var (label, handler) in gates)
                CallGate.Get(label).Register(handler);
        }

        public Dictionary<Guid, TemporaryCollection> Collections { get; } = new();

        /// <summary>Object index to the temporary collection assigned to it.</summary>
        public Dictionary<int, Guid> Assignments { get; } = new();

        /// <summary>Object index to how often it was redrawn.</summary>
        public Dictionary<int, int> Redraws { get; } = new();

        /// <summary>Unloads the plug-in: its IPC gates go away.</summary>
        public void Dispose()
        {
            foreach (var label in gates.Keys)
                CallGate.Get(label).Unregister();
        }

        public (PenumbraApiEc, Guid) CreateTemporaryCollection(string identity, string name)
        {
            var id = Guid.NewGuid();
            Collections[id] = new TemporaryCollection(name);
            return (PenumbraApiEc.Success, id);
        }

        private PenumbraApiEc DeleteTemporaryCollection(Guid id)
        {
            if (!Collections.Remove(id))
                return PenumbraApiEc.CollectionMissing;
            foreach (var index in Assignments.Where(a => a.Value == id).Select(a => a.Key).ToList())
                Assignments.Remove(index);
            return PenumbraApiEc.Success;
        }

        /// <summary>
        /// forceAssignment is ignored and the index is not checked, so an existing assignment is
        /// always replaced; the real Penumbra refuses to overwrite an existing individual
        /// assignment unless forceAssignment is set.
        /// </summary>
        public PenumbraApiEc AssignTemporaryCollection(Guid id, int index, bool forceAssignment)
        {
            if (!Collections.ContainsKey(id))
                return PenumbraApiEc.CollectionMissing;
            Assignments[index] = id;
            return PenumbraApiEc.Success;
        }

        /// <summary>The collection assigned to that object, or an empty Guid.</summary>
        private (bool, bool, (Guid, string)) GetCollectionForObject(int index) =>
            Assignments.TryGetValue(index, out var id)
                ? (objects[index] != null, true, (id, Collections[id].Name))
                : (objects[index] != null, false, (Guid.Empty, string.Empty));

        /// <summary>
        /// The paths dictionary is ignored and only the decoded manipulations are kept, where the
        /// real Penumbra also applies the file redirections. A mod with the same tag and priority
        /// replaces the earlier one in that collection.
        /// </summary>
        private PenumbraApiEc AddTemporaryMod(string tag, Guid id, Dictionary<string, string> paths, string manipulations, int priority)
        {
            if (!Collections.TryGetValue(id, out var collection))
                return PenumbraApiEc.CollectionMissing;
            if (DecodeManipulations(manipulations) is not { } decoded)
                return PenumbraApiEc.InvalidManipulation;
            collection.Mods[(tag, priority)] = decoded;
            return PenumbraApiEc.Success;
        }

        private PenumbraApiEc RemoveTemporaryMod(string tag, Guid id, int priority)
        {
            if (!Collections.TryGetValue(id, out var collection))
                return PenumbraApiEc.CollectionMissing;
            return collection.Mods.Remove((tag, priority)) ? PenumbraApiEc.Success : PenumbraApiEc.NothingChanged;
        }

        /// <summary>Base64 of gzip of a version byte 0 and the JSON array; null when it does not decode.</summary>
        private static JArray? DecodeManipulations(string text)
        {
            try
            {
                using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
                using var data = new MemoryStream();
                gzip.CopyTo(data);
                var bytes = data.ToArray();
                return bytes[0] == 0 ? JArray.Parse(Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1)) : null;
            }
            catch (Exception e) when (e is FormatException or InvalidDataException or IndexOutOfRangeException or JsonException)
            {
                return null;
            }
        }

        public string Describe() => Collections.Count == 0
            ? "no temporary collections"
            : string.Join("\n", Collections.Select(c =>
                $"collection \"{c.Value.Name}\" for objects [{string.Join(",", Assignments.Where(a => a.Value == c.Key).Select(a => a.Key))}]" +
                string.Concat(c.Value.Mods.Select(m => $"\n  mod \"{m.Key.Tag}\" priority {m.Key.Priority}: {m.Value.ToString(Formatting.None)}"))));

        public class TemporaryCollection(string name)
        {
            public string Name { get; } = name;

            public Dictionary<(string Tag, int Priority), JArray> Mods { get; } = new();
        }
    }
}
