/*
 * Holds the work RAM and save RAM that Bus indexes, and saves both arrays in that order.
 */
using System;
using System.IO;

namespace NesEmu
{
    /// <summary>2 KiB RAM and 8 KiB save RAM; Reset keeps save RAM.</summary>
    public class Memory
    {
        public byte[] ram = new byte[2048];
        public byte[] saveRam = new byte[8192];

        public void Reset() => Array.Clear(ram, 0, ram.Length);

        public void SaveState(BinaryWriter writer)
        {
            writer.Write(ram);
            writer.Write(saveRam);
        }

        public void LoadState(BinaryReader reader)
        {
            // LoadState replaces the arrays rather than filling them.
            ram = ReadBytes(reader, 2048);
            saveRam = ReadBytes(reader, 8192);
        }

        /// <summary>
        /// Throws EndOfStreamException when fewer than n bytes remain, instead of returning a short
        /// array.
        /// </summary>
        public static byte[] ReadBytes(BinaryReader reader, int n)
        {
            byte[] b = reader.ReadBytes(n);
            return b.Length == n ? b : throw new EndOfStreamException();
        }
    }
}
