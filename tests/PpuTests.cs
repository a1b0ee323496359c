using System;
using Xunit;

namespace NesEmu.Tests
{
    public class PpuTests
    {
        // Backdrop $21, solid tile 1 ($16) top left, sprite 0 a line lower; $00 counts sprite 0 hits and
        // the clipped left column shows neither. Then $2007: palette reads ($3F10 is $3F00) come at
        // once, others a read late; horizontal (0) or vertical (1) mirroring.
        [Theory, InlineData(0x1E, 0, 0x16, 0, 1), InlineData(0x18, 1, 0x21, 0x21, 0)]
        public void PictureSprite0HitAndDataPort(int mask, byte flags6, int bg, int sprite, int hits)
        {
            var e = Carts.Boot(Carts.Nrom("A93F8D0620A9008D0620A9218D0720A9168D0720A9208D0620A900" +
                $"8D0620A9018D07208D03208D0420A9{mask:X2}8D01202C022050FBE6004C3580", flags6, Convert.FromHexString(new string('0', 32) + new string('F', 16))));
            Carts.Frames(e, 3);
            int Get(int addr)
            {
                e.ppu.Write(0x2006, (byte)(addr >> 8));
                e.ppu.Write(0x2006, (byte)addr);
                return e.ppu.Read(0x2007);
            }
            Assert.Equal(new[] { bg, 0x21, sprite, hits, 0x21, 0, 1, 0 }, new int[] { e.ppu.frame[0], e.ppu.frame[8], e.ppu.frame[256], e.mem.ram[0],
                Get(0x3F10), Get(0x2400 + flags6 * 0x400), Get(0x2800 - flags6 * 0x400), e.ppu.Read(0x2007) });
        }
    }
}
