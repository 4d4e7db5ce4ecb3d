/*
 * Watches GameData's flag folders on a background thread and puts new or changed pictures into the
 * game's texture database on the Unity thread. Step runs each frame. It records a heartbeat,
 * starts the watcher or retires it by raising the generation number, and then drains the queue
 * through Use and Put. The watcher walks the folders and compares each picture with its Seen
 * record while holding the seen lock. Once a file has kept its size and time for half a second,
 * Take reads it and queues a Found under gate. GIFs are handed to Moving, which builds their
 * frames over several game frames and cycles them by each frame's delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Keystone;

namespace FlagStudio
{
    /// <summary>
    /// Puts flags that are dropped in GameData into the game while it is running. A thread
    /// reads, decodes and validates the files; whatever changed is put in on the Unity
    /// thread at the next frame, where assigning a texture is allowed. Copies under
    /// PluginData are ignored, as the saved designs are: the game reads every png under
    /// GameData, so a copy there would appear as a flag and save again.
    ///
    /// The thread stops when it finds the switch off or the game has stopped stepping for
    /// ten seconds, so quitting or turning the scene off does not leave it behind.
    /// </summary>
    internal static class Live
    {
        /// <summary>
        /// Guards the found queue and the wrote list, which both the Unity thread and the watcher
        /// touch; the seen records have their own lock.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Filled by the watcher through Take and Give, and emptied in order by Use on the Unity
        /// thread.
        /// </summary>
        static readonly Queue<Found> found = new Queue<Found>();
        /// <summary>
        /// Keyed by full file path, ignoring case. It keeps the last size and write time of every
        /// picture, whether it still waits to be read, and how many reads have failed since it last
        /// changed.
        /// </summary>
        static readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A file must keep the same size and time for this long before it is read: a file last
        /// changed at 12.0 s is read on the first pass at or after 12.5 s.
        /// </summary>
        static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.5);
        static Thread watcher;
        /// <summary>
        /// Each watcher keeps the number it started with and loops only while this still matches,
        /// so raising it makes the running thread finish its pass and leave.
        /// </summary>
        static volatile int generation;
        /// <summary>
        /// Set by Again on the Unity thread and cleared by the watcher. It forces a fresh walk of
        /// the folders, makes every unchanged file wait again, and cuts the sleep short.
        /// </summary>
        static volatile bool again;
        /// <summary>When the game last stepped; the screen runs every frame, so this stops the thread.</summary>
        static long beat;
        static string gameData;
        /// <summary>
        /// Status text for Describe; both fields are set only by Use and Put on the Unity thread.
        /// </summary>
        static string lastChanged = "";
        static string lastFailed = "";
        /// <summary>
        /// Records of files this program wrote. Wrote adds them under gate, and Look moves them
        /// into seen at the start of its next pass.
        /// </summary>
        static readonly List<KeyValuePair<string, Seen>> wrote = new List<KeyValuePair<string, Seen>>();

        /// <summary>
        /// Holds either the bytes of a still, a decoded GIF, or a reason it failed; Put checks
        /// failed first.
        /// </summary>
        sealed class Found { public string url, path; public byte[] bytes; public Gif gif; public string failed; }
        /// <summary>
        /// Waiting means the file should be read once it has settled. Hidden marks a still that
        /// shares its url with a GIF.
        /// </summary>
        sealed class Seen
        {
            public string url;
            public long size;
            public DateTime written;
            public DateTime steadySince;
            public bool waiting, gif, hidden;
            public int tries;
        }
        /// <summary>
        /// A snapshot of one file from a single listing pass; url is the path below GameData with
        /// forward slashes and no extension.
        /// </summary>
        sealed class Listed
        {
            public string path, url;
            public long size;
            public DateTime written;
            public bool gif;
        }

        /// <summary>
        /// The estimated UTC time the game started; on the first pass, pictures written after it
        /// count as new.
        /// </summary>
        static DateTime began;
        /// <summary>
        /// Names of the textures in the database when the watcher first started; built once and
        /// only read afterwards.
        /// </summary>
        static HashSet<string> loaded;
        /// <summary>
        /// Begin does nothing before this time, so a watcher that died is not restarted every
        /// frame.
        /// </summary>
        static float restartAt;

        /// <summary>
        /// The heartbeat is stored before Begin. A thread started while beat was still zero would
        /// see more than ten seconds without a beat and leave at once. With the switch off, raising
        /// the generation lets the thread end on its next check. Use still runs, so results already
        /// queued are put in.
        /// </summary>
        internal static void Step()
        {
            Interlocked.Exchange(ref beat, DateTime.UtcNow.Ticks);
            if (Studio.Watching) Begin();
            else if (watcher != null) { generation++; watcher = null; }
            Use();
        }

        /// <summary>Look for the files again at once; the switch does this when it is turned on.</summary>
        internal static void Again()
        {
            again = true;
            // Again still sets the flag here, so the first watcher started afterwards reads every
            // file once.
            if (!Studio.Watching) Kit.Log("Flag Studio", "not watching the flag folders: turn that on to read them again");
        }

        static void Begin()
        {
            // A thread that has ended, through the heartbeat timeout or an exception, is started
            // again, but only after restartAt.
            if (watcher != null && watcher.IsAlive) return;
            if (Time.realtimeSinceStartup < restartAt) return;
            if (gameData == null)
            {
                gameData = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
                // The trailing separator lets Look test StartsWith and cut the prefix so the
                // relative path has no leading separator.
                if (!gameData.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) gameData += Path.DirectorySeparatorChar;
                // Pictures written before the game started were read by the game itself.
                began = DateTime.UtcNow.AddSeconds(-Time.realtimeSinceStartup);
            }
            if (loaded == null)
            {
                loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Built on the Unity thread from the game's database, which the watcher never
                // touches; Look only reads this set.
                foreach (GameDatabase.TextureInfo tex in GameDatabase.Instance.databaseTexture) if (tex != null && tex.name != null) loaded.Add(tex.name);
            }
            // Ten seconds from a fresh start, so a thread that stopped is not started again at once.
            restartAt = Time.realtimeSinceStartup + 10;
            // Copied into a local so the lambda passes this thread's number and not a later value
            // of generation.
            int mine = ++generation;
            // A background thread does not keep the process alive when the game exits.
            watcher = new Thread(() => Watch(mine)) { IsBackground = true, Name = "Flag Studio", Priority = ThreadPriority.BelowNormal };
            watcher.Start();
        }

        static void Watch(int mine)
        {
            List<string> folders = null;
            DateTime look = DateTime.MinValue;
            try
            {
                while (generation == mine)
                {
                    // The game stops stepping when it quits or the scene is left, so the
                    // thread stops after ten seconds without a beat.
                    DateTime now = DateTime.UtcNow;
                    // Example: a beat 10.2 s old exceeds ten seconds of ticks and ends the loop.
                    if (now.Ticks - Interlocked.Read(ref beat) > TimeSpan.TicksPerSecond * 10) break;
                    bool all = again;
                    // Read and cleared in two steps: an Again that arrives between them is lost,
                    // and the one already read covers it.
                    if (all) again = false;
                    // The folders are looked for again every twenty seconds, or at once when asked.
                    if (folders == null || all || now >= look) { folders = Folders(); look = now.AddSeconds(20); }
                    DateTime settled;
                    // Look runs with the seen records locked for its whole pass.
                    lock (seen) settled = Look(folders, now, all);
                    // The sleep is at most eight slices of 125 ms, about a second. It ends early
                    // when the generation changes, when Again is called, or when the soonest
                    // settling file comes due. With settled 300 ms away, three slices pass. A
                    // settled of MaxValue sleeps the full second.
                    for (int i = 0; i < 8 && generation == mine && !again && DateTime.UtcNow < settled; i++) Thread.Sleep(125);
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception problem)
            {
                // Any other exception ends the thread after logging; Begin starts a new one once
                // restartAt has passed.
                Kit.Log("Flag Studio", "stopped watching the flag folders: " + problem);
            }
        }

        /// <summary>
        /// The folders a flag can be anywhere in - Flags under each pack - apart from
        /// PluginData, where the copies this program keeps are; seeing one of those would
        /// start a reload and write every flag into the save again. The directories stop
        /// at ten levels down into GameData to stop a link making this into a loop.
        /// Walking the tree is done every twenty seconds and kept in between.
        /// </summary>
        static List<string> Folders()
        {
            List<string> list = new List<string>();
            Walk(gameData, 0, list);
            // Stored for Describe, which reads it on the Unity thread.
            folderCount = list.Count;
            return list;
        }

        static void Walk(string folder, int depth, List<string> list)
        {
            string[] children;
            // A directory that cannot be listed is skipped with its whole subtree.
            try { children = Directory.GetDirectories(folder); }
            catch (Exception) { return; }
            foreach (string child in children)
            {
                string name = Path.GetFileName(child);
                // PluginData and everything under it is never listed or descended into.
                if (string.Equals(name, "PluginData", StringComparison.OrdinalIgnoreCase)) continue;
                // A flag folder is listed and still walked, so flag folders inside it count as
                // well.
                if (IsFlagFolder(name)) list.Add(child);
                // Children found at depth 10 are listed but not walked, so flag folders up to
                // eleven levels below GameData are found.
                if (depth < 10) Walk(child, depth + 1, list);
            }
        }

        internal static bool IsFlagFolder(string name)
        {
            // Only these three exact names match, ignoring case.
            return string.Equals(name, "Flags", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "FlagsAgency", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "FlagsOrganization", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The caller passes the extension already lowercased.
        /// </summary>
        static bool IsPicture(string kind) { return kind == ".png" || kind == ".jpg" || kind == ".jpeg"; }

        /// <summary>
        /// Looks for files in GameData that have changed since last time and stores what
        /// the Unity thread needs to put the rest in the database. A file is only used
        /// when its size or time of writing stops changing, because arriving files are
        /// still being written. Returns the next time a file should be looked at.
        /// </summary>
        static DateTime Look(List<string> folders, DateTime now, bool all)
        {
            // MaxValue means no file is still settling.
            DateTime soonest = DateTime.MaxValue;
            // seen is static and outlives each thread, so this is true only on the first pass, or
            // after every known file has gone.
            bool fresh = seen.Count == 0;
            lock (gate)
            {
                // The copies this program writes after loading a flag: the image that is
                // on disk changes, so it is knowledge that can be folded in calmly.
                foreach (KeyValuePair<string, Seen> item in wrote) seen[item.Key] = item.Value;
                wrote.Clear();
            }
            List<Listed> files = new List<Listed>();
            HashSet<string> gifs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folderPath in folders)
            {
                string[] paths;
                try { paths = Directory.GetFiles(folderPath); }
                catch (Exception) { continue; }
                foreach (string file in paths)
                {
                    string kind = Path.GetExtension(file).ToLowerInvariant();
                    bool gif = kind == ".gif";
                    if (!gif && !IsPicture(kind)) continue;
                    FileInfo info = new FileInfo(file);
                    Listed one = new Listed { path = file, gif = gif };
                    // A file that vanished between the listing and this read is skipped.
                    try { one.size = info.Length; one.written = info.LastWriteTimeUtc; }
                    catch (Exception) { continue; }
                    // The url is made by cutting the GameData prefix off, so a file whose path
                    // does not start with it is skipped.
                    if (!file.StartsWith(gameData, StringComparison.OrdinalIgnoreCase)) continue;
                    string relative = file.Substring(gameData.Length).Replace('\\', '/');
                    // Example: GameData/Pack/Flags/Red.png gives the url Pack/Flags/Red.
                    one.url = relative.Substring(0, relative.Length - kind.Length);
                    files.Add(one);
                    if (gif) gifs.Add(one.url);
                }
            }
            fileCount = files.Count;
            HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Listed one in files)
            {
                present.Add(one.path);
                Seen rec;
                if (!seen.TryGetValue(one.path, out rec))
                {
                    rec = new Seen { url = one.url, size = one.size, written = one.written, gif = one.gif, steadySince = now };
                    // A picture whose file arrived after the game listed them is new;
                    // one the game already read when it started is left alone.
                    rec.waiting = !fresh || one.gif || one.written > began || !loaded.Contains(one.url);
                    // Files from the first pass count as settled already, so they are read at once
                    // rather than half a second later.
                    if (fresh) rec.steadySince = DateTime.MinValue;
                    seen[one.path] = rec;
                }
                else if (rec.size != one.size || rec.written != one.written)
                {
                    rec.size = one.size; rec.written = one.written;
                    // A change starts the settling time again and clears the failed reads.
                    rec.steadySince = now; rec.waiting = true; rec.tries = 0;
                }
                else if (all) { rec.waiting = true; rec.tries = 0; }
                if (!one.gif && gifs.Contains(one.url))
                {
                    // A still beside a GIF of the same name is left to the GIF.
                    rec.hidden = true;
                }
                else
                {
                    // A still whose GIF has gone is read at once in place of the GIF.
                    if (rec.hidden) { rec.hidden = false; rec.waiting = true; rec.tries = 0; rec.steadySince = DateTime.MinValue; }
                    // Take returns true when the file is queued or given up, which stops the
                    // waiting. False leaves it waiting, to be tried on a later pass.
                    if (rec.waiting && now - rec.steadySince >= Settle && Take(one, rec)) rec.waiting = false;
                    else if (rec.waiting && rec.steadySince + Settle > now && rec.steadySince + Settle < soonest) soonest = rec.steadySince + Settle;
                }
            }
            // Files that have been taken away are forgotten, so a new one with the same name
            // is the new one. A file still on disk in a folder not walked yet, such as the first
            // flag saved into a new FlagStudio/Flags, keeps the record Wrote gave it.
            if (present.Count < seen.Count)
            {
                List<string> gone = new List<string>();
                foreach (string path in seen.Keys) if (!present.Contains(path) && !File.Exists(path)) gone.Add(path);
                foreach (string path in gone) seen.Remove(path);
            }
            return soonest;
        }

        /// <summary>Reads one file; a picture that is not yet whole is tried again and given up after five tries, an unreadable file after thirty.</summary>
        static bool Take(Listed one, Seen s)
        {
            byte[] bytes;
            // Each failed read counts one try; the thirtieth gives up with a failure for Put to
            // report.
            try { bytes = File.ReadAllBytes(one.path); }
            catch (Exception) { return ++s.tries >= 30 ? Give(one, "could not be read") : false; }
            Found next = new Found { url = one.url, path = one.path };
            if (one.gif)
            {
                // A GIF is decoded here, off the Unity thread, within the Studio size limits; a
                // decoding error travels to Put as the failure text.
                try { next.gif = GifReader.Read(bytes, Studio.Largest, Studio.MostBytes); }
                catch (Exception problem) { next.failed = problem.Message; }
            }
            else if (Whole(bytes)) next.bytes = bytes;
            else return ++s.tries >= 5 ? Give(one, "is not a whole PNG or JPG") : false;
            lock (gate) found.Enqueue(next);
            return true;
        }

        /// <summary>
        /// Returns true so the file stops waiting until it changes again or Again is called.
        /// </summary>
        static bool Give(Listed one, string why)
        {
            lock (gate) found.Enqueue(new Found { url = one.url, path = one.path, failed = why });
            return true;
        }

        /// <summary>
        /// Checks only the signature at the start and the end marker at the end; the image is not
        /// decoded here.
        /// </summary>
        static bool Whole(byte[] b)
        {
            int n = b.Length;
            // A PNG ends with its IEND block, a JPG with its end marker.
            if (n > 20 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71)
                return b[n - 8] == 73 && b[n - 7] == 69 && b[n - 6] == 78 && b[n - 5] == 68;
            if (n > 4 && b[0] == 255 && b[1] == 216)
            {
                // Scans backward from the second-last byte, over at most the last 4096 bytes, so
                // trailing data after the marker is allowed. With n = 10000, indices 9998 down to
                // 5904 are checked.
                for (int i = n - 2; i >= Math.Max(2, n - 4096); i--) if (b[i] == 255 && b[i + 1] == 217) return true;
                return false;
            }
            return false;
        }

        static void Use()
        {
            // Several files arriving at once - the folder copied in - are put in over a few
            // frames.
            float deadline = Time.realtimeSinceStartup + 0.005f;
            // The deadline is tested only after an item, so each call puts in at least one queued
            // result.
            do
            {
                Found one;
                lock (gate)
                {
                    // The queue is locked only to take one item; Put runs outside the lock so the
                    // watcher is never held up.
                    if (found.Count == 0) return;
                    one = found.Dequeue();
                }
                try { Put(one); }
                catch (Exception problem)
                {
                    // A file that no longer reads as an image must not stop the rest of
                    // the queue from being put in.
                    Failed++;
                    lastFailed = one.url + ": " + problem.Message;
                    Kit.Log("Flag Studio", "could not use " + one.path + ": " + problem);
                }
            } while (Time.realtimeSinceStartup <= deadline);
        }

        static void Put(Found one)
        {
            // A failure is counted and reported without touching the database.
            if (one.failed != null)
            {
                Failed++;
                lastFailed = Path.GetFileName(one.path) + " " + one.failed;
                Kit.Log("Flag Studio", one.path + ": " + one.failed);
                return;
            }
            // Looks up the texture already under this url, whether the game loaded it or an
            // earlier pass added it.
            GameDatabase.TextureInfo existing = GameDatabase.Instance.GetTextureInfo(one.url);
            Texture2D shown = existing != null ? existing.texture : null;
            if (one.gif != null)
            {
                // Play may return the existing texture resized or a new one; a new one replaces
                // the texture held by the database entry.
                Texture2D made = Moving.Play(one.url, one.gif, shown);
                if (existing == null) { Add(one, made); Added++; }
                else
                {
                    if (existing.texture != made) existing.texture = made;
                    Reloaded++;
                }
                Kit.Log("Flag Studio", one.url + ": a GIF of " + one.gif.frames.Count + " frames at " + one.gif.width + " by " + one.gif.height
                    + (one.gif.frames.Count != one.gif.fromFrames || one.gif.width != one.gif.fromWidth
                       ? " (from " + one.gif.fromFrames + " at " + one.gif.fromWidth + " by " + one.gif.fromHeight + ")" : "")
                    + (one.gif.cut ? ", the file ending early" : ""));
            }
            else
            {
                // A still that takes a GIF's place stops it playing.
                Moving.Stop(one.url);
                if (shown != null)
                {
                    // The pixels are loaded into the same texture object, so whatever already uses
                    // that texture shows the new picture.
                    if (!Load(shown, one.bytes)) { Failed++; lastFailed = Path.GetFileName(one.path) + " could not be read"; Kit.Log("Flag Studio", one.path + " could not be read as a picture"); return; }
                    Reloaded++;
                }
                else
                {
                    // The 2 by 2 size is replaced by the picture's own size when Load reads the
                    // image.
                    Texture2D made = new Texture2D(2, 2, TextureFormat.ARGB32, true);
                    // The new texture is destroyed when the image cannot be read, so a failed file
                    // leaves nothing behind.
                    if (!Load(made, one.bytes)) { UnityEngine.Object.Destroy(made); Failed++; lastFailed = Path.GetFileName(one.path) + " could not be read"; Kit.Log("Flag Studio", one.path + " could not be read as a picture"); return; }
                    Add(one, made);
                    Added++;
                    shown = made;
                }
                Kit.Log("Flag Studio", one.url + (existing != null ? " changed" : " added") + ", " + shown.width + " by " + shown.height);
            }
            // Reached only after a success; failures return earlier and do not call
            // Designer.FlagsChanged.
            lastChanged = one.url;
            Designer.FlagsChanged();
        }

        internal static bool Load(Texture2D texture, byte[] bytes)
        {
            // Passing false keeps the pixels readable after loading.
            if (!ImageConversion.LoadImage(texture, bytes, false)) return false;
            // Block compression works on 4 by 4 blocks, so only sizes divisible by four are
            // compressed: 256 by 128 is compressed, 250 by 250 is not.
            if (texture.width % 4 == 0 && texture.height % 4 == 0) texture.Compress(true);
            // Applying with true rebuilds the mip levels from the loaded pixels.
            texture.Apply(true);
            return true;
        }

        static void Add(Found one, Texture2D texture) { Add(one.url, one.path, texture); }

        /// <summary>
        /// Puts a texture in the database under the name the definition refers to, the
        /// way it reads flags when the game starts.
        /// </summary>
        internal static void Add(string url, string path, Texture2D texture)
        {
            texture.name = url;
            UrlDir.UrlFile parent = null;
            try
            {
                // The folder part is the url up to its last slash: Pack/Flags/Red gives
                // Pack/Flags. A url with no slash, or one at the start, gets no folder.
                int cut = url.LastIndexOf('/');
                UrlDir folder = cut > 0 ? GameDatabase.Instance.root.GetDirectory(url.Substring(0, cut)) : null;
                if (folder != null) parent = new UrlDir.UrlFile(folder, new FileInfo(path));
            }
            catch (Exception) { }
            GameDatabase.TextureInfo info = new GameDatabase.TextureInfo(parent, texture, false, true, false) { name = url };
            // Each call adds a new entry; Put calls this only when no texture was found under the
            // url.
            GameDatabase.Instance.databaseTexture.Add(info);
        }

        /// <summary>
        /// Remembers a file this program wrote, so the image it leaves on disk after a
        /// save is not read back as though the maker had put it there. The record is
        /// folded in by the watching thread the next time it looks.
        /// </summary>
        internal static void Wrote(string path, string url)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // The record is not waiting, so the file is read again only once its size or time
                // differ from these.
                lock (gate) wrote.Add(new KeyValuePair<string, Seen>(path, new Seen { url = url, size = info.Length, written = info.LastWriteTimeUtc, steadySince = DateTime.MinValue }));
            }
            catch (Exception) { }
        }

        internal static string GameData
        {
            get
            {
                // The same setup as in Begin, so either one can run first.
                if (gameData == null)
                {
                    gameData = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
                    if (!gameData.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) gameData += Path.DirectorySeparatorChar;
                    began = DateTime.UtcNow.AddSeconds(-Time.realtimeSinceStartup);
                }
                return gameData;
            }
        }

        internal static string Describe()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            if (!Studio.Watching) s.Append("Not watching the flag folders.");
            else if (folderCount == 0) s.Append("Looking for the flag folders…");
            else s.Append("Watching ").Append(folderCount).Append(folderCount == 1 ? " flag folder (" : " flag folders (").Append(fileCount).Append(fileCount == 1 ? " picture)." : " pictures).");
            // The counts cover every file put in since the game started, across all watcher
            // threads.
            if (Reloaded + Added > 0) s.Append(" Since the game started: ").Append(Reloaded).Append(" changed, ").Append(Added).Append(" new. The last: ").Append(lastChanged).Append('.');
            // The failure line uses Unity rich-text colour tags.
            if (Failed > 0) s.Append("\n<color=#ffb060>").Append(Failed == 1 ? "One file" : Failed + " files").Append(" could not be used, the last: ").Append(lastFailed).Append(".</color>");
            return s.ToString();
        }
        /// <summary>
        /// Changed only by Use and Put, on the Unity thread.
        /// </summary>
        internal static int Reloaded, Added, Failed;
        static volatile int folderCount;
        static volatile int fileCount;
    }

    /// <summary>
    /// A dropped GIF played in the game. Its frames are built as textures a few at a time
    /// and copied into the shown texture as they come due; where copying textures is not
    /// supported, each frame's data is loaded into the shown texture instead.
    /// </summary>
    internal static class Moving
    {
        /// <summary>
        /// Each entry tracks how far the GIF's textures are built and where playback stands. When
        /// copying is used, each raw entry is cleared as its frame is built. Otherwise the raw data
        /// stays and Show loads from it. made counts the frames handled, and at is the frame in
        /// view.
        /// </summary>
        sealed class Flag
        {
            public string url;
            public Texture2D shown;
            public Texture2D[] frames;      // built frames
            public List<byte[]> raw;        // the frames not built yet, as raw texture data
            public int[] delays;            // milliseconds
            public int total;
            public int made;
            public int at;
            public float into;              // milliseconds into the loop
            public long bytes;
        }

        /// <summary>
        /// byUrl and flags hold the same Flag objects, one for lookup and one for ordered stepping.
        /// Play and Stop keep them in step.
        /// </summary>
        static readonly Dictionary<string, Flag> byUrl = new Dictionary<string, Flag>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Flag> flags = new List<Flag>();
        static int copies;      // 0 not asked, 1 can, -1 cannot

        internal static int Count { get { return flags.Count; } }

        static bool Copies
        {
            get
            {
                // Asked of the system once; the Basic bit is enough for whole-texture copies.
                if (copies == 0) copies = (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) != 0 ? 1 : -1;
                return copies > 0;
            }
        }

        /// <summary>
        /// Puts up a gif's first frame and begins playing it; returns the texture to put in
        /// the database, which may be the one that was there before, resized to the gif.
        /// </summary>
        internal static Texture2D Play(string url, Gif gif, Texture2D existing)
        {
            // Stopping first destroys the frames of any GIF already playing under this url and
            // keeps it from being stepped twice.
            Stop(url);
            Texture2D shown = existing;
            bool resized = false;
            if (shown != null)
            {
                // Resizing keeps the same texture object, so the database entry still points at
                // it. If resizing fails or throws, a new texture is made and Put swaps it in.
                try { resized = shown.Resize(gif.width, gif.height, TextureFormat.RGBA32, true); }
                catch (Exception) { resized = false; }
            }
            if (!resized)
            {
                shown = new Texture2D(gif.width, gif.height, TextureFormat.RGBA32, true) { name = url };
            }
            shown.LoadRawTextureData(gif.frames[0]);
            shown.Apply(false, false);
            // raw is the GIF's own frame list, so clearing its entries in Step frees the decoded
            // data.
            Flag flag = new Flag { url = url, shown = shown, frames = new Texture2D[gif.frames.Count], raw = gif.frames, delays = gif.delays.ToArray(), bytes = gif.Bytes };
            // The loop length: delays of 100, 50 and 50 give 200 ms.
            foreach (int delay in flag.delays) flag.total += delay;
            byUrl[url] = flag;
            flags.Add(flag);
            return shown;
        }

        internal static void Stop(string url)
        {
            Flag flag;
            if (!byUrl.TryGetValue(url, out flag)) return;
            byUrl.Remove(url);
            flags.Remove(flag);
            // Only the built frames are destroyed. The shown texture stays, because the database
            // may still hold it.
            foreach (Texture2D frame in flag.frames) if (frame != null) UnityEngine.Object.Destroy(frame);
        }

        internal static bool Plays(string url) { return byUrl.ContainsKey(url); }

        internal static void Step()
        {
            if (flags.Count == 0) return;
            // Frames are built a few milliseconds at a time, so a GIF with hundreds of
            // frames takes several frames of the game to be ready.
            float until = Time.realtimeSinceStartup + 0.003f;
            for (int f = 0; f < flags.Count; f++)
            {
                Flag flag = flags[f];
                // A shown texture that has been destroyed ends the GIF; f steps back because Stop
                // removed this entry from flags.
                if (flag.shown == null) { Stop(flag.url); f--; continue; }
                // One 3 ms budget is shared by all GIFs, so the earlier ones in the list are built
                // first.
                while (flag.made < flag.frames.Length && Time.realtimeSinceStartup < until)
                {
                    if (Copies)
                    {
                        Texture2D frame = new Texture2D(flag.shown.width, flag.shown.height, TextureFormat.RGBA32, true) { name = flag.url + " " + flag.made };
                        frame.LoadRawTextureData(flag.raw[flag.made]);
                        // Passing true makes the frame non-readable, freeing its CPU-side copy.
                        frame.Apply(false, true);
                        flag.frames[flag.made] = frame;
                        flag.raw[flag.made] = null;
                    }
                    flag.made++;
                }
            }
            // With the game paused there is nothing to step; the frame in view stays until
            // playing resumes.
            bool play = Studio.Playing;
            if (play && Time.timeScale <= 0) return;
            // The elapsed time in milliseconds: a 16.7 ms frame at a Speed of 2 steps 33.4 ms.
            float step = Time.unscaledDeltaTime * 1000f * Studio.Speed;
            for (int f = 0; f < flags.Count; f++)
            {
                Flag flag = flags[f];
                // A GIF is played only once every frame is built, and only if it has at least two
                // frames and a positive total delay.
                if (flag.made < flag.frames.Length || flag.frames.Length < 2 || flag.total < 1) continue;
                // With playing turned off, each GIF rests on its first frame.
                if (!play) { if (flag.at != 0) Show(flag, 0); flag.into = 0; continue; }
                flag.into += step;
                // The remainder drops whole loops, so a long frame gap does not step through them
                // one by one.
                if (flag.into >= flag.total) flag.into %= flag.total;
                int before = flag.at;
                // Delays of 100 and 50 with into at 120 move from frame 0 to frame 1, leaving 20
                // ms into it.
                while (flag.into >= flag.delays[flag.at]) { flag.into -= flag.delays[flag.at]; flag.at = (flag.at + 1) % flag.delays.Length; }
                if (flag.at != before) Show(flag, flag.at);
            }
        }

        static void Show(Flag flag, int i)
        {
            flag.at = i;
            if (Copies)
            {
                // Frames that have not been built are skipped; Step only calls this once all are
                // built.
                if (flag.frames[i] != null) Graphics.CopyTexture(flag.frames[i], flag.shown);
            }
            else if (flag.raw[i] != null)
            {
                // Without copying, the frame's data is loaded into the shown texture.
                flag.shown.LoadRawTextureData(flag.raw[i]);
                flag.shown.Apply(false, false);
            }
        }

        internal static string Describe()
        {
            if (flags.Count == 0) return "";
            long bytes = 0;
            int frames = 0;
            foreach (Flag flag in flags) { bytes += flag.bytes; frames += flag.frames.Length; }
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(flags.Count == 1 ? "1 flag moving: " : flags.Count + " flags moving: ");
            for (int i = 0; i < flags.Count && i < 6; i++) s.Append(i > 0 ? ", " : "").Append(flags[i].url);
            if (flags.Count > 6) s.Append(", …");
            // Bytes are shown in whole megabytes: 3145728 bytes reads as 3.
            s.Append(". ").Append(frames).Append(" frames, ").Append((bytes / 1048576.0).ToString("F0")).Append(" MB on the graphics card.");
            return s.ToString();
        }
    }
}
