// Unity UI 的替身（非 Unity 本身）：只保存數值。
namespace UnityEngine.UI
{
    public class Slider
    {
        /// <summary>
        /// Unlike Unity's Slider, value is stored unclamped.
        /// </summary>
        public float value;
    }

    public class Text
    {
        public string text;
    }
}
