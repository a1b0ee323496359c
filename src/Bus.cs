/*
 * Decodes CPU addresses and forwards each read or write to RAM, the PPU, the APU, the joypad, the
 * mapper or save RAM.
 */
namespace NesEmu
{
    /// <summary>The CPU address map; unmapped reads give 0.</summary>
    public class Bus
    {
        /// <summary>
        /// The constructor sets none of these, so all must be assigned before the first Read or
        /// Write.
        /// </summary>
        public Cpu cpu; public PPU ppu; public APU apu; public Cartridge cartridge; public Mapper mapper; public Joypad joypad; public Memory mem;

        public Bus(Engine engine) { }

        public byte Read(int addr)
        {
            // The 2 KiB RAM repeats every 0x800 bytes, so $0801 reads ram[1].
            if (addr < 0x2000) return mem.ram[addr & 0x7FF];
            if (addr < 0x4000) return ppu.Read(addr);
            if (addr == 0x4015) return apu.Read(addr);
            if (addr == 0x4016) return joypad.Read();
            if (addr >= 0x8000) return mapper.ReadPrg(addr);
            // Save RAM answers $6000-$7FFF; the rest of $4000-$5FFF reads as 0.
            return addr >= 0x6000 ? mem.saveRam[addr & 0x1FFF] : (byte)0;
        }

        public void Write(int addr, byte value)
        {
            if (addr < 0x2000) mem.ram[addr & 0x7FF] = value;
            else if (addr < 0x4000) ppu.Write(addr, value);
            else if (addr == 0x4014)
            {
                // OAM DMA from page value; the CPU stalls 513 cycles.
                for (int i = 0; i < 256; i++) ppu.Write(0x2004, Read(value << 8 | i));
                // Page 2, for example, copies $0200-$02FF. cycle counts dots, so the stall is
                // multiplied by 3.
                cpu.cycle += 513 * 3;
            }
            else if (addr == 0x4016) joypad.Write(value);
            else if (addr < 0x4018) apu.Write(addr, value);
            else if (addr >= 0x8000) mapper.WritePrg(addr, value);
            else if (addr >= 0x6000) mem.saveRam[addr & 0x1FFF] = value;
        }
    }
}
