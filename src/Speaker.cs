/*
 * Feeds the audio callback from the APU's sample queue: each dequeued sample fills every channel
 * of one frame, or silence when disabled or the queue is empty.
 */
using UnityEngine;

namespace NesEmu
{
    public class Speaker : MonoBehaviour
    {
        public bool enable = true;

        void OnAudioFilterRead(float[] data, int channels)
        {
            var queue = Emulator.Ins.engine.apu.queue;
            float s = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (i % channels == 0)
                {
                    s = this.enable && queue.TryDequeue(out float v) ? v : 0;
                }
                data[i] = s;
            }
        }
    }
}
