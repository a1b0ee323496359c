/*
 * Serves PRG and CHR straight from the cartridge arrays; PRG writes are ignored, and CHR writes
 * land only in CHR RAM.
 */
using System;
using System.IO;

namespace NesEmu
{
    /// <summary>Mapper 0 (NROM): 16 KiB PRG mirrored or 32 KiB; no state of its own.</summary>
    public class Mapper
    {
        Cartridge cart;

        /// <summary>
        /// Only mapper number 0 is built; any other throws.
        /// </summary>
        public static Mapper Create(Engine engine)
        {
            int n = engine.cartridge.mapperNumber;
            return n == 0 ? new Mapper { cart = engine.cartridge }
                : throw new NotSupportedException("Mapper " + n + " is not supported");
        }

        public void Reset() { }
        /// <summary>
        /// A 16 KiB PRG repeats, so $C000 gives 0x4000 % 0x4000 = 0, the same byte as $8000.
        /// </summary>
        public byte ReadPrg(int addr) => cart.prg[(addr & 0x7FFF) % cart.prg.Length];
        public void WritePrg(int addr, byte value) { }
        public byte ReadChr(int addr) => cart.chr[addr & 0x1FFF];

        public void WriteChr(int addr, byte value)
        {
            if (cart.chrRam) cart.chr[addr & 0x1FFF] = value;
        }

        public void SaveState(BinaryWriter writer) { }
        public void LoadState(BinaryReader reader) { }
    }
}
