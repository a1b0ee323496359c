/*
 * Runs the emulated machine on a dedicated worker thread that sleeps on an AutoResetEvent. On each
 * wake-up it either executes the one pending command or, when none is pending, runs at most one
 * requested frame. Callers on other threads use SetCmd, RunFrame, RunOneFrame, Suspend and Quit,
 * which write the volatile command field or the frame counter under frameLocker and then signal
 * the event. The cpu, ppu, apu and other component properties forward to the Bus. SaveState and
 * LoadState share one fixed binary layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace NesEmu
{
    public class Engine
    {
        public enum STATE
        {
            STOP = 0,
            RUNNING,
            PAUSED
        }

        public enum CMD
        {
            NONE,
            PLAY,
            PAUSE,
            RESTART,
            LOADROM,
            LOADSTATE,
            SAVESTATE,
            QUICKLOAD,
            QUICKSAVE,
            SAVE3DN,
            QUIT
        }

        private static double emuStep = 1.0 / 60.0;
        // fudge factor
        private static double lowBound = emuStep - 0.001;

        public const int CyclesPerScanline = 341;
        public const int ScanlinesPerFrame = 262;
        /// <summary>
        /// 341 × 262 = 89342 cycles are added to the target cycle count for every frame.
        /// </summary>
        public const int CyclePerFrame = CyclesPerScanline * ScanlinesPerFrame;
        /// <summary>
        /// Caps frameToRun, so requests never queue more than one frame.
        /// </summary>
        const int MaxFrameToRun = 1;
        /// <summary>
        /// Auto-reset, so several Set calls before the worker waits again merge into a single
        /// wake-up.
        /// </summary>
        public AutoResetEvent StartFrame { get; private set; }

        public Bus bus;
        public Cpu cpu { get { return this.bus.cpu; } set { this.bus.cpu = value; } }
        public PPU ppu { get { return this.bus.ppu; } set { this.bus.ppu = value; } }
        public APU apu { get { return this.bus.apu; } set { this.bus.apu = value; } }
        public Cartridge cartridge { get { return this.bus.cartridge; } set { this.bus.cartridge = value; } }
        public Mapper mapper { get { return this.bus.mapper; } set { this.bus.mapper = value; } }
        public Joypad joypad { get { return this.bus.joypad; } set { this.bus.joypad = value; } }
        public Memory mem { get { return this.bus.mem; } set { this.bus.mem = value; } }

        /// <summary>
        /// Target CPU cycle for the current frame; RunFrame keeps stepping components until
        /// cpu.cycle reaches it.
        /// </summary>
        public long cycle;
        public uint frameCounter;
        /// <summary>
        /// Pending frame requests, capped at MaxFrameToRun by RunFrame(int).
        /// </summary>
        public int frameToRun;

        /// <summary>
        /// Volatile because the main thread reads it through IsRunning and IsPaused while the
        /// worker thread changes it.
        /// </summary>
        public volatile STATE state;
        public volatile bool quitting;

        private Thread thread;
        /// <summary>
        /// Written by SetCmd on the caller's thread and set back to NONE by the worker once
        /// handled.
        /// </summary>
        private volatile CMD cmd;
        public string savePath = string.Empty;
        private object frameLocker = new object();
        private string param = string.Empty;

        public bool IsRunning => state == STATE.RUNNING;
        public bool IsPaused => state == STATE.PAUSED;
        public bool IsStopped => state == STATE.STOP;

        const double defFre = 60.0;
        const double defEmuStep = 1.0 / 60.0;

        float speed;


        static Action hd;

        public void SetSpeed(float _speed)
        {
        }

        public Engine()
        {
            Initialize();
        }

        /// <summary>
        /// Only a running engine gets a frame request, but the event is always signalled so a
        /// pending command is still processed.
        /// </summary>
        public void RunOneFrame()
        {
            if (IsRunning)
            {
                RunFrame(1);
            }
            StartFrame.Set();
        }

        public void Start()
        {
            this.StartFrame = new AutoResetEvent(false);
            this.thread = new Thread(Process);
            thread.Start();
        }

        public void Quit()
        {
            // The Set wakes the worker so it can see quitting and leave its loop.
            this.quitting = true;
            StartFrame.Set();
        }

        private void Restart()
        {
            // Reset leaves the engine paused, and Play then switches it to running.
            if (!IsStopped)
            {
                Reset();
                Play();
            }
        }

        public void Suspend()
        {
            lock (this.frameLocker)
            {
                this.frameToRun = 0;
            }
        }

        public void Resume()
        {

        }

        public void LoadDefault()
        {
            LoadCart("-1");
            Reset();
        }

        private void LoadRom()
        {
            try
            {
                LoadCart(param);
                this.Reset();
                this.Play();
            }
            catch (Exception e)
            {
                // The message box is queued through UnityThreadHelper's dispatcher instead of
                // being shown from the worker thread; the engine then stops.
                UnityThreadHelper.Dispatcher.Dispatch(
                    () =>
                    {
                        UIController.Ins.MsgBox("Error", e.Message);
                    }           
                    );
                this.Stop();
            }
        }

        public void SetCmd(CMD newCMD, string newParam)
        {
            // The command and its parameter are stored before the signal so the woken worker reads
            // both. A second SetCmd before the worker wakes replaces the first.
            this.cmd = newCMD;
            this.param = newParam;
            StartFrame.Set();
        }

        public void Process()
        {
            while (!quitting)
            {
                this.StartFrame.WaitOne();

                switch (this.cmd)
                {
                    // No command pending: run a frame only if one has been requested through
                    // RunFrame(int).
                    case CMD.NONE:
                        this.RunFrame();
                        break;
                    case CMD.PLAY:
                        // Most cases clear the command before acting, so a SetCmd made during the
                        // action stays pending; LOADSTATE and SAVESTATE clear it only after their
                        // call returns.
                        this.cmd = CMD.NONE;
                        this.Play();
                        break;
                    case CMD.PAUSE:
                        this.cmd = CMD.NONE;
                        this.Pause();
                        break;
                    case CMD.RESTART:
                        this.cmd = CMD.NONE;
                        this.Restart();
                        break;
                    case CMD.LOADROM:
                        this.cmd = CMD.NONE;
                        this.LoadRom();
                        break;
                    case CMD.LOADSTATE:
                        this.LoadState(param);
                        this.cmd = CMD.NONE;
                        break;
                    case CMD.SAVESTATE:
                        this.SaveState(param);
                        this.cmd = CMD.NONE;
                        break;
                    case CMD.QUICKLOAD:
                        this.cmd = CMD.NONE;
                        this.QuickLoad();
                        break;
                    case CMD.QUICKSAVE:
                        this.cmd = CMD.NONE;
                        this.QuickSave();
                        break;
                    case CMD.SAVE3DN:
                        this.cmd = CMD.NONE;
                        break;
                    case CMD.QUIT:
                        this.cmd = CMD.NONE;
                        this.Quit();
                        break;
                }
            }
        }

        /// <summary>
        /// Same dispatch as one pass of Process, run on the calling thread without waiting on the
        /// event, after forcing one pending frame.
        /// </summary>
        public void ProcessOne()
        {
            this.frameToRun = 1;

            switch (this.cmd)
            {
                case CMD.NONE:
                    this.RunFrame();
                    break;
                case CMD.PLAY:
                    this.cmd = CMD.NONE;
                    this.Play();
                    break;
                case CMD.PAUSE:
                    this.cmd = CMD.NONE;
                    this.Pause();
                    break;
                case CMD.RESTART:
                    this.cmd = CMD.NONE;
                    this.Restart();
                    break;
                case CMD.LOADROM:
                    this.cmd = CMD.NONE;
                    this.LoadRom();
                    break;
                case CMD.LOADSTATE:
                    this.LoadState(param);
                    this.cmd = CMD.NONE;
                    break;
                case CMD.SAVESTATE:
                    this.SaveState(param);
                    this.cmd = CMD.NONE;
                    break;
                case CMD.QUICKLOAD:
                    this.cmd = CMD.NONE;
                    this.QuickLoad();
                    break;
                case CMD.QUICKSAVE:
                    this.cmd = CMD.NONE;
                    this.QuickSave();
                    break;
                case CMD.SAVE3DN:
                    this.cmd = CMD.NONE;
                    break;
                case CMD.QUIT:
                    this.cmd = CMD.NONE;
                    this.Quit();
                    break;
            }
        }

        public void ClockOneFrame()
        {
            // Moves the target forward by one frame: from cycle 0 the first call sets it to 89342.
            this.cycle += CyclePerFrame;
            frameCounter++;
        }

        public void RunFrame(int count)
        {
            lock (frameLocker)
            {
                // With frameToRun 0 and count 3, Mathf.Min(3, 1) leaves a single pending frame.
                this.frameToRun = Mathf.Min(this.frameToRun + count, MaxFrameToRun);
            }
        }

        public void RunFrame()
        {
            bool run;
            // The counter is taken under the lock, but the frame itself runs outside it, so
            // callers of RunFrame(int) or Suspend are not blocked during emulation.
            lock (frameLocker)
            {
                if (this.frameToRun > 0)
                {
                    frameToRun--;
                    run = true;
                }
                else
                {
                    run = false;
                }
            }
            // A request consumed while the engine is paused or stopped is dropped without running.
            if (this.state == STATE.RUNNING && run)
            {
                ClockOneFrame();
                // Each pass runs cpu, apu and ppu once; when ppu.Run returns true the CPU runs
                // RunIns and then NMIHandler before the loop continues.
                while (this.cpu.cycle < this.cycle)
                {
                    this.cpu.Run();
                    this.apu.Run();
                    if (this.ppu.Run())
                    {
                        this.cpu.RunIns();
                        this.cpu.NMIHandler();
                    }
                }
                this.apu.EndFrame();
            }
        }

        private void Pause()
        {
            if (this.IsRunning)
            {
                this.state = STATE.PAUSED;
                lock (frameLocker)
                {
                    // Pending requests are cleared so nothing queued before the pause runs later.
                    this.frameToRun = 0;
                }
            }
        }
        private void Play()
        {
            // Only a paused engine can start; from STOP, Play does nothing, so LoadRom calls Reset
            // first to reach PAUSED.
            if (this.IsPaused)
            {
                lock (frameLocker)
                {
                    this.frameToRun = 0;
                }
                this.state = STATE.RUNNING;
            }
        }

        private void Reset()
        {
            this.state = STATE.PAUSED;
            this.cycle = 0;
            this.savePath = string.Empty;
            this.mapper.Reset();
            this.cpu.Reset();
            this.ppu.Reset();
            this.apu.Reset();
            this.mem.Reset();
            this.frameToRun = 0;
            this.frameCounter = 0;
        }
        public void Stop()
        {
            this.state = STATE.STOP;
        }

        public void Initialize()
        {
            // The bus is created first because the component properties below store into it.
            this.bus = new Bus(this);
            this.mem = new Memory();
            this.cartridge = new Cartridge();
            this.mapper = null;
            this.cpu = new Cpu(this);
            this.ppu = new PPU(this);
            this.apu = new APU(this, false);
            this.joypad = new Joypad();
            this.state = STATE.STOP;
            this.frameToRun = 0;
            this.cmd = CMD.NONE;
        }

        private void LoadSaveRam(string url)
        {
            Stream f = null;
            if (this.cartridge.save_ram_present)
            {
                string savFile = url;
                // Swaps the last three characters for sav, so roms/game.nes looks for
                // roms/game.sav.
                savFile = savFile.Remove(savFile.Length - 3, 3);
                savFile = savFile.Insert(savFile.Length, "sav");

                try
                {
                    f = File.OpenRead(savFile);
                    // Reads up to 8192 bytes into save RAM; if the file is missing or unreadable,
                    // the method returns quietly.
                    f.Read(mem.saveRam, 0, 8192);

                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (f != null)
                    {
                        f.Dispose();
                        f = null;
                    }
                }
            }
        }

        public void LoadCart(string romUrl)
        {
            cartridge.LoadCart(romUrl);
            LoadSaveRam(romUrl);
            // The mapper is built only after the cartridge and its save RAM are loaded.
            mapper = Mapper.Create(this);
        }

        public void QuickSave()
        {
            if (IsPaused||IsRunning)
            {
                // Quick saves go in the directory of the current romPath: roms/game.nes gives
                // roms/quick.sav.
                string savepath = Path.Combine(Path.GetDirectoryName(cartridge.romPath), Emulator.Ins.Info["quick_save"]);
                SaveState(savepath); 
            }

        }

        public void QuickLoad()
        {
            string savepath = Path.Combine(Path.GetDirectoryName(cartridge.romPath), Emulator.Ins.Info["quick_save"]);

            if(File.Exists(savepath))
            {
                LoadState(savepath);
            }
            else
            {
                UnityThreadHelper.Dispatcher.Dispatch(
                        () =>
                        {
                            UIController.Ins.MsgBox("Error", "quick.sav not found");
                        }
                        );

            }
            // Play runs whether or not the file was found; it only acts when the engine is paused.
            Play();
        }

        public void SaveState(string path)
        {
            if (this.IsRunning || this.IsPaused)
            {
                try
                {
                    // FileMode.Create replaces an existing file; savePath is set before writing so
                    // the saved stream records its own path.
                    using (var writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write)))
                    {
                        this.savePath = path;
                        this.SaveState(writer);
                    }
                }
                catch (Exception e)
                {
                    UnityThreadHelper.Dispatcher.Dispatch(
                        () =>
                        {
                            UIController.Ins.MsgBox("Error", e.Message);
                        }
                        );
                }
                // Called after success or failure; a paused engine resumes and a running one is
                // unchanged.
                this.Play();
            }
        }

        public void LoadState(string path)
        {
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));

                this.LoadState(reader);
                // romPath now points at the state file, so later quick saves and loads use its
                // directory.
                cartridge.romPath = path;
                // Whatever state the file held, the engine is forced to PAUSED with no pending
                // frames, and Play then makes it RUNNING.
                this.state = STATE.PAUSED;
                this.frameToRun = 0;
                this.Play();
            }
            catch (Exception e)
            {
                UnityThreadHelper.Dispatcher.Dispatch(
                    () =>
                    {
                        UIController.Ins.MsgBox("Error", e.Message);
                    }
                    );
                // A failed load stops the engine, so Restart and Play ignore it until a ROM is
                // loaded.
                this.Stop();

            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return;
        }

        /// <summary>
        /// Stream layout, which LoadState(BinaryReader) reads back in the same order: three header
        /// strings from Info, savePath, state as a byte, cycle as Int64, frameCounter as UInt32,
        /// then the mem, cartridge, mapper, apu, ppu and cpu sections.
        /// </summary>
        private void SaveState(BinaryWriter writer)
        {
            //head
            writer.Write(Emulator.Ins.Info["title"]);
            writer.Write(Emulator.Ins.Info["sav_signature"]);
            writer.Write(Emulator.Ins.Info["sav_format"]);
            //engine
            writer.Write(this.savePath);
            writer.Write((byte)this.state);
            writer.Write(this.cycle);
            writer.Write(this.frameCounter);
            //mem
            this.mem.SaveState(writer);
            //cart
            this.cartridge.SaveState(writer);
            //mapper
            this.mapper.SaveState(writer);

            this.apu.SaveState(writer);
            this.ppu.SaveState(writer);
            this.cpu.SaveState(writer);
        }

        private void LoadState(BinaryReader reader)
        {
            var title = reader.ReadString();
            var sig = reader.ReadString();
            var fmtVer = reader.ReadString();
            //engine
            this.savePath = reader.ReadString();
            // This state is overridden by LoadState(string), which forces PAUSED and then calls
            // Play.
            this.state = (STATE)reader.ReadByte();
            this.cycle = reader.ReadInt64();
            this.frameCounter = reader.ReadUInt32();
            //mem
            this.mem.LoadState(reader);
            //cartridge
            cartridge.LoadState(reader);
            //mapper
            mapper = Mapper.Create(this);
            // The mapper state is read into a mapper recreated from the just-restored cartridge.
            mapper.LoadState(reader);
            //apu
            this.apu.LoadState(reader);
            //ppu
            this.ppu.LoadState(reader);
            //cpu
            this.cpu.LoadState(reader);
        }
    }
}
