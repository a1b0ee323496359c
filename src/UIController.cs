using UnityEngine;
using UnityEngine.UI;

namespace NesEmu
{
    /// <summary>
    /// The UI canvas; MsgBox shows its message panel with a title and a text.
    /// </summary>
    public class UIController : MonoBehaviour
    {
        public static UIController Ins;

        public GameObject msgBox;
        public Text msgTitle;
        public Text msgText;

        private void Awake()
        {
            Ins = this;
        }

        public void MsgBox(string title, string text)
        {
            this.msgTitle.text = title;
            this.msgText.text = text;
            this.msgBox.SetActive(true);
        }
    }
}
