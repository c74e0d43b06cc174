// Stand-in for Dalamud's view of the game's objects: a player character the host places in the
// object table, whose Address points at its Character struct in unmanaged memory.
using System;
using Dalamud.Game.ClientState.Objects.Types;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace Dalamud.Game.ClientState.Objects.Types
{
    public interface IGameObject
    {
        string Name { get; }

        ushort ObjectIndex { get; }

        IntPtr Address { get; }
    }
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public interface IPlayerCharacter : IGameObject
    {
        RowRef<World> HomeWorld { get; }
    }

    public record PlayerCharacter(ushort ObjectIndex, string Name, RowRef<World> HomeWorld, IntPtr Address) : IPlayerCharacter;
}
