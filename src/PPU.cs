using System;
using System.IO;

namespace NesEmu
{
    /// <summary>
    /// Steps its dots up to the CPU's, also before register accesses. A visible line is drawn
    /// whole at its dot 1; a sprite 0 hit found there is flagged at its own dot.
    /// </summary>
    public class PPU
    {
        /// <summary>
        /// Holds 6-bit palette values, 256 per row, copied from back only at vblank so readers see
        /// whole frames.
        /// </summary>
        public byte[] frame = new byte[256 * 240];
        // vram: 2 KiB of nametables, then the 32 palette bytes.
        byte[] back = new byte[256 * 240], vram, oam;
        /// <summary>
        /// 33 tiles, so fine x up to 7 still covers 256 pixels. Low five bits index the palette,
        /// and 0x100 marks a dot a sprite owns.
        /// </summary>
        int[] bg = new int[264];
        /// <summary>
        /// Holds the two bit planes Fill loads for one tile row.
        /// </summary>
        RawTile2D tile = new RawTile2D();
        Engine engine;
        /// <summary>
        /// w toggles between the first and second $2005/$2006 writes; hit is the dot for sprite 0
        /// hit, or -1 for none.
        /// </summary>
        int ctrl, mask, status, oamAddr, v, t, x, w, buf, dot, line, odd, hit;
        /// <summary>
        /// Dots already run, compared against cpu.cycle.
        /// </summary>
        long cyc;
        bool nmi;

        public PPU(Engine engine)
        {
            this.engine = engine;
            Reset();
        }

        public void Reset()
        {
            cyc = ctrl = mask = status = oamAddr = v = t = x = w = buf = dot = line = odd = 0;
            nmi = false;
            hit = -1;
            // 0x800 nametable bytes plus 32 palette bytes.
            vram = new byte[2080];
            oam = new byte[256];
        }

        // True once for each NMI since the last call.
        public bool Run()
        {
            while (cyc < engine.cpu.cycle)
            {
                Step();
            }
            // The flag is cleared as it is returned.
            bool r = nmi;
            nmi = false;
            return r;
        }

        void Step()
        {
            // Background or sprites are enabled.
            bool on = (mask & 0x18) != 0;
            cyc++;
            if (dot == 1 && line < 240) Line();
            if (dot == 1 && line == 241)
            {
                status |= 0x80;
                // Raises an NMI only if ctrl bit 7 is set.
                nmi |= ctrl > 0x7F;
                Array.Copy(back, frame, back.Length);
            }
            status = dot == 1 && line == 261 ? 0 : status | (dot == hit && line < 240 ? 0x40 : 0);
            // Rendering: 256 next fine Y or row (29 flips the nametable), 257 X from t, 280 Y from t.
            v = !on || line > 239 && line < 261 ? v
                : dot == 256 ? (v & 0x7000) != 0x7000 ? v + 0x1000 : (v & 0x3E0) == 0x3A0 ? v & 0xC1F ^ 0x800 : v & 0xC1F | v + 0x20 & 0x3E0
                : dot == 257 ? v & 0x7BE0 | t & 0x41F : dot == 280 && line == 261 ? v & 0x41F | t & 0x7BE0 : v;
            // Odd frames skip the pre-render line's last dot while rendering.
            if (++dot > 340 || on && odd == 1 && line == 261 && dot == 340)
            {
                dot = 0;
                line = line == 261 ? 0 : line + 1;
                odd ^= line == 0 ? 1 : 0;
            }
        }

        void Line()
        {
            // Draws from a copy of v, so v is untouched; h is 16 when ctrl bit 5 is set.
            int a = v, h = (ctrl & 0x20) != 0 ? 16 : 8, n = 0, i, j, c, p;
            hit = -1;
            // Cleared so a disabled background leaves backdrop 0.
            Array.Clear(bg, 0, 264);
            for (i = 0; i < 264 && (mask & 8) != 0; i += 8)
            {
                // ctrl bit 4 selects the $1000 pattern table, and the nametable byte gives the
                // tile.
                Fill((ctrl & 0x10) << 8 | Mem(0x2000 | a & 0xFFF, -1) << 4);
                // The attribute byte covers 4x4 tiles, and coarse X and Y bit 1 pick its 2-bit
                // quarter; a 0 reads $23C0 with shift 0.
                c = Mem(0x23C0 | a & 0xC00 | a >> 4 & 0x38 | a >> 2 & 7, -1) >> (a >> 4 & 4 | a & 2) & 3;
                for (j = 0; j < 8; j++)
                {
                    // Transparent pixels stay 0, and others join the attribute bits as c << 2 | p.
                    bg[i + j] = (p = tile.GetColor(j, a >> 12)) == 0 ? 0 : c << 2 | p;
                }
                // Coarse X 31 wraps to 0 and flips the horizontal nametable: 0x001F becomes
                // 0x0400.
                a = (a & 31) == 31 ? a ^ 0x41F : a + 1;
            }
            // Pixel p is bg[p + x]; the left 8 may be clipped.
            Array.Clear(bg, x, (mask & 2) == 0 ? 8 : 0);
            // Up to 8 sprites in OAM order; the first opaque sprite pixel owns the dot (bit 8).
            for (i = 0; i < 256 && (mask & 0x10) != 0; i += 4)
            {
                int r = line - oam[i] - 1, at = oam[i + 2], no = oam[i + 1], b;
                // n counts only sprites on this line, so the ninth and later are skipped.
                if (r >= 0 && r < h && n++ < 8)
                {
                    r = (at & 0x80) != 0 ? h - 1 - r : r;
                    // 8x16 takes its pattern table from tile bit 0 and its half from r >> 3; 8x8
                    // uses ctrl bit 3.
                    Fill(h == 16 ? (no & 1) << 12 | (no & 0xFE | r >> 3) << 4 : (ctrl & 8) << 9 | no << 4);
                    for (j = 0; j < 8; j++)
                    {
                        p = oam[i + 3] + j;
                        c = tile.GetColor((at & 0x40) != 0 ? 7 - j : j, r & 7);
                        // The pixel must be on screen, opaque, not left-clipped, and not already
                        // owned by an earlier sprite.
                        if (p < 256 && c != 0 && (p > 7 || (mask & 4) != 0) && (b = bg[p + x]) < 0x100)
                        {
                            // Records only sprite 0 over opaque background, not at x 255, and only
                            // the first such pixel.
                            hit = i == 0 && b != 0 && p < 255 && hit < 0 ? p + 1 : hit;
                            // A behind-background sprite keeps the background colour but claims
                            // the dot; otherwise the sprite palette starts at 0x10.
                            bg[p + x] = (at & 0x20) != 0 && b != 0 ? b | 0x100 : 0x110 | (at & 3) << 2 | c;
                        }
                    }
                }
            }
            for (i = 0; i < 256; i++)
            {
                // & 0x1F drops the ownership bit; mask bit 0 keeps only the grey column (& 0x30).
                back[line << 8 | i] = (byte)(vram[0x800 | bg[i + x] & 0x1F] & ((mask & 1) != 0 ? 0x30 : 0x3F));
            }
        }

        /// <summary>
        /// Plane byte k goes to bits 8k to 8k+7; the high plane sits 8 bytes after the low plane.
        /// </summary>
        void Fill(int addr)
        {
            tile.low = tile.high = 0;
            for (int k = 0; k < 8; k++)
            {
                tile.low |= (ulong)engine.mapper.ReadChr(addr + k) << k * 8;
                tile.high |= (ulong)engine.mapper.ReadChr(addr + k + 8) << k * 8;
            }
        }

        // Writes d unless it is negative; returns the byte at a.
        int Mem(int a, int d)
        {
            a &= 0x3FFF;
            // $3F10, $3F14, $3F18 and $3F1C share $3F00-$3F0C. Mirroring 0 pairs $2000 with $2400
            // (index 0) and $2800 with $2C00 (index 0x400).
            int i = a >= 0x3F00 ? 0x800 | a & ((a & 0x13) == 0x10 ? 0x0F : 0x1F) : engine.cartridge.mirroring == 1 ? a & 0x7FF : a & 0x3FF | a >> 1 & 0x400;
            // Pattern writes go to the mapper, which keeps them only for CHR RAM.
            if (a < 0x2000 && d >= 0) engine.mapper.WriteChr(a, (byte)d);
            vram[i] = d < 0 || a < 0x2000 ? vram[i] : (byte)d;
            return a < 0x2000 ? engine.mapper.ReadChr(a) : vram[i];
        }

        public byte Read(int addr) => (byte)Reg(addr, -1);

        public void Write(int addr, byte value) => Reg(addr, value);

        // Catches up, keeping a pending NMI for Run; d below 0 reads.
        int Reg(int addr, int d)
        {
            nmi = Run();
            // pv is 0x1000 while v points at palettes, for the buffer read below.
            int r = 0, pv = (v & 0x3F00) == 0x3F00 ? 0x1000 : 0;
            // Writes use keys 0-7 and reads 8-15; only $2002, $2004 and $2007 return data, and
            // every other read gives 0.
            switch (addr & 7 | (d < 0 ? 8 : 0))
            {
                case 0:
                    // Setting ctrl bit 7 while vblank is flagged raises an NMI at once.
                    nmi |= (d & ~ctrl & status & 0x80) != 0;
                    ctrl = d;
                    t = t & 0x73FF | (d & 3) << 10;
                    break;
                case 1: mask = d; break;
                case 3: oamAddr = d; break;
                case 4:
                    // Bits 2-4 of each attribute byte are cleared.
                    oam[oamAddr] = (byte)((oamAddr & 3) == 2 ? d & 0xE3 : d);
                    oamAddr = oamAddr + 1 & 255;
                    break;
                case 5:
                    // The first write sets fine x and coarse X, so 0x7D gives x 5 and coarse X 15;
                    // the second sets fine and coarse Y.
                    x = w == 0 ? d & 7 : x;
                    t = (w ^= 1) == 1 ? t & 0x7FE0 | d >> 3 : t & 0xC1F | (d & 7) << 12 | (d & 0xF8) << 2;
                    break;
                case 6:
                    // The first write sets the top six bits and clears bit 14; the second sets the
                    // low byte and copies t into v.
                    t = (w ^= 1) == 1 ? t & 0xFF | (d & 0x3F) << 8 : t & 0x7F00 | d;
                    v = w == 0 ? t : v;
                    break;
                case 7: Mem(v, d); break;
                case 10:
                    // Reading status clears vblank and resets the write toggle.
                    r = status;
                    status &= 0x7F;
                    w = 0;
                    break;
                case 12: r = oam[oamAddr]; break;
                case 15:
                    // Palette reads are not buffered; the buffer gets the nametable byte beneath.
                    r = pv > 0 ? Mem(v, -1) & 0x3F : buf;
                    buf = Mem(v - pv, -1);
                    break;
            }
            // Each $2007 read or write moves v by 32 when ctrl bit 2 is set, and by 1 otherwise.
            v = (addr & 7) == 7 ? v + ((ctrl & 4) != 0 ? 32 : 1) & 0x7FFF : v;
            return r;
        }

        public void SaveState(BinaryWriter writer) => State(writer, null);

        public void LoadState(BinaryReader reader) => State(null, reader);

        /// <summary>
        /// Serves both directions so the field order can't drift between save and load. It writes
        /// when given a writer and reads when given a reader, copying vram and oam in place; frame
        /// and back are not kept.
        /// </summary>
        void State(BinaryWriter sw, BinaryReader sr)
        {
            void S(ref int f)
            {
                sw?.Write(f);
                f = sr?.ReadInt32() ?? f;
            }
            S(ref ctrl); S(ref mask); S(ref status); S(ref oamAddr); S(ref v); S(ref t); S(ref x);
            S(ref w); S(ref buf); S(ref dot); S(ref line); S(ref odd); S(ref hit);
            sw?.Write(cyc);
            cyc = sr?.ReadInt64() ?? cyc;
            foreach (byte[] m in new[] { vram, oam })
            {
                sw?.Write(m);
                sr?.ReadBytes(m.Length).CopyTo(m, 0);
            }
        }
    }
}
