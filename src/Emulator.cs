/*
 * Unity-side front end that owns one Engine and turns scene events and UI callbacks into commands
 * for it. Awake fills the shared Info table and publishes the instance through Ins. Start creates
 * the engine, starts its worker thread, loads the default cartridge and runs a coroutine that
 * begins play after a key press or a timeout. Most public methods only post an Engine.CMD through
 * SetCmd, so the work happens later on the engine thread; focus and pause events call Suspend and
 * Resume directly instead.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace NesEmu
{
    public class Emulator : MonoBehaviour
    {

        public string tempDir;

        private static Emulator ins;
        public Engine engine;
        public Speaker speaker;
        public Video3D video;
        public LightControl lightControl;
        public UIController ui;

        public TextAsset rom;
        public byte offset = 0;
        public int key = 0;

        public GameObject splash;

        /// <summary>
        /// Set in Awake; other components such as CursorManager and Engine read it to reach the
        /// engine and Info.
        /// </summary>
        public static Emulator Ins => ins;
        public Dictionary<string, string> Info { get; set; }

        private void Awake()
        {
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            // The dispatcher is first touched here on the main thread, before Start launches the
            // engine thread that later queues message boxes through it.
            var dispatcher = UnityThreadHelper.Dispatcher;
            UnityEngine.Assertions.Assert.raiseExceptions = true;
            ins = this;
            // Values are read elsewhere by key: sav_ext by Open and SaveState, quick_save for the
            // quick-save file, and title, sav_signature and sav_format as the save-file header.
            Info = new Dictionary<string, string>
            {
                ["version"] = "1.0",
                ["title"] = "2DNes",
                ["author"] = "Valtedor",
                ["sav_format"] = "1",
                ["sav_signature"] = "SaveState",
                ["3dn_format"] = "1",
                ["sav_ext"] = "sav",
                ["3dn_ext"] = "3dn",
                ["bak_ext"] = "bak",
                ["rom_ext"] = "nes",
                ["zipped_rom_ext"] = "zip",
                ["quick_save"] = "quick.sav"
            };

            Crypto.Init(offset, key);

        }

        private void Start()
        {
            engine = new Engine();
            engine.Start();
            splash.SetActive(true);
            // LoadDefault loads the built-in cartridge and resets, which leaves the engine paused
            // until StartGame sends PLAY.
            LoadRom();
            StartCoroutine(StartGame());
        }

        private void DirectStart()
        {
            video.gameObject.SetActive(true);
            splash.SetActive(false);
            Play();
        }

        IEnumerator StartGame()
        {
            var elapse = Time.time;
            // Waits until any key is held or 12 seconds have passed since the coroutine began.
            while (!Input.anyKey && (Time.time - elapse < 12.0F))
            {
                yield return null;
            }
            video.gameObject.SetActive(true);
            splash.SetActive(false);
            yield return null;
            Play();
        }

        private void LoadRom()
        {
            engine.LoadDefault();
        }

        public void GraphicQualityChanged(string value)
        {
        }

        public void ProjectionChanged(int value)
        {
            Camera.main.orthographic = Convert.ToBoolean(value);
        }

        public void LightModeChanged(int value)
        {
            lightControl.LightModeChanged(value);
        }

        public void ToggleScreen()
        {
            Screen.fullScreen = !Screen.fullScreen;
        }

        IEnumerator SetRes()
        {
            Screen.fullScreen = false;
            yield return new WaitForSeconds(0.1f);
            Screen.SetResolution(1024, 768, false);
        }

        public void Open(string path)
        {
            // GetExtension keeps the dot, so Substring(1) drops it, and the length check skips
            // paths with no extension. For example, game.sav becomes a LOADSTATE command and
            // game.nes a LOADROM command; the comparison is case-sensitive, so GAME.SAV is sent as
            // a ROM.
            if (Path.GetExtension(path).Length >= 1 && Path.GetExtension(path).Substring(1) == Info["sav_ext"])
            {
                engine.SetCmd(Engine.CMD.LOADSTATE, path);
            }
            else
            {
                engine.SetCmd(Engine.CMD.LOADROM, path);
            }
        }
        public void Pause()
        {
            engine.SetCmd(Engine.CMD.PAUSE, null);
        }

        public void Play()
        {
            engine.SetCmd(Engine.CMD.PLAY, null);
        }

        public void Quit()
        {
            Application.Quit();
        }

        public void Save3DN()
        {
            engine.SetCmd(Engine.CMD.SAVE3DN, null);
        }
        public void LoadState(string path)
        {
            engine.SetCmd(Engine.CMD.LOADSTATE, path);
        }

        public void SaveState(string path)
        {
            // Forces the save extension, so slot1 becomes slot1.sav and a.txt becomes a.sav.
            path = Path.ChangeExtension(path, Info["sav_ext"]);
            engine.SetCmd(Engine.CMD.SAVESTATE, path);
        }

        public void QuickLoad()
        {
            engine.SetCmd(Engine.CMD.QUICKLOAD, string.Empty);
        }

        public void QuickSave()
        {
            engine.SetCmd(Engine.CMD.QUICKSAVE, string.Empty);
        }

        public void TogglePlayPause()
        {
            // A stopped engine is neither running nor paused, so the toggle does nothing then.
            if (engine.IsRunning)
            {
                engine.SetCmd(Engine.CMD.PAUSE, null);
            }
            else if (engine.IsPaused)
            {
                engine.SetCmd(Engine.CMD.PLAY, null);
            }
        }

        public void SoundEnable(int enable)
        {
            SoundEnable(Convert.ToBoolean(enable));
        }

        public void SoundEnable(bool enable)
        {
            speaker.GetComponent<AudioSource>().volume = enable ? 1F : 0F;
        }

        public void StereoEnable(bool enable)
        {
        }

        public void SetSpeed(float speed)
        {
            engine.SetSpeed(speed);
        }

        public void RunFrame(int count)
        {
            engine.RunFrame(count);
        }

        void OnApplicationFocus(bool hasFocus)
        {
            if (engine != null)
            {
                if (!hasFocus)
                {
                    // Suspend clears pending frame requests under the frame lock; the engine state
                    // itself is not changed.
                    engine.Suspend();
                }
                else
                {
                    engine.Resume();
                }
            }
        }

        void OnApplicationPause(bool pause)
        {
            if (engine != null)
            {
                if (pause)
                {
                    engine.Suspend();
                }
                else
                {
                    engine.Resume();
                }
            }
        }

        void OnApplicationQuit()
        {
            // Stores the fullscreen flag and removes the saved resolution entries before the
            // process ends.
            PlayerPrefs.SetInt("Screenmanager Is Fullscreen mode", 1);
            PlayerPrefs.DeleteKey("Screenmanager Resolution Height");
            PlayerPrefs.DeleteKey("Screenmanager Resolution Width");
            PlayerPrefs.Save();
            this.speaker.enable = false;
            engine.SetCmd(Engine.CMD.QUIT, null);
            // Killing the current process ends everything at once, including the engine worker
            // thread, so nothing after this call runs.
            Process.GetCurrentProcess().Kill();

        }

        public void Reset()
        {
            // RESTART is ignored by the engine while it is stopped.
            engine.SetCmd(Engine.CMD.RESTART, null);
        }
    }
}
