/*
 * Checks APU length counters and envelopes through register writes, a raw bump of the CPU cycle
 * count and $4015 status reads, then listens to the queued samples after a long run.
 */
using System.Linq;
using Xunit;

namespace NesEmu.Tests
{
    public class ApuTests
    {
        // ($40xx register, value) pairs, n dots
        static int Status(Engine e, int n, params int[] w)
        {
            for (int i = 0; i < w.Length; i += 2) e.apu.Write(0x4000 + w[i], (byte)w[i + 1]);
            e.cpu.cycle += n;
            return e.apu.Read(0x4015);
        }

        [Fact]
        public void LengthCounterAndEnvelopeRules()
        {
            // halt pulse 2, triangle; load 2, not while off
            var e = new Engine();
            Assert.Equal(14, Status(e, 44745, 4, 32, 8, 128, 3, 24, 0x15, 15, 7, 24, 11, 24, 15, 24));
            Assert.Equal(6, Status(e, 3, 0x17, 128));
            Assert.Equal(2, Status(e, 0, 0x15, 2));
            // decayed, constant 0: silent
            foreach (int r in new[] { 0, 32, 15, 48 })
            {
                Status(e = new Engine(), 390000, 0x15, 1, 0, r, 2, 128, 3, 8);
                e.apu.EndFrame();
                // Past 2900 samples, some sample must top 0.03 exactly when r % 48 > 0: true for
                // 32 and 15, false for 0 and 48.
                Assert.Equal(r % 48 > 0, e.apu.queue.Skip(2900).Max() > 0.03f);
            }
        }
    }
}
