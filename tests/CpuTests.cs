using System;
using UnityEngine;
using Xunit;

namespace NesEmu.Tests
{
    /// <summary>CPU rules through small programs, and the joypad.</summary>
    public class CpuTests
    {
        static byte[] Run(string hex)
        {
            var engine = Carts.Boot(Carts.Nrom(hex));
            Carts.Frames(engine, 1);
            return engine.mem.ram;
        }

        [Fact]
        public void AdcSbcCmpBitFlags()
        {
            // PHP after ADC overflow, ADC carry+zero, SBC borrow, SBC overflow, CMP <, CMP =, BIT $80, BIT $FF.
            var ram = Run("A950695008696008E90108E97F08C98008C97F082CFDFF082CFBFF084C1C80");
            Assert.Equal("F5B777F475B437F4", Convert.ToHexString(ram, 0x1F6, 8));
        }

        [Fact]
        public void AddressingAndStack()
        {
            // STA $F5,X -> $05; STA ($20),Y -> $0305; JMP ($02FF) reads $0200; JSR pushes $801F; TSX -> $06.
            var ram = Run("A9ABA21095F5A9038521A005A9CD9120A9808D0002A91D8DFF026CFF0220258086064C2280BA60");
            Assert.Equal("ABFBCD1F80", $"{ram[5]:X2}{ram[6]:X2}{ram[0x305]:X2}{ram[0x1FC]:X2}{ram[0x1FD]:X2}");
        }

        [Fact]
        public void JoypadShiftOrder()
        {
            var engine = new Engine();
            Input.held.UnionWith(new[] { KeyCode.X, KeyCode.Return, KeyCode.LeftArrow });
            engine.joypad.Poll();
            Input.held.Clear();
            engine.bus.Write(0x4016, 1);
            engine.bus.Write(0x4016, 0);
            var bits = "";
            for (int i = 0; i < 9; i++) bits += engine.bus.Read(0x4016);
            Assert.Equal("100100101", bits);
        }
    }
}
