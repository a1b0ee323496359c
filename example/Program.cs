// The start: builds the scene that Unity would load, runs the player loop at 60 frames a second and
// takes one command a line from standard input, printing a status line after each.
using System;
using System.IO;
using System.Linq;
using NesEmu;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A missing assets/default.nes throws inside Build, before the try in the loop, so the program
/// stops instead of printing an error line.
/// </summary>
public static class Program
{
    /// <summary>
    /// Creates each object the emulator's fields refer to and loads the cart bytes from
    /// assets/default.nes under the app's base directory into a TextAsset. It then advances one
    /// frame with Player.Frame before returning the emulator.
    /// </summary>
    public static Emulator Build()
    {
        var emulator = new GameObject("Emulator").AddComponent<Emulator>();
        emulator.rom = new TextAsset { bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "assets/default.nes")) };
        emulator.splash = new GameObject("Splash");
        var video = new GameObject("Video", false);
        video.AddComponent<Renderer>();
        emulator.video = video.AddComponent<Video3D>();
        var speaker = new GameObject("Speaker");
        speaker.AddComponent<AudioSource>();
        emulator.speaker = speaker.AddComponent<Speaker>();
        emulator.lightControl = new GameObject("Lights").AddComponent<LightControl>();
        emulator.lightControl.lights = new[] { new GameObject("Light 0"), new GameObject("Light 1", false) };
        emulator.ui = new GameObject("UI").AddComponent<UIController>();
        emulator.ui.msgBox = new GameObject("MsgBox", false);
        emulator.ui.msgTitle = new GameObject("Title").AddComponent<Text>();
        emulator.ui.msgText = new GameObject("Text").AddComponent<Text>();
        // Status reads Camera.main.orthographic, so a camera has to exist.
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("Cursor").AddComponent<CursorManager>().panelTrigger = new GameObject("Panel");
        Player.Frame();
        return emulator;
    }

    /// <summary>
    /// Builds one line from the engine state, the frame counter, the cursor, fullscreen and
    /// projection flags, and the index of the first active light, which FindIndex gives as -1 when
    /// none is active. The message title and text are added only while the message box is active.
    /// </summary>
    static string Status(Emulator emulator)
    {
        var ui = emulator.ui;
        return $"{emulator.engine.state} frame={emulator.engine.frameCounter} cursor={(Cursor.visible ? "shown" : "hidden")} " +
            $"fullscreen={Screen.fullScreen} orthographic={Camera.main.orthographic} " +
            $"light={Array.FindIndex(emulator.lightControl.lights, l => l.activeSelf)}" +
            (ui.msgBox.activeSelf ? $" msg={ui.msgTitle.text}: {ui.msgText.text}" : "");
    }

    /// <summary>
    /// A count of zero or less runs no frames.
    /// </summary>
    static void Frames(int count)
    {
        while (count-- > 0) Player.Frame();
    }

    public static void Main()
    {
        var emulator = Build();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only the first space splits, so arg keeps the rest of the line whole, such as a file
            // path for shot or wav. args splits it again on every space: "key X 30" gives words
            // [key, X 30] and args [X, 30].
            var words = line.Trim().Split(' ', 2);
            var arg = words.Length > 1 ? words[1] : "";
            var args = arg.Split(' ');
            // Parse, index, file and reflection errors all land in the catch, and the status line
            // is printed either way, so one bad line does not stop the loop.
            try
            {
                switch (words[0])
                {
                    case "wait": Frames(int.Parse(arg)); break;
                    // Holds the named key for args[1] frames, then releases it. The name must
                    // match a KeyCode member exactly, such as Return.
                    case "key":
                        var key = Enum.Parse<KeyCode>(args[0]);
                        Input.held.Add(key);
                        Frames(int.Parse(args[1]));
                        Input.held.Remove(key);
                        break;
                    // Moves the pointer, then runs one frame so the new position is seen.
                    case "mouse":
                        (Input.mousePosition.x, Input.mousePosition.y) = (float.Parse(args[0]), float.Parse(args[1]));
                        Frames(1);
                        break;
                    // Binary PPM: a P6 header for 256x240 with 255 levels, then the red, green and
                    // blue bytes of each Color32 in GetPixels32 order, with alpha dropped.
                    case "shot":
                        var pixels = emulator.video.GetComponent<Renderer>().material.mainTexture.GetPixels32();
                        File.WriteAllBytes(arg, "P6 256 240 255\n".Select(c => (byte)c).Concat(pixels.SelectMany(c => new[] { c.r, c.g, c.b })).ToArray());
                        break;
                    case "wav":
                        var played = emulator.speaker.GetComponent<AudioSource>().played;
                        using (var writer = new BinaryWriter(File.Create(arg)))
                        {
                            writer.Write("RIFF".ToCharArray());
                            // The RIFF size is the 36 header bytes that follow this field plus two
                            // bytes per sample.
                            writer.Write(36 + played.Count * 2);
                            writer.Write("WAVEfmt ".ToCharArray());
                            // The fmt chunk is written as little-endian ints. Size 16; 0x20001
                            // packs PCM format 1 with 2 channels; 44100 Hz; 44100*4 bytes a
                            // second; and 0x100004 packs a 4-byte block with 16 bits per sample.
                            Array.ForEach(new[] { 16, 0x20001, 44100, 44100 * 4, 0x100004 }, writer.Write);
                            writer.Write("data".ToCharArray());
                            writer.Write(played.Count * 2);
                            // Each sample is clamped to -1..1, scaled, and the cast cuts toward
                            // zero, so 0.5 gives 16383.
                            played.ForEach(s => writer.Write((short)(Math.Clamp(s, -1F, 1F) * 32767)));
                        }
                        break;
                    default:
                        // Any other word calls the first public Emulator method with exactly that
                        // name. It takes one parameter when an argument follows and none
                        // otherwise. With no match, First throws and the line reports an error.
                        var method = typeof(Emulator).GetMethods().First(m => m.Name == words[0] && m.GetParameters().Length == (arg == "" ? 0 : 1));
                        // Convert.ChangeType turns the argument text into the parameter's type, so
                        // "3" becomes 3 for an int.
                        method.Invoke(emulator, method.GetParameters().Select(p => Convert.ChangeType(arg, p.ParameterType)).ToArray());
                        Frames(1);
                        break;
                }
            }
            catch (Exception e)
            {
                // Invoke wraps an exception thrown inside the called method, so the inner message
                // is printed rather than the wrapper's.
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
            Console.WriteLine(Status(emulator));
        }
        // Reached when standard input ends.
        Application.Quit();
    }
}
