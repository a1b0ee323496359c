/*
 * Each Update polls the joypad, runs one engine frame and then paints the PPU frame into a texture
 * on this object's Renderer. The frame holds 256 by 240 values, and each value indexes a 64-entry
 * colour table. The texture and the table are made on the first Update, after that frame has
 * already run.
 */
using System;
using UnityEngine;

namespace NesEmu
{
    /// <summary>
    /// A plain stand-in for the 3D renderer: shows the picture flat as its Renderer's texture, row 0
    /// at the top as stored.
    /// </summary>
    public class Video3D : MonoBehaviour
    {
        const string Colors =
            "666666002A881412A73B00A45C007E6E00406C0600561D003335000B4800005200004F0800404D000000000000000000" +
            "ADADAD155FD94240FF7527FEA01ACCB71E7BB53120994E006B6D003887000C9300008F32007C8D000000000000000000" +
            "FFFEFF64B0FF9290FFC676FFF36AFFFE6ECCFE8170EA9E22BCBE0088D8005CE43045E08248CDDE4F4F4F000000000000" +
            "FFFEFFC0DFFFD3D2FFE8C8FFFBC2FFFEC4EAFECCC5F7D8A5E4E594CFEF96BDF4ABB3F3CCB5EBF2B8B8B8000000000000";

        Color32[] pal = new Color32[64], pixels = new Color32[256 * 240];
        Texture2D tex;

        void Update()
        {
            var engine = Emulator.Ins.engine;
            engine.joypad.Poll();
            engine.RunOneFrame();
            if (tex == null)
            {
                tex = new Texture2D(256, 240);
                GetComponent<Renderer>().material.mainTexture = tex;
                for (int i = 0; i < 64; i++)
                {
                    // Entry i is the six hex digits at offset i * 6, read with red in the top
                    // byte, then green, then blue; alpha is fixed at 255.
                    int c = Convert.ToInt32(Colors.Substring(i * 6, 6), 16);
                    pal[i] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
                }
            }
            var frame = engine.ppu.frame;
            for (int i = 0; i < pixels.Length; i++)
            {
                // The & 63 keeps any frame value within the 64 palette entries.
                pixels[i] = pal[frame[i] & 63];
            }
            tex.SetPixels32(pixels);
            tex.Apply();
        }
    }
}
