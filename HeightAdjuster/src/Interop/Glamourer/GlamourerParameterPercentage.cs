/*
 * Toggleable Glamourer parameter holders for float, percentage and RGBA colour values, plus an
 * empty parameters container.
 */
namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerParameterFloat : GlamourerToggleable
    {
        public float Value;
    }

    public class GlamourerParameterPercentage : GlamourerToggleable
    {
        public float Percentage;
    }

    public class GlamourerParameterColor : GlamourerToggleable
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;
    }

    public class GlamourerParameters
    {

    }
}
