namespace HeightAdjuster.Interop.Glamourer
{
    /// <summary>
    /// Base of every Glamourer state entry that carries its own Apply switch.
    /// </summary>
    public class GlamourerToggleable
    {
        public bool Apply;
    }
}
