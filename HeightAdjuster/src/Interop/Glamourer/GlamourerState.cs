using Newtonsoft.Json.Linq;

namespace HeightAdjuster.Interop.Glamourer
{
    /// <summary>
    /// The part of Glamourer's JSON state that this plugin reads; a null JObject gives null.
    /// </summary>
    public class GlamourerState
    {
        public GlamourerCustomize Customize = new();

        public static explicit operator GlamourerState?(JObject? state) => state?.ToObject<GlamourerState>();
    }
}
