/*
 * Shows the mouse cursor and an overlay object while the engine is not running or the mouse has
 * just moved. Once the engine is running and the pointer stays still for a fixed number of Update
 * calls, it hides both, and it restores the cursor whenever the component is disabled, destroyed
 * or the application quits.
 */
using UnityEngine;
using UnityEngine.Assertions;

namespace NesEmu
{
    public class CursorManager : MonoBehaviour
    {
        private const float RATE = 0.016666668F;
        private const int CYCLE = 2;

        public GameObject panelTrigger;

        Engine engine;
        int count;

        /// <summary>
        /// Number of still Update calls before hiding: Mathf.RoundToInt(2 / 0.016666668F) is 120,
        /// minus 1 gives 119.
        /// </summary>
        readonly int threshold = Mathf.RoundToInt(CYCLE / RATE) - 1;
        Vector3 oldPosition = Vector3.zero;

        private void Start()
        {
            engine = Emulator.Ins.engine;
            count = 0;
            Cursor.visible = true;
            panelTrigger.SetActive(false);
            oldPosition = Input.mousePosition;
        }


        private void OnDisable()
        {
            Cursor.visible = true;
        }

        private void OnDestroy()
        {
            Cursor.visible = true;
        }

        private void OnApplicationQuit()
        {
            Cursor.visible = true;
        }

        public void Update()
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (!engine.IsRunning)
            {
                Cursor.visible = true;
                panelTrigger.SetActive(true);
                count = 0;
            }
            else if (oldPosition != Input.mousePosition)
            {
                oldPosition = Input.mousePosition;
                count = 0;
                Cursor.visible = true;
                panelTrigger.SetActive(true);
            }
            else if (Cursor.visible)
            {
                if (++count >= threshold)
                {
                    Cursor.visible = false;
                    panelTrigger.SetActive(false);
                }
            }

        }
    }
}
