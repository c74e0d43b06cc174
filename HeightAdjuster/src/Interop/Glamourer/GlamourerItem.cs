/*
 * Toggleable Glamourer equipment slot data: the item id, dye (stain) bytes and crest flags.
 */
using Penumbra.GameData.Structs;

namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerItem : GlamourerToggleable
    {
        public ItemId ItemId;
        public bool Crest;
        public bool ApplyStain;
        public bool ApplyCrest;
        public byte Stain;
        public byte Stain2;
    }
}
