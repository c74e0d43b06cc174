/*
 * Plain data holders for Glamourer bonus-item entries, each with an id and a toggle.
 */
namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerBonus : GlamourerToggleable
    {
        public long BonusId;
    }

    public class GlamourerBonuses
    {
        public GlamourerBonus Glasses;
    }
}
