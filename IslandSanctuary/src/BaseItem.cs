/*
 * Abstract field holder for an item's name, Lumina Item row, IDs, icon texture, row ID and UI
 * index.
 */
using ImGuiScene;
using Lumina.Excel;
using Lumina.Excel.GeneratedSheets;

namespace IslandSanctuary
{
    public abstract class BaseItem
    {
        public string Name;
        public Item Item;
        public uint ItemID;
        public TextureWrap Icon;
        public uint RowID;
        public byte UIIndex;
    }


}
