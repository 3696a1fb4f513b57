// Stand-in for Unity's UnityEngine.UI, not Unity's code: only the members that the launcher scripts call.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }

    public class Slider : MonoBehaviour
    {
        /// <summary>
        /// value is not clamped to maxValue here, unlike Unity's Slider.
        /// </summary>
        public float value, maxValue = 1;
    }
}
