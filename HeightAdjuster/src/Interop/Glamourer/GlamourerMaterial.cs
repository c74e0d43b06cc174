/*
 * Plain material override entry with diffuse, specular and emissive colour channels, gloss, and
 * revert and enabled flags.
 */
namespace HeightAdjuster.Interop.Glamourer
{
    public class GlamourerMaterial
    {
        public bool Revert;
        public float DiffuseR;
        public float DiffuseG;
        public float DiffuseB;
        public float SpecularR;
        public float SpecularG;
        public float SpecularB;
        public float SpecularA;
        public float EmissiveR;
        public float EmissiveG;
        public float EmissiveB;
        public float Gloss;
        public bool Enabled;
    }
}
