using UnityEngine;

namespace NesEmu
{
    /// <summary>
    /// Light modes: the light at the chosen index is on, the others off.
    /// </summary>
    public class LightControl : MonoBehaviour
    {
        public GameObject[] lights;

        public void LightModeChanged(int value)
        {
            for (int i = 0; i < this.lights.Length; i++)
            {
                this.lights[i].SetActive(i == value);
            }
        }
    }
}
