/*
 * Typed view of Glamourer customization options. The height adjuster reads Gender, Clan and Height
 * from it, and Height may be null.
 */
namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerCustomize
    {
        public GlamourerCustomizeOption Race          = new();
        public GlamourerCustomizeOption Gender        = new();
        public GlamourerCustomizeOption Clan          = new();
        public GlamourerCustomizeOption Hairstyle     = new();
        public uint ModelId;
        public GlamourerCustomizeOption Height;
    }
}
