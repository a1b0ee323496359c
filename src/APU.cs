/*
 * Produces the sound samples for four channels, advancing one clock for every three CPU dots
 * whenever Run catches up. Read and Write call Run first, so a register change takes effect at the
 * clock it was made. Each Clock steps the frame sequencer, which calls Frame for envelopes,
 * lengths and sweeps. It then mixes and filters the channels and appends a sample every SampleStep
 * clocks. EndFrame moves the frame's samples into the concurrent queue. All channel state lives in
 * ten four-entry arrays, which SaveState and LoadState walk in the order of Arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace NesEmu
{
    // Channels 0-3: pulse 1, pulse 2, triangle, noise.
    public class APU
    {
        /// <summary>
        /// Indexed by the top five bits of a length write (value &gt;&gt; 3).
        /// </summary>
        static int[] Lengths = { 10, 254, 20, 2, 40, 4, 80, 6, 160, 8, 60, 10, 14, 12, 26, 14,
            12, 16, 24, 18, 48, 20, 96, 22, 192, 24, 72, 26, 16, 28, 32, 30 };
        /// <summary>
        /// Indexed by the low four bits of the noise period register.
        /// </summary>
        static int[] NoisePeriods = { 4, 8, 16, 32, 64, 96, 128, 160, 202, 254, 380, 508, 762, 1016, 2034, 4068 };
        /// <summary>
        /// Dots per frame become clocks by dividing by 3, and then clocks per sample by dividing by
        /// 735, so about 735 samples are made per frame.
        /// </summary>
        const double SampleStep = Engine.CyclePerFrame / 3.0 / 735;

        /// <summary>
        /// Concurrent, so it can be drained on another thread while EndFrame adds to it.
        /// </summary>
        public ConcurrentQueue<float> queue = new ConcurrentQueue<float>();
        Engine engine;
        List<float> samples = new List<float>();
        /// <summary>
        /// Counts down in clocks; the fractional remainder carries over, which keeps the long-run
        /// rate exact.
        /// </summary>
        double sampleTime;
        /// <summary>
        /// lowPass is the filtered mix, last is the previous lowPass, and output is the high-pass
        /// result.
        /// </summary>
        float lowPass, last, output;
        // Sweep bit 8: reload flag. Triangle: start = reload flag, decay = linear counter.
        // Noise: period = $400E, step = shift register.
        int[] ctrl = new int[4], sweep = new int[4], period = new int[4], length = new int[4], timer = new int[4],
            step = new int[4], start = new int[4], divider = new int[4], decay = new int[4], sweepDiv = new int[4];
        /// <summary>
        /// enabled holds the $4015 bits, mode is 0 or 0x80, and frameCycle is the position in the
        /// sequence.
        /// </summary>
        int enabled, mode, frameCycle;
        /// <summary>
        /// Clocks already run, compared against cpu.cycle / 3.
        /// </summary>
        long cycle;

        public APU(Engine engine, bool stereo)
        {
            this.engine = engine;
            Reset();
        }

        /// <summary>
        /// Returns a new array of references to the same field arrays, so writing through it
        /// changes the fields; its order fixes the save layout.
        /// </summary>
        int[][] Arrays => new[] { ctrl, sweep, period, length, timer, step, start, divider, decay, sweepDiv };

        /// <summary>
        /// The noise shift register starts at 1 because a zero register would stay zero under the
        /// feedback in Clock.
        /// </summary>
        public void Reset()
        {
            Array.ForEach(Arrays, a => Array.Clear(a, 0, 4));
            step[3] = 1;
            cycle = enabled = mode = frameCycle = 0;
        }

        /// <summary>
        /// For example, with cpu.cycle at 3000 it clocks until cycle reaches 1000.
        /// </summary>
        public void Run()
        {
            while (cycle < engine.cpu.cycle / 3)
            {
                Clock();
            }
        }

        void Clock()
        {
            // frameCycle wraps to 1 when it reaches end, but f keeps the unwrapped value so the
            // check below still fires on the last step; half frames come on 14915 and end.
            int f = ++frameCycle, end = mode != 0 ? 37283 : 29831;
            cycle++;
            frameCycle = f == end ? 1 : f;
            if (f == 7459 || f == 14915 || f == 22373 || f == end)
            {
                Frame(f == 14915 || f == end);
            }

            // linear mixer; duty bytes: bit n = output at step n
            float x = 0.00851f * (step[2] < 16 ? 15 - step[2] : step[2] - 16)
                + 0.00494f * (length[3] > 0 && (step[3] & 1) == 0 ? Volume(3) : 0);
            // A pulse channel adds its volume only when its length is nonzero, it is not muted,
            // and its duty bit is 1.
            for (int c = 0; c < 4; c++)
            {
                // The duty byte is chosen by ctrl bits 7-6 times 8, and step picks a bit within
                // it.
                x += c < 2 && length[c] > 0 && !Muted(c) && (0xF91E0602 >> (ctrl[c] >> 6) * 8 + step[c] & 1) != 0 ? 0.00752f * Volume(c) : 0;
                // A channel advances only when its timer runs out.
                if (--timer[c] > 0) continue;
                int s = step[c], p = period[c];
                // Pulses reload with p*2+2 (period 100 gives 202 clocks), triangle with p+1, and
                // noise from the table. The noise step feeds bit 0 XOR bit 6 (bit 1 unless p has
                // 0x80) into bit 14.
                timer[c] = c < 2 ? p * 2 + 2 : c == 2 ? p + 1 : NoisePeriods[p & 15];
                // triangle: stops at a zero counter, holds at ultrasonic periods
                step[c] = c < 2 ? (s + 1) & 7 : c == 3 ? s >> 1 | ((s ^ s >> (p >= 0x80 ? 6 : 1)) & 1) << 14
                    : length[2] > 0 && decay[2] > 0 && p > 1 ? (s + 1) & 31 : s;
            }
            // low-pass, then high-pass (no DC)
            lowPass += 0.05f * (x - lowPass);
            // Each sample takes a one-pole high-pass of lowPass: output = 0.996 * (output +
            // lowPass - last).
            if (--sampleTime <= 0)
            {
                sampleTime += SampleStep;
                output = 0.996f * (output + lowPass - last);
                samples.Add(output);
                last = lowPass;
            }
        }

        /// <summary>
        /// Bit 4 selects a constant volume from the low four bits; otherwise the envelope level in
        /// decay is used.
        /// </summary>
        int Volume(int c) => (ctrl[c] & 0x10) != 0 ? ctrl[c] & 15 : decay[c];

        // pulse 1 negates in ones' complement
        int Target(int c) => period[c] + ((sweep[c] & 8) != 0 ? c - 1 - (period[c] >> (sweep[c] & 7)) : period[c] >> (sweep[c] & 7));

        /// <summary>
        /// Applies whether or not the sweep is enabled. Period 0x700 with an adding shift of 1
        /// targets 0xA80, which is above 0x7FF, so the channel is muted.
        /// </summary>
        bool Muted(int c) => period[c] < 8 || Target(c) > 0x7FF;

        // envelopes, linear counter; on half frames also lengths, sweeps
        void Frame(bool half)
        {
            for (int c = 0; c < 4; c++)
            {
                int r = ctrl[c];
                // The triangle's linear counter reloads from the low seven bits while its flag is
                // set, and otherwise counts down to 0. The flag stays set only while control bit 7
                // is 1.
                if (c == 2)
                {
                    decay[2] = start[2] != 0 ? r & 0x7F : Math.Max(decay[2] - 1, 0);
                    start[2] &= r >> 7;
                }
                else if (start[c] != 0 || divider[c]-- == 0)
                {
                    // Start sets the level to 15. Otherwise each divider expiry lowers it by one,
                    // and it wraps back to 15 from 0 only with loop bit 0x20.
                    decay[c] = start[c] != 0 || decay[c] == 0 && (r & 0x20) != 0 ? 15 : Math.Max(decay[c] - 1, 0);
                    divider[c] = r & 15;
                    start[c] = 0;
                }
                // Lengths count down on half frames, stopping at 0, unless the halt bit is set
                // (0x80 for the triangle, 0x20 for the others).
                length[c] -= half && length[c] > 0 && (r & (c == 2 ? 0x80 : 0x20)) == 0 ? 1 : 0;
                if (half && c < 2)
                {
                    // The sweep changes the period only when its divider is 0, bit 7 is set with a
                    // nonzero shift, and the channel is not muted; the 0x87 mask ignores the 0x100
                    // reload flag.
                    period[c] = sweepDiv[c] == 0 && (sweep[c] & 0x87) > 0x80 && !Muted(c) ? Target(c) : period[c];
                    // The divider reloads from bits 6-4 when it reaches 0 or when the reload flag
                    // is set, and the next line clears that flag.
                    sweepDiv[c] = sweepDiv[c] == 0 || sweep[c] > 0xFF ? sweep[c] >> 4 & 7 : sweepDiv[c] - 1;
                    sweep[c] &= 0xFF;
                }
            }
        }

        /// <summary>
        /// Samples are appended only while the queue holds under four frames' worth (4 * 735).
        /// Either way the frame buffer is emptied.
        /// </summary>
        public void EndFrame()
        {
            // drop frames rather than grow the latency
            if (queue.Count < 4 * 735) samples.ForEach(queue.Enqueue);
            samples.Clear();
        }

        /// <summary>
        /// Bit c is 1 while length[c] is above 0. Lengths never go negative, so Sign gives only 0
        /// or 1.
        /// </summary>
        public byte Read(int addr)
        {
            Run();
            int r = 0;
            for (int c = 0; c < 4; c++) r |= Math.Sign(length[c]) << c;
            return (byte)r;
        }

        /// <summary>
        /// c is the four-register group and r the register within it, so $4006 gives c 1, r 2.
        /// $4010-$4013 give c 4 and are ignored.
        /// </summary>
        public void Write(int addr, byte value)
        {
            Run();
            int c = addr >> 2 & 7, r = addr & 3;
            if (addr == 0x4015)
            {
                enabled = value;
                // Clearing a channel's enable bit zeroes its length at once.
                for (c = 0; c < 4; c++) length[c] *= value >> c & 1;
            }
            else if (addr == 0x4017)
            {
                // 5-step: the last step comes next cycle
                mode = value & 0x80;
                frameCycle = mode != 0 ? 37282 : 0;
            }
            else if (c < 4)
            {
                ctrl[c] = r == 0 ? value : ctrl[c];
                // A sweep write also sets the 0x100 flag so the next half frame reloads the
                // divider.
                sweep[c] = r == 1 ? value | 0x100 : sweep[c];
                // Register 2 sets the low eight period bits, and register 3 sets the top three
                // bits for every channel but noise.
                period[c] = r == 2 ? period[c] & 0x700 | value : r == 3 && c < 3 ? period[c] & 0xFF | (value & 7) << 8 : period[c];
                if (r == 3)
                {
                    // The length loads only for an enabled channel; pulses restart at step 0, and
                    // start asks Frame to reload the envelope or linear counter.
                    length[c] = Lengths[value >> 3] * (enabled >> c & 1);
                    step[c] = c < 2 ? 0 : step[c];
                    start[c] = 1;
                }
            }
        }

        /// <summary>
        /// Saves the 40 array ints, then enabled, mode, frameCycle and the long cycle count; queued
        /// samples and filter state are not saved.
        /// </summary>
        public void SaveState(BinaryWriter writer)
        {
            Array.ForEach(Arrays, a => Array.ForEach(a, writer.Write));
            writer.Write(enabled); writer.Write(mode); writer.Write(frameCycle); writer.Write(cycle);
        }

        public void LoadState(BinaryReader reader)
        {
            // i / 4 picks the array and i % 4 the channel, matching SaveState's order.
            for (int i = 0; i < 40; i++) Arrays[i / 4][i % 4] = reader.ReadInt32();
            enabled = reader.ReadInt32(); mode = reader.ReadInt32();
            frameCycle = reader.ReadInt32(); cycle = reader.ReadInt64();
        }
    }
}
