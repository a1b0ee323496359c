/*
 * Builds minimal one-bank iNES images in memory, writes each to its own new temp folder and boots
 * an Engine from it, which tests then step by calling ProcessOne. The assembly attribute keeps all
 * tests from running side by side.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NesEmu.Tests
{
    /// <summary>Tiny NROM carts built in memory, run on an engine without its thread.</summary>
    static class Carts
    {
        /// <summary>Code (hex) at $8000 (reset), RTI at $BFF0 (NMI, IRQ), 8 KiB CHR.</summary>
        public static byte[] Nrom(string code, byte flags6 = 0, byte[] chr = null)
        {
            var image = new byte[16 + 16384 + 8192];
            new byte[] { 0x4E, 0x45, 0x53, 0x1A, 1, 1, flags6 }.CopyTo(image, 0);
            Convert.FromHexString(code).CopyTo(image, 16);
            image[16 + 0x3FF0] = 0x40;
            // With the one 16 KiB bank mirrored, these bytes are the vectors at $FFFA: NMI $FFF0,
            // reset $8000 and IRQ $FFF0, where $FFF0 mirrors the RTI at $BFF0.
            new byte[] { 0xF0, 0xFF, 0x00, 0x80, 0xF0, 0xFF }.CopyTo(image, 16 + 0x3FFA);
            chr?.CopyTo(image, 16 + 16384);
            return image;
        }

        public static string Save(byte[] image, string name = "cart.nes")
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllBytes(path, image);
            return path;
        }

        public static Engine Boot(byte[] image)
        {
            var engine = new Engine();
            engine.LoadCart(Save(image));
            engine.cpu.Reset();
            engine.state = Engine.STATE.RUNNING;
            return engine;
        }

        public static void Frames(Engine engine, int count)
        {
            while (count-- > 0) engine.ProcessOne();
        }
    }
}
