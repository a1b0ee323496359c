/*
 * Turns an iNES image into PRG and CHR arrays, mirroring, a save RAM flag and a mapper number. A
 * save state keeps the whole image and path, so loading re-parses them and then restores CHR,
 * which may be RAM the game has written.
 */
using System;
using System.IO;

namespace NesEmu
{
    public class Cartridge
    {
        public byte[] prg, chr; public bool chrRam; public int mirroring; public bool save_ram_present; public int mapperNumber; public string romPath;
        byte[] image;

        /// <summary>"-1" loads the built-in cart. A bad file throws before anything changes.</summary>
        public void LoadCart(string path) => Parse(path == "-1" ? Emulator.Ins.rom.bytes : File.ReadAllBytes(path), path);

        /// <summary>
        /// Every field is assigned only after both checks pass.
        /// </summary>
        void Parse(byte[] d, string path)
        {
            string name = Path.GetFileName(path);
            if (d.Length < 16 || d[0] != 'N' || d[1] != 'E' || d[2] != 'S' || d[3] != 0x1A)
                throw new Exception(name + " is not an iNES file");
            // A 512-byte trainer may follow the header.
            int start = (d[6] & 4) * 128 + 16, end = start + d[4] * 0x4000, chrSize = d[5] * 0x2000;
            // Zero PRG banks count as truncated. Two PRG banks and one CHR bank without a trainer
            // need at least 16 + 0x8000 + 0x2000 bytes.
            if (end == start || d.Length < end + chrSize) throw new Exception(name + " is truncated");
            prg = d[start..end];
            // With no CHR banks, 8 KiB of zeroed CHR RAM is used.
            chrRam = chrSize == 0;
            chr = chrRam ? new byte[0x2000] : d[end..(end + chrSize)];
            mirroring = d[6] & 1;
            save_ram_present = (d[6] & 2) != 0;
            // The high nibble comes from byte 7 and the low nibble from byte 6's high nibble.
            mapperNumber = d[7] & 0xF0 | d[6] >> 4;
            image = d;
            romPath = path;
        }

        public void SaveState(BinaryWriter writer)
        {
            writer.Write(image.Length);
            writer.Write(image);
            writer.Write(romPath);
            writer.Write(chr);
        }

        public void LoadState(BinaryReader reader)
        {
            // The arguments are evaluated left to right: length, image, then path, the same order
            // SaveState writes them.
            Parse(Memory.ReadBytes(reader, reader.ReadInt32()), reader.ReadString());
            // chr.Length here is the size Parse derived from the image, which matches what was
            // saved.
            chr = Memory.ReadBytes(reader, chr.Length);
        }
    }
}
