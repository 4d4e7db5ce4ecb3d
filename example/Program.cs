/*
 * The start: a short program that plays the game's part. It takes the game's folder, loads the
 * game's pictures, makes the mod's addons as the game does and enters the space centre, then runs
 * frames, about 60 a second, and between them takes typed commands, one a line, so that a file of
 * commands can be piped in. A line that is no command of its own goes to the mod's test console.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using FlagStudio;
using UnityEngine;

static class Program
{
    const string Help = "wait SECONDS | scene NAME | page | click TEXT | slide LABEL VALUE | type NAME TEXT | key KEYCODE | drag X1 Y1 X2 Y2 | lock NAME | unlock NAME | quit | anything else goes to Studio.Probe";

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("dotnet run --project example -- GAMEFOLDER"); return 2; }
        string root = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(Path.Combine(root, "GameData"));
        KSPUtil.ApplicationRootPath = root;
        GameDatabase.Load();
        AddonLoader.Start(typeof(Studio).Assembly);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        Console.WriteLine("the game is at " + root + "; " + Help);

        // Lines are read on their own thread, so frames go on while nothing is typed.
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (true)
        {
            string line;
            // One frame at a time until a line comes: about 60 frames a second.
            if (!lines.TryTake(out line, 16))
            {
                if (lines.IsCompleted) return 0;
                Frames.Run();
                continue;
            }
            if (!Command(line.Trim())) return 0;
        }
    }

    static void Frame(int count)
    {
        for (int i = 0; i < count; i++) { Frames.Run(); Thread.Sleep(16); }
    }

    /// <summary>Carries out one line, then runs at least one frame; false to end the program.</summary>
    static bool Command(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 2);
        string verb = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1].Trim() : "";
        switch (verb)
        {
            case "":
                break;
            case "quit":
                return false;
            case "wait":
                float seconds;
                float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                Frame(Math.Max(1, (int)(seconds * 60)));
                return true;
            case "scene":
                GameScenes scene;
                if (!Enum.TryParse(rest.ToUpperInvariant(), out scene)) { Console.WriteLine("no scene " + rest); break; }
                HighLogic.LoadScene(scene);
                Console.WriteLine("in " + scene);
                break;
            case "page":
                Console.WriteLine(Keystone.Kit.Page("Flag Studio") ? "the mod's page is open:\n" + Keystone.Kit.Find("Flag Studio") : "the mod's page is closed");
                break;
            case "click":
            case "slide":
            case "type":
            {
                // A slide's value is its last word, so a label may hold spaces; a field's name is
                // its first word.
                string text = rest, value = null;
                int cut = verb == "slide" ? rest.LastIndexOf(' ') : verb == "type" ? rest.IndexOf(' ') : -1;
                if (verb != "click" && cut < 0) { Console.WriteLine(verb == "slide" ? "slide LABEL VALUE" : "type NAME TEXT"); break; }
                if (cut >= 0) { text = rest.Substring(0, cut); value = rest.Substring(cut + 1); }
                GUI.Queue(text, value);
                Frame(1);
                if (GUI.Unused) Console.WriteLine("nothing to " + verb + ": " + text);
                return true;
            }
            case "key":
                KeyCode key;
                if (!Enum.TryParse(rest, true, out key)) { Console.WriteLine("no key " + rest); break; }
                Input.Press(key);
                break;
            case "drag":
            {
                // Four numbers, in screen pixels from the top left; the press, the drag and the
                // release take a frame each.
                string[] at = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                float[] p = new float[4];
                bool read = at.Length == 4;
                for (int i = 0; read && i < 4; i++) read = float.TryParse(at[i], NumberStyles.Float, CultureInfo.InvariantCulture, out p[i]);
                if (!read) { Console.WriteLine("drag X1 Y1 X2 Y2"); break; }
                Input.Drag(new Vector2(p[0], p[1]), new Vector2(p[2], p[3]));
                Frame(3);
                return true;
            }
            // The game's flag browser holds its own lock while it is open.
            case "lock":
                if (rest == "FlagBrowser") FlagBrowser.Open();
                else InputLockManager.SetControlLock(ControlTypes.All, rest);
                break;
            case "unlock":
                if (rest == "FlagBrowser") FlagBrowser.Close();
                else InputLockManager.RemoveControlLock(rest);
                break;
            default:
                Console.WriteLine(Studio.Probe(line));
                break;
        }
        Frame(1);
        return true;
    }
}
