// Stand-in for HDRP's light data (UnityEngine.Rendering.HighDefinition): the values are kept; nothing is lit.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum SpotLightShape { Cone, Pyramid, Box }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public SpotLightShape spotLightShape;
        public LightUnit lightUnit;
        /// <summary>
        /// Plain fields in this stub; in HDRP, intensity and range also set the Light's values.
        /// </summary>
        public float aspectRatio = 1f, intensity, range = 10f, volumetricDimmer = 1f, innerSpotPercent;
        public Color color = Color.white;

        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            GetComponent<Light>().spotAngle = angle;
            this.innerSpotPercent = innerSpotPercent;
        }

        public void SetCookie(Texture cookie) => GetComponent<Light>().cookie = cookie;
    }
}
