/*
 * Runs one instruction per RunIns call. Opcode bits select how the operand address ad is built,
 * and the Cycles digit times 3 is added to cycle. A second switch then performs the operation
 * through the bus. PPU.Run and APU.Run step up to cycle, and Bus adds DMA stalls to it directly.
 * Reset and NMIHandler load vectors through the bus, so the mapper has to be attached first.
 */
using System.IO;

namespace NesEmu
{
    /// <summary>
    /// 6502 without decimal mode and IRQ. Addressing modes come from the opcode matrix (aaabbbcc),
    /// so unofficial opcodes run as NOPs of their length. cycle counts PPU dots (3 per CPU cycle).
    /// </summary>
    public class Cpu
    {
        /// <summary>
        /// One 16-opcode row of Cycles, used six times.
        /// </summary>
        const string B = "2528446624274477";
        // CPU cycles per opcode, without page-cross and branch penalties.
        const string Cycles = "7628335532224466" + B + "6628335542224466" + B + "6628335532223466" + B +
            "6628335542225466" + B + "2626333322224444" + "2626444425255555" + "2626333322224444" +
            "2525444424244444" + "2628335522224466" + B + "2628335522224466" + B;
        // Flag tested by the branches, by opcode bits 7-6: N, V, C, Z.
        static readonly int[] BranchFlag = { 0x80, 0x40, 1, 2 };

        /// <summary>
        /// Counted in PPU dots.
        /// </summary>
        public long cycle;
        /// <summary>
        /// Kept as ints, masked to 8 bits, or 16 bits for pc.
        /// </summary>
        int a, x, y, sp, p, pc;
        Bus bus;

        public Cpu(Engine engine)
        {
            this.bus = engine.bus;
        }

        byte R(int addr) { return bus.Read(addr); }
        void W(int addr, int v) { bus.Write(addr, (byte)v); }
        /// <summary>
        /// Little-endian: the byte at addr is the low half.
        /// </summary>
        int R16(int addr) { return R(addr) | R(addr + 1) << 8; }
        /// <summary>
        /// Wraps within the zero page, so z 0xFF reads $FF and $00.
        /// </summary>
        int Zp16(int z) { return R(z & 0xFF) | R(z + 1 & 0xFF) << 8; }
        int Fetch() { int v = R(pc); pc = pc + 1 & 0xFFFF; return v; }
        int Fetch16() { int v = Fetch(); return v | Fetch() << 8; }
        /// <summary>
        /// The stack is page 1; sp moves down after the write and wraps at 8 bits.
        /// </summary>
        void Push(int v) { W(0x100 | sp, v); sp = sp - 1 & 0xFF; }
        int Pop() { sp = sp + 1 & 0xFF; return R(0x100 | sp); }
        /// <summary>
        /// High byte first, so Pop16 gets the low byte back first.
        /// </summary>
        void Push16(int v) { Push(v >> 8); Push(v & 0xFF); }
        int Pop16() { int v = Pop(); return v | Pop() << 8; }
        /// <summary>
        /// 0x7D clears N and Z before they are set from v.
        /// </summary>
        void NZ(int v) { p = p & 0x7D | v & 0x80 | (v == 0 ? 2 : 0); }
        void Carry(bool c) { p = p & 0xFE | (c ? 1 : 0); }
        /// <summary>
        /// reg 0x10 against 0x20 clears carry and gives 0xF0, so N is set.
        /// </summary>
        void Cmp(int reg, int v) { Carry(reg >= v); NZ(reg - v & 0xFF); }

        void Adc(int v)
        {
            // Bit 8 of r is the carry. V is set when a and v share a sign that r lacks, moved to
            // bit 6 by >> 1. With a 0x50, v 0x50 and no carry: r 0xA0, V set, C clear.
            int r = a + v + (p & 1);
            p = p & 0xBE | r >> 8 | ((a ^ r) & (v ^ r) & 0x80) >> 1;
            NZ(a = r & 0xFF);
        }

        /// <summary>Indexed address; a read crossing a page costs one more cycle.</summary>
        int Index(int b, int i, bool read)
        {
            // Only a read pays 3 dots for a page cross: $10FF + 1 gives $1100.
            int ad = b + i & 0xFFFF;
            if (read && ((ad ^ b) & 0x100) != 0) cycle += 3;
            return ad;
        }

        public void Run()
        {
            RunIns();
        }

        public void RunIns()
        {
            // ad stays -1 for implied and accumulator forms.
            int op = Fetch(), cc = op & 3, bbb = op >> 2 & 7, aaa = op >> 5, ad = -1, v, r;
            // yi picks Y as the index for opcodes such as 0x96, 0xB6 and 0xBE.
            bool odd = (cc & 1) != 0, yi = (op & 0xD6) == 0x96;
            // Stores (aaa 4) never pay the page-cross cycle. Loads, the cc 1 group and column 0x1C
            // do.
            bool read = aaa != 4 && (cc == 1 || aaa == 5 || (op & 0x1F) == 0x1C);
            // The table digit is CPU cycles, so it is multiplied by 3 for dots.
            cycle += (Cycles[op] - '0') * 3;
            switch (bbb)
            {
                // Odd opcodes use (zp,X). Even opcodes from 0x80 take an immediate byte, and 0x20
                // takes an absolute target.
                case 0:
                    if (odd) ad = Zp16(Fetch() + x);
                    else if (op >= 0x80) { ad = pc; pc = pc + 1 & 0xFFFF; }
                    else if (op == 0x20) ad = Fetch16();
                    break;
                case 1: ad = Fetch(); break;
                // Even opcodes here are implied or accumulator, so ad stays -1.
                case 2: if (odd) { ad = pc; pc = pc + 1 & 0xFFFF; } break;
                case 3: ad = Fetch16(); break;
                case 4: if (odd) ad = Index(Zp16(Fetch()), y, read); break;
                // Zero-page indexing wraps within page 0.
                case 5: ad = Fetch() + (yi ? y : x) & 0xFF; break;
                case 6: if (odd) ad = Index(Fetch16(), y, read); break;
                case 7: ad = Index(Fetch16(), yi ? y : x, read); break;
            }
            // ALU (cc 1) and shift/load/store/inc (cc 2) groups are keyed by aaa, the rest by opcode.
            bool group = cc == 1 && op != 0x89
                || cc == 2 && ((bbb & 1) != 0 && op != 0x9E || op == 0xA2 || bbb == 2 && aaa < 4);
            // Grouped opcodes key on aaa and cc alone, so 0x65 and 0x7D both reach 0x161.
            switch (group ? 0x100 | op & 0xE3 : op)
            {
                case 0x101: NZ(a |= R(ad)); break;
                case 0x121: NZ(a &= R(ad)); break;
                case 0x141: NZ(a ^= R(ad)); break;
                case 0x161: Adc(R(ad)); break;
                case 0x181: W(ad, a); break;
                case 0x1A1: NZ(a = R(ad)); break;
                case 0x1C1: Cmp(a, R(ad)); break;
                // Adding the inverted operand with carry in as not-borrow performs subtraction.
                case 0x1E1: Adc(R(ad) ^ 0xFF); break;
                case 0x102: case 0x122: case 0x142: case 0x162: case 0x1C2: case 0x1E2:
                    // ad < 0 marks the accumulator form, such as 0x0A.
                    v = ad < 0 ? a : R(ad);
                    // aaa*2-13 is -1 for aaa 6 and +1 for aaa 7; 0 minus 1 gives 0xFF.
                    if (aaa > 5)
                    {
                        r = v + aaa * 2 - 13 & 0xFF;
                    }
                    else
                    {
                        // ROL and ROR (aaa 1 and 3) shift the carry in.
                        r = (aaa < 2 ? v << 1 | p & aaa : v >> 1 | (p & aaa - 2) << 7) & 0xFF;
                        // With aaa 0 or 2 the carry term is p & 0, so nothing shifts in. The bit
                        // shifted out becomes the carry.
                        Carry(aaa < 2 ? v > 0x7F : (v & 1) != 0);
                    }
                    NZ(r);
                    if (ad < 0) a = r; else W(ad, r);
                    break;
                case 0x182: W(ad, x); break;
                case 0x1A2: NZ(x = R(ad)); break;
                case 0x00:
                    Push16(pc + 1 & 0xFFFF);
                    Push(p | 0x30);
                    p |= 4;
                    pc = R16(0xFFFE);
                    break;
                // Pushes the return address minus one, which RTS adds back.
                case 0x20: Push16(pc - 1 & 0xFFFF); pc = ad; break;
                // RTI and PLP clear bit 4 and set bit 5.
                case 0x40: p = Pop() & 0xCF | 0x20; pc = Pop16(); break;
                case 0x60: pc = Pop16() + 1 & 0xFFFF; break;
                case 0x08: Push(p | 0x30); break;
                case 0x28: p = Pop() & 0xCF | 0x20; break;
                case 0x48: Push(a); break;
                case 0x68: NZ(a = Pop()); break;
                case 0x4C: pc = ad; break;
                // The pointer's high byte comes from the same page: JMP ($10FF) reads $10FF and $1000.
                case 0x6C: pc = R(ad) | R(ad & 0xFF00 | ad + 1 & 0xFF) << 8; break;
                // N and V copy operand bits 7 and 6, and Z is set when a & v is 0.
                case 0x24: case 0x2C: v = R(ad); p = p & 0x3D | v & 0xC0 | ((a & v) == 0 ? 2 : 0); break;
                case 0x84: case 0x8C: case 0x94: W(ad, y); break;
                case 0xA0: case 0xA4: case 0xAC: case 0xB4: case 0xBC: NZ(y = R(ad)); break;
                case 0xC0: case 0xC4: case 0xCC: Cmp(y, R(ad)); break;
                case 0xE0: case 0xE4: case 0xEC: Cmp(x, R(ad)); break;
                // op >> 6 picks the flag and op bit 5 the value that takes the branch. 0xD0 tests
                // Z and branches when it is clear.
                case 0x10: case 0x30: case 0x50: case 0x70: case 0x90: case 0xB0: case 0xD0: case 0xF0:
                    v = (sbyte)Fetch();
                    if (((p & BranchFlag[op >> 6]) != 0) == ((op & 0x20) != 0))
                    {
                        r = pc + v & 0xFFFF;
                        // A taken branch costs 3 dots, or 6 when it lands on another page than the
                        // next instruction.
                        cycle += ((r ^ pc) & 0x100) != 0 ? 6 : 3;
                        pc = r;
                    }
                    break;
                case 0x18: p &= 0xFE; break;
                case 0x38: p |= 1; break;
                case 0x58: p &= 0xFB; break;
                case 0x78: p |= 4; break;
                case 0xB8: p &= 0xBF; break;
                case 0xD8: p &= 0xF7; break;
                case 0xF8: p |= 8; break;
                case 0xAA: NZ(x = a); break;
                case 0x8A: NZ(a = x); break;
                case 0xA8: NZ(y = a); break;
                case 0x98: NZ(a = y); break;
                case 0xBA: NZ(x = sp); break;
                case 0x9A: sp = x; break;
                case 0xE8: NZ(x = x + 1 & 0xFF); break;
                case 0xC8: NZ(y = y + 1 & 0xFF); break;
                case 0xCA: NZ(x = x - 1 & 0xFF); break;
                case 0x88: NZ(y = y - 1 & 0xFF); break;
            }
        }

        /// <summary>
        /// Pushes pc unchanged and status with bit 4 clear, then jumps through $FFFA; the PPU's Run
        /// reports when one is due.
        /// </summary>
        public void NMIHandler()
        {
            cycle += 7 * 3;
            Push16(pc);
            Push(p & 0xEF | 0x20);
            p |= 4;
            pc = R16(0xFFFA);
        }

        public void Reset()
        {
            this.cycle = 0;
            a = x = y = 0;
            sp = 0xFD;
            p = 0x24;
            pc = R16(0xFFFC);
        }

        /// <summary>
        /// The long cycle count, then the six registers as ints, matching LoadState's order.
        /// </summary>
        public void SaveState(BinaryWriter writer)
        {
            writer.Write(cycle);
            foreach (int v in new[] { a, x, y, sp, p, pc }) writer.Write(v);
        }

        public void LoadState(BinaryReader reader)
        {
            cycle = reader.ReadInt64();
            (a, x, y, sp, p, pc) = (reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }
    }
}
