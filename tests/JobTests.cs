/*
 * Drives a whole Emulator from Program.Build through the stub player loop, with xUnit building a
 * new instance, and so a new Emulator, for each test. Keys go into Input.held, each Player.Frame
 * runs one round of Start, Update, coroutines and audio, and Until repeats frames until a
 * condition holds. Tests then check engine state, RAM, the message box, the texture and the played
 * samples. Dispose sends QUIT and deactivates every GameObject added since this instance was
 * built, so their Update stops running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace NesEmu.Tests
{
    public class JobTests : IDisposable
    {
        const string Counter = "E6004C0080";
        /// <summary>
        /// Reading the dispatcher before first is counted creates its shared hidden object, once
        /// per process, below that index, so Dispose never deactivates it and later tests keep
        /// their dispatch queue running.
        /// </summary>
        readonly object dispatcher = UnityThreadHelper.Dispatcher;
        readonly int first = Player.objects.Count;
        readonly Emulator emulator = Program.Build();
        Engine engine => emulator.engine;
        UIController ui => emulator.ui;

        public void Dispose()
        {
            engine.SetCmd(Engine.CMD.QUIT, null);
            Player.objects.Skip(first).ToList().ForEach(o => o.SetActive(false));
        }

        static void Until(Func<bool> done)
        {
            // Stops after 900 frames, and the assert then fails, so a condition that never comes
            // true ends the test instead of hanging it.
            for (int i = 0; i < 900 && !done(); i++) Player.Frame();
            Assert.True(done());
        }

        static void Hold(KeyCode key, Func<bool> done)
        {
            Input.held.Add(key);
            Until(done);
            Input.held.Clear();
        }

        string Open(string code, string name = "cart.nes") => Run(Carts.Save(Carts.Nrom(code), name));

        string Run(string path)
        {
            // Holding Return until the engine leaves pause gets past the splash on a fresh
            // emulator; if the engine already runs, Until returns at once without a frame.
            Hold(KeyCode.Return, () => !engine.IsPaused);
            emulator.Open(path);
            Until(() => engine.cartridge.romPath == path && engine.IsRunning);
            return path;
        }

        void Error(Action action, string message, bool stop = true)
        {
            // Hiding the box first keeps a message left from an earlier failure from satisfying
            // the wait.
            ui.msgBox.SetActive(false);
            action();
            // The stop flag says whether the failure should leave the engine stopped: bad carts
            // pass true, while failed quick loads and saves pass false.
            Until(() => engine.IsStopped == stop && ui.msgBox.activeSelf);
            Assert.Equal("Error", ui.msgTitle.text);
            Assert.Contains(message, ui.msgText.text);
        }

        void Paused(byte value)
        {
            emulator.Pause();
            Until(() => engine.IsPaused);
            // RAM $10 gets a marker value while paused, which a later load must bring back.
            engine.mem.ram[0x10] = value;
        }

        [Fact]
        public void StartShowsSplashUntilAKeyThenRuns()
        {
            Assert.True(engine.IsPaused && emulator.splash.activeSelf);
            Hold(KeyCode.Return, () => engine.frameCounter > 2);
            Assert.True(engine.IsRunning && !emulator.splash.activeSelf);
        }

        [Fact]
        public void FramesShowThePictureAndPlayTheSound()
        {
            // Backdrop $16 (red), then a constant-volume pulse tone.
            Open("A93F8D0620A9008D0620A9168D0720A9008D06208D0620A9018D1540A9BF8D0040A9FD8D0240A9008D03404C2B80");
            var audio = emulator.speaker.GetComponent<AudioSource>();
            // 1470 samples is one frame's stereo buffer when targetFrameRate is 60 (44100 / 60 *
            // 2), so the wait ends on a frame that carried sound.
            Until(() => engine.frameCounter > 10 && audio.played.TakeLast(1470).Any(s => s != 0));
            // Index 256 * 120 is column 0 of row 120, and red more than twice green and blue is
            // how the backdrop is recognised.
            var pixel = emulator.video.GetComponent<Renderer>().material.mainTexture.GetPixels32()[256 * 120];
            Assert.True(pixel.r > 2 * pixel.g && pixel.r > 2 * pixel.b);
            emulator.SoundEnable(0);
            int count = audio.played.Count;
            Until(() => audio.played.Count > count + 1470);
            // After SoundEnable(0), every sample played past count, more than a frame's worth,
            // must be zero.
            Assert.All(audio.played.Skip(count), s => Assert.Equal(0F, s));
        }

        [Fact]
        public void OpenRunsACartAndRefusesABadFile()
        {
            Open(Counter, "counter.nes");
            Assert.EndsWith("counter.nes", engine.cartridge.romPath);
            // Setting flags6 to 0x10 puts 1 in the iNES mapper low nibble.
            Error(() => emulator.Open(Carts.Save(Carts.Nrom(Counter, 0x10))), "Mapper 1");
            // A good cart runs between failures, so the next refusal is the one that stops the
            // engine.
            Open(Counter);
            Error(() => emulator.Open(Carts.Save(new byte[99])), "iNES");
        }

        [Fact]
        public void PausePlayToggleAndReset()
        {
            Open(Counter);
            Paused(0);
            var count = engine.frameCounter;
            Player.Frame();
            Assert.Equal(count, engine.frameCounter);
            emulator.TogglePlayPause();
            Until(() => engine.frameCounter > count + 20);
            emulator.TogglePlayPause();
            Until(() => engine.IsPaused);
            emulator.Play();
            Until(() => engine.IsRunning);
            emulator.Reset();
            // frameCounter had passed count + 20, so falling below count + 10 shows that Reset
            // started the count again.
            Until(() => engine.frameCounter < count + 10 && engine.IsRunning);
        }

        [Fact]
        public void SaveAndQuickStatesLoadBack()
        {
            var state = Path.ChangeExtension(Open(Counter, "counter.nes"), "sav");
            Paused(0x55);
            emulator.SaveState(Path.ChangeExtension(state, "dat"));
            // SaveState is handed a .dat name, yet the wait is for the .sav beside the cart and
            // for the engine to run again.
            Until(() => File.Exists(state) && engine.IsRunning);
            Paused(0);
            emulator.LoadState(state);
            Until(() => engine.IsRunning && engine.mem.ram[0x10] == 0x55);
            Open("4C0080", "other.nes");
            emulator.Open(state);
            Until(() => engine.cartridge.romPath == state && engine.IsRunning);
            // No quick save exists yet, so QuickLoad fails without stopping the engine.
            Error(() => emulator.QuickLoad(), "quick.sav not found", false);
            // The .sav is a file, so a path below it can't be written; the empty message matches
            // any text.
            Error(() => emulator.SaveState(state + "/x"), "", false);
            Paused(0x66);
            emulator.QuickSave();
            Until(() => engine.IsRunning);
            Paused(0);
            emulator.QuickLoad();
            Until(() => engine.IsRunning && engine.mem.ram[0x10] == 0x66);
            Error(() => emulator.Open(Carts.Save(new byte[] { 9, 9 }, "bad.sav")), "");
        }

        [Fact]
        public void BatteryRamIsReadFromTheSaveFile()
        {
            // LDA $6005; STA $00; JMP $8000
            var path = Carts.Save(Carts.Nrom("AD056085004C0080", 0x02), "game.nes");
            // Setting flags6 to 0x02 sets the iNES battery bit, so the 8 KiB .sav of 0x77 bytes
            // beside the cart should show up at $6005.
            File.WriteAllBytes(Path.ChangeExtension(path, "sav"), Enumerable.Repeat((byte)0x77, 8192).ToArray());
            Run(path);
            Until(() => engine.mem.ram[0] == 0x77);
        }

        [Fact]
        public void ControllerKeysReachPort4016()
        {
            // Strobe $4016, then store the first bit (A) in $00.
            Open("A9018D1640A9008D1640AD164085004C0080");
            Assert.Equal(0, engine.mem.ram[0]);
            // X is the key read as the first (A) bit.
            Hold(KeyCode.X, () => engine.mem.ram[0] == 1);
        }

        [Fact]
        public void CursorHidesAfterStillFramesAndShowsOnMove()
        {
            Hold(KeyCode.Return, () => engine.IsRunning);
            // The cursor hides after enough frames without mouse movement, and a one-pixel move
            // shows it again on the next frame.
            Until(() => !Cursor.visible);
            Input.mousePosition.x++;
            Player.Frame();
            Assert.True(Cursor.visible);
        }

        [Fact]
        public void ViewSettingsChange()
        {
            var full = Screen.fullScreen;
            emulator.ProjectionChanged(1);
            emulator.LightModeChanged(1);
            emulator.ToggleScreen();
            Assert.True(Camera.main.orthographic && Screen.fullScreen != full && emulator.lightControl.lights[1].activeSelf && !emulator.lightControl.lights[0].activeSelf);
        }

        [Fact]
        public void RunFrameQueuesOneFrame()
        {
            emulator.RunFrame(5);
            Assert.Equal(1, engine.frameToRun);
        }

        [Fact]
        public void QuitEndsTheProcess()
        {
            engine.Quit();
            Thread.Sleep(500);
            emulator.Play();
            Thread.Sleep(500);
            // After Quit, Play no longer takes the engine out of pause.
            Assert.True(engine.IsPaused);
            using var process = Process.Start(new ProcessStartInfo("dotnet", "NesEmu.dll") { RedirectStandardInput = true });
            process.StandardInput.WriteLine("Quit");
            Assert.True(process.WaitForExit(20000));
            Assert.Equal(137, process.ExitCode);
        }
    }
}
