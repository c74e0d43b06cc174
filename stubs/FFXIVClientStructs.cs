// Stand-in for FFXIVClientStructs, the game's memory layouts: the island manager and a character
// are structs in unmanaged memory that the host fills, as the game would.
using System;
using System.Runtime.InteropServices;
using FFXIVClientStructs.Interop;

namespace FFXIVClientStructs
{
    public static class Resolver
    {
        public static bool Initialized { get; private set; }

        public static void Initialize(IntPtr searchBase) => Initialized = true;
    }
}

namespace FFXIVClientStructs.Interop
{
    public static unsafe class GameMemory
    {
        public static T* Allocate<T>() where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game
{
    public enum CraftworkSupply : byte
    {
        Nonexistent,
        Insufficient,
        Sufficient,
        Surplus,
        Overflowing,
    }

    public enum CraftworkDemandShift : byte
    {
        Skyrocketing,
        Increasing,
        None,
        Decreasing,
        Plummeting,
    }

    /// <summary>The island sanctuary's state; craftworks are numbered from 1.</summary>
    public unsafe struct MJIManager
    {
        private static MJIManager* instance;

        public byte CurrentPopularity;
        public byte NextPopularity;
        public fixed byte Supply[64];
        public fixed byte DemandShift[64];

        /// <summary>
        /// Unlike the game, where this points at its live manager, the stub allocates one
        /// zero-filled manager on the first call and returns that same one after, for as long as
        /// the process runs.
        /// </summary>
        public static MJIManager* Instance() => instance != null ? instance : instance = GameMemory.Allocate<MJIManager>();

        public CraftworkSupply GetSupplyForCraftwork(byte id) => (CraftworkSupply)Supply[id];

        public CraftworkDemandShift GetDemandShiftForCraftwork(byte id) => (CraftworkDemandShift)DemandShift[id];
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    public struct CustomizeData
    {
        public byte Race;
        public byte Sex;
        public byte Height;
        public byte Tribe;
    }

    public struct DrawDataContainer
    {
        public CustomizeData CustomizeData;
    }

    public struct Character
    {
        public DrawDataContainer DrawData;
    }
}
