// Stand-in for TextMeshPro: the game's chat field and its typing indicator, which the plugin reaches by reflection.
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        // Takes the keyboard's focus from the field in Unity; there is no keyboard here.
        public void DeactivateInputField(bool clearSelection = false) { }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public bool enabled { get; set; } = true;
    }
}
