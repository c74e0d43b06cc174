/*
 * One toggleable Glamourer customization option holding a single byte value.
 */
namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerCustomizeOption : GlamourerToggleable
    {
        public byte Value;
    }
}
