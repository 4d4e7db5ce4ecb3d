/*
 * Edits a flag design in an IMGUI window, repaints a live preview off the main thread, and saves
 * the finished flag as a PNG that the game loads and applies. Step runs every frame: it sets the
 * click shield and the input locks, and it starts or collects one background paint. Draw lays the
 * window out through Window, which takes what the right-hand side shows at the layout pass and
 * keeps an undo copy before clicks and keys. Window then runs the changes that Later queued once
 * drawing is done. Closing or leaving the scene writes the design to _working.cfg, and Show reads
 * it back.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Text;
using UnityEngine;

namespace FlagStudio
{
    // The window for making a flag.
    //
    // On the left the design, under a preview of the finished flag, and its
    // layers. On the right what the chosen layer is made of: where it is, how
    // big, what it is, and what its colours are, with a palette under them.
    internal static class Designer
    {
        /// <summary>
        /// The id GUILayout.Window uses to recognise this window from frame to frame, so it must
        /// stay the same and differ from the ids of other windows.
        /// </summary>
        const int WindowId = 0x46535444;
        // The frame, at its size at 100%.
        const float Wide = 960f, High = 656f, PreviewW = 512f, PreviewH = 320f;
        /// <summary>
        /// Width of the right-hand column; the left column is PreviewW wide, with 10 points between
        /// the two, and both fit inside Wide.
        /// </summary>
        const float RightW = 410f;
        /// <summary>
        /// Names of the two input locks. Step sets the hover lock while the pointer is over the
        /// window and the typing lock while a field has the keys; it changes each only when its
        /// state changes, and Unlock removes both.
        /// </summary>
        const string HoverLock = "FlagStudio_pointer", TypingLock = "FlagStudio_typing";
        // The prefix of the names of the fields that are typed into: while one of
        // them has the focus, the keys are kept from the game.
        const string Typed = "flagstudio:";

        static bool open;
        /// <summary>
        /// A negative x means the window has not been placed yet. Show then takes the kept
        /// position, Draw centres the window if x is still negative, and Close keeps a position
        /// only once x is zero or more.
        /// </summary>
        static Rect window = new Rect(-1f, -1f, Wide, High);
        /// <summary>
        /// Null until the first Show, which loads the working copy or a new design made from start
        /// 3.
        /// </summary>
        static Design design;
        /// <summary>
        /// Index into design.layers, or -1 for none; every use checks it against the current count,
        /// because a removal or an undo can leave it out of range.
        /// </summary>
        static int selected = -1;
        static int colourOf;             // 0, 1, 2 or 3 - first, second, third colour, outline
        /// <summary>
        /// Scroll positions of the scroll views; shownFontsAt is fontsAt as taken at the layout
        /// pass, so the font rows laid out and the rows drawn are the same ones.
        /// </summary>
        static Vector2 layersAt, settingsAt, designsAt, fontsAt, picturesAt, shownFontsAt;
        /// <summary>
        /// Height of a font row in points, also used for the visibility toggles and the colour tab
        /// swatches; Fonts adds the button margin to it to get the spacing between rows.
        /// </summary>
        const float FontRow = 22f;
        /// <summary>
        /// The installed fonts that match fontsFor; Fonts makes the list again only when the filter
        /// taken at layout is different from fontsFor.
        /// </summary>
        static List<string> fontsShown;
        static string fontsFor;

        /// <summary>
        /// Which panel the right-hand column shows; the preview outlines the chosen layer only in
        /// Layer.
        /// </summary>
        enum View { Layer, Open, Fonts, Pictures }
        static View view = View.Layer;
        // When a picture is wanted for the flag itself rather than a layer of one.
        static bool startFromFlag;
        /// <summary>
        /// Earlier copies of the design, newest last; Remember adds at the end, Undo takes from the
        /// end, and there are never more than 80.
        /// </summary>
        static readonly List<Design> undo = new List<Design>();
        /// <summary>
        /// What is typed into the font finder; Fonts filters by shownFilter, the copy taken at
        /// layout, so a keystroke changes the list from the next layout pass on.
        /// </summary>
        static string fontFilter = "";

        // What the right-hand side is laid out for, taken at the layout pass, so
        // that a control that changes it does not change which controls there are
        // between the layout and the drawing.
        static Kind shownKind;
        static Form shownForm;
        static Colouring shownPaint;
        static bool shownLine, shownThree;
        /// <summary>
        /// The view taken at layout. Window switches on this and not on view, so a view queued
        /// through Later appears from the next layout pass, and layout and repaint see the same
        /// controls.
        /// </summary>
        static View shownView;

        /// <summary>
        /// The message for the bottom line; it replaces the usage hint until the unscaled time in
        /// sayUntil.
        /// </summary>
        static string said = "";
        static float sayUntil;

        /// <summary>
        /// The preview is sized by Upload to match each paint; the checker and white textures are
        /// made the first time Preview or Outline needs them and are kept while the window is
        /// closed.
        /// </summary>
        static Texture2D preview, checker, white;
        static Painting painting;       // being made, off the frame
        static string painted;          // what the preview currently shows
        static bool typing;             // a field is being typed into, so the keys are not the game's
        internal static bool Open { get { return open; } }

        /// <summary>
        /// Pointer position at the last drag event; each drag moves the layer by the difference
        /// since then.
        /// </summary>
        static Vector2 dragLast;
        /// <summary>
        /// The design whose Forget was pressed once: pressing it again deletes the design, and
        /// pressing another design's Forget moves the question to that one.
        /// </summary>
        static string deleteAsked;
        /// <summary>
        /// Unscaled time of the last List; a negative value makes Opening or Pictures call List
        /// again at their next layout pass.
        /// </summary>
        static float listedAt = -10f;
        static List<string> designs;        // what is in PluginData/Designs
        static List<GameDatabase.TextureInfo> pictures;   // the flags of the game, and our own pictures
        static string shownFilter = "";
        /// <summary>
        /// A multicast delegate of actions queued by Later; Window runs it once after laying out
        /// and drawing, then clears it.
        /// </summary>
        static Action later;

        // The scale the game's windows are drawn at, made smaller where the
        // window would not fit on the screen.
        static float Scale { get { return Mathf.Max(0.5f, Mathf.Min(Mathf.Clamp(GameSettings.UI_SCALE, 0.5f, 2.5f),
            Mathf.Min(Screen.width / (Wide + 8f), Screen.height / (High + 8f)))); } }

        // Where a design is kept: in the mod's own PluginData folder.
        static string Designs { get { return Path.Combine(Path.Combine(Path.Combine(Live.GameData, "FlagStudio"), "PluginData"), "Designs"); } }

        // Where the flag that is saved is written - a flag folder inside GameData.
        static string Flags { get { return Path.Combine(Path.Combine(Live.GameData, "FlagStudio"), "Flags"); } }

        /// <summary>
        /// Opens the window or closes it; the button beside the game's flag browser calls it.
        /// </summary>
        internal static void Toggle()
        {
            if (open) { Close(); return; }
            Show();
        }

        static void Show()
        {
            open = true;
            // The working copy is used when _working.cfg can be read; otherwise the design starts
            // from start 3.
            if (design == null) design = Last() ?? Design.Start(3);
            // Keeps the choice valid for whatever design is open, and falls back to the topmost
            // layer, or to -1 when the design has no layers.
            if (selected < 0 || selected >= design.layers.Count) selected = design.layers.Count - 1;
            view = View.Layer;
            // With painted cleared, the next Step paints the preview again even though the design
            // has not changed.
            painted = null;
            try
            {
                // The kept position is the text "x,y" in whole points. It is applied only while
                // window.x is still negative, so reopening in the same session does not undo a
                // move. A malformed value throws, is ignored, and leaves Draw to centre the
                // window.
                string at = Studio.mod != null ? Studio.mod.Kept("window") : null;
                if (at != null && window.x < 0f)
                {
                    string[] p = at.Split(',');
                    window.x = float.Parse(p[0], CultureInfo.InvariantCulture);
                    window.y = float.Parse(p[1], CultureInfo.InvariantCulture);
                }
            } catch (Exception) { }
        }

        // Closing lets go of the locks and the shield, keeps the design being
        // made, frees the preview and remembers where the window was.
        static void Close()
        {
            open = false;
            Unlock();
            Blocker.Clear();
            // Writes the design to _working.cfg before the preview is freed; Show reads that file
            // back through Last.
            KeepWorking();
            Sources.Forget();
            if (preview != null)
            {
                UnityEngine.Object.Destroy(preview);
                preview = null;
            }
            painting = null;        // so that a late paint cannot put a preview on again
            painted = null;
            // Written with invariant culture to match the parse in Show; skipped when the window
            // was never placed, so a stale position is not kept.
            if (Studio.mod != null && window.x >= 0f)
                Studio.mod.Keep("window", window.x.ToString("F0", CultureInfo.InvariantCulture) + "," + window.y.ToString("F0", CultureInfo.InvariantCulture));
        }

        // The scene is ending: the locks and the shield go, and the design being made is kept.
        internal static void SceneEnds()
        {
            Unlock();
            Blocker.Clear();
            // Only while open, since a closed window has already kept its design when it closed.
            if (open) KeepWorking();
            painting = null;
            painted = null;
        }

        static void Unlock()
        {
            InputLockManager.RemoveControlLock(HoverLock);
            InputLockManager.RemoveControlLock(TypingLock);
            // typing is cleared as well, otherwise the next Step would set the typing lock
            // straight back.
            typing = false;
        }

        // When the game's flags have changed: the pictures are read again, the
        // preview is repainted and the lists are made again.
        internal static void FlagsChanged()
        {
            // Nothing to do while the window is closed: a switch into Open or Pictures makes the
            // lists again anyway.
            if (!open) return;
            Sources.ForgetPictures();
            painted = null;
            // A negative listedAt makes Opening or Pictures call List at their next layout pass.
            listedAt = -10f;
        }

        /// <summary>
        /// Unscaled time is used so that the message stays for eight seconds while the game is
        /// paused too.
        /// </summary>
        static void Say(string text) { said = text; sayUntil = Time.unscaledTime + 8f; }

        // The shield over the window, and over the button beside the game's flag
        // browser, so that clicks on them do not reach the game.
        static void Shield()
        {
            Blocker.Begin();
            // The window is covered only if Draw drew it within the last two frames, so the shield
            // goes away soon after the window stops being drawn.
            if (open && design != null && Time.frameCount - drawnFrame <= 2)
            {
                float scale = Scale;        // the shield is cast in screen pixels, the window drawn scaled
                Blocker.Cover(new Rect(window.x * scale, window.y * scale, window.width * scale, window.height * scale));
            }
            // besideShown is already in screen pixels; Beside sets it together with besideFrame.
            if (Time.frameCount - besideFrame <= 2) Blocker.Cover(besideShown);
            Blocker.End();
        }

        // Each frame: the shield, the locks on the game's controls while the
        // pointer is over the window or a field is being typed into, and the
        // preview, painted off the frame.
        internal static void Step()
        {
            Shield();
            if (!open || design == null) return;

            // The pointer, in the window's own scaled points.
            float scale = Scale;
            // Input.mousePosition counts y up from the bottom and GUI counts it down from the top,
            // so y is flipped before dividing by the scale. The result can then be compared with
            // window, which is in scaled points.
            Vector2 pointer = new Vector2(Input.mousePosition.x / scale, (Screen.height - Input.mousePosition.y) / scale);
            bool inWindow = window.Contains(pointer);
            bool locked = InputLockManager.lockStack.ContainsKey(HoverLock);
            // The hover lock is set on entering the window and removed on leaving it, rather than
            // every frame.
            if (inWindow && !locked) InputLockManager.SetControlLock((ControlTypes)479253388856320L, HoverLock);
            else if (!inWindow && locked) InputLockManager.RemoveControlLock(HoverLock);

            // While a field is being typed into, the keys are the design's and
            // not the game's; a click outside the window lets the field go.
            bool lockedKeys = InputLockManager.lockStack.ContainsKey(TypingLock);
            // typing was read by Draw after the last window was drawn, so the typing lock follows
            // the field's focus one frame later.
            if (typing && !lockedKeys) InputLockManager.SetControlLock((ControlTypes)319882983748136957L, TypingLock);
            else if (!typing && lockedKeys) InputLockManager.RemoveControlLock(TypingLock);
            // A press of any mouse button outside the window sets letKeysGo, and Draw clears
            // keyboardControl before the next layout, which ends the typing and so removes the
            // lock.
            if (typing && !inWindow && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
                letKeysGo = true;

            // What has been painted since, put into the preview.
            if (painting != null && painting.done)
            {
                long t1 = Stopwatch.GetTimestamp();
                if (painting.bytes != null) Upload(painting);
                else if (painting.failed != null) Keystone.Kit.Log("Flag Studio", "could not paint the flag: " + painting.failed);
                uploads++;
                uploadWorst = Math.Max(uploadWorst, Stopwatch.GetTimestamp() - t1);
                // painted takes the key even when the paint failed, so a design that cannot be
                // painted is not retried until it changes.
                painted = painting.key;
                painting = null;
            }
            // Only one paint runs at a time. While a slider is dragged, a new paint starts only
            // after the last is collected, and it paints the design as it is at that moment.
            if (painting == null)
            {
                // Only when a control has been used since what is already shown, and not every frame.
                if (touched || painted == null)
                {
                    touched = false;
                    // A paint starts only when the design's key differs from what the preview
                    // shows, so a click that changed nothing costs no paint.
                    string key = design.Key();
                    if (key != painted)
                    {
                        long t0 = Stopwatch.GetTimestamp();
                        Paint(key);                     // one paint at a time, while a slider is dragged
                        paints++;
                        paintWorst = Math.Max(paintWorst, Stopwatch.GetTimestamp() - t0);
                    }
                }
            }
        }

        // How many paints and uploads there have been, and the longest each took on the frame.
        static int paints, uploads;
        /// <summary>
        /// Stopwatch ticks; Counts turns them into milliseconds, so 2,000,000 ticks at a frequency
        /// of 10,000,000 show as 200.00 ms.
        /// </summary>
        static long paintWorst, uploadWorst;
        /// <summary>
        /// Reports the counters for the test command counts, and is shown nowhere else in the
        /// window.
        /// </summary>
        internal static string Counts()
        {
            return paints + " paints (worst " + (paintWorst * 1000.0 / Stopwatch.Frequency).ToString("F2") + " ms to begin), "
                + uploads + " uploads (worst " + (uploadWorst * 1000.0 / Stopwatch.Frequency).ToString("F2") + " ms)";
        }

        // Sends a snapshot of the design off to the thread pool to be painted;
        // its words and pictures are made here, on the main thread.
        static void Paint(string key)
        {
            // The worker reads only the job's fields, and all of them are set here on the main
            // thread before it is queued, including the size the bytes will have.
            Painting job = new Painting { design = Snapshot(design), key = key, w = design.width, h = design.Height };
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // An exception is kept as text for Step to log; done is set in either case, so
                // Step always collects the job and can start the next one.
                try { job.bytes = Painter.Paint(job.design, job.w, job.h); }
                catch (Exception e) { job.failed = e.ToString(); }
                job.done = true;
            });
            // Step checks painting each frame and starts no other paint while this one is set.
            painting = job;
        }

        // A copy of the design with the glyphs of its words and its pictures
        // made, here where the game's may be asked for; the glyphs are kept on
        // the design too, so that they are not made again.
        static Design Snapshot(Design d)
        {
            Design copy = d.Copy();
            // Hidden layers are skipped, so no glyphs or images are made for what will not be
            // painted.
            foreach (Layer l in copy.layers)
            {
                if (l.hidden) continue;
                if (l.kind == Kind.Text) l.glyphs = Sources.Text(l.text, l.font, l.bold);
                else if (l.kind == Kind.Picture) l.image = Sources.Image(l.picture);
            }
            // Copies the glyphs back by index onto the live design and keeps the old ones where
            // the copy has none, which depends on the copy's layers being in the same order as
            // d's.
            for (int r = 0; r < d.layers.Count; r++)
                d.layers[r].glyphs = copy.layers[r].glyphs ?? d.layers[r].glyphs;
            return copy;
        }

        // Puts what a paint made into the preview.
        static void Upload(Painting job)
        {
            // A new texture is made only when the size changes, as between the 256 and the 512
            // wide flag; otherwise the same texture is loaded again.
            if (preview == null || preview.width != job.w || preview.height != job.h)
            {
                if (preview != null) UnityEngine.Object.Destroy(preview);
                preview = new Texture2D(job.w, job.h, TextureFormat.RGBA32, false);
                preview.filterMode = FilterMode.Bilinear;
                preview.wrapMode = TextureWrapMode.Clamp;
                preview.name = "Flag Studio preview";
            }
            // The bytes are raw RGBA32 pixels at the job's size, four bytes to a pixel, matching
            // the texture made above.
            preview.LoadRawTextureData(job.bytes);
            // Uploads without making mip levels; the texture was made with none.
            preview.Apply(false);
        }

        // The window, drawn at the game's scale.
        internal static void Draw()
        {
            if (!open || design == null) return;
            // Drawn with the game's skin when there is one, so the window looks like the game's
            // own.
            if (HighLogic.Skin != null) GUI.skin = HighLogic.Skin;

            float scale = Scale;
            // The incoming GUI matrix is restored at the end, so whatever is drawn after this is
            // not scaled.
            Matrix4x4 was = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // For example, a 1920 by 1080 screen at scale 1.5 is 1280 by 720 points.
            float W = Screen.width / scale, H = Screen.height / scale;   // the screen, in the window's points

            // A window that was never placed is centred. It is then kept wholly on screen, or at
            // the top left when the screen is smaller than the window.
            if (window.x < 0f) { window.x = Mathf.Max(0f, (W - Wide) * 0.5f); window.y = Mathf.Max(0f, (H - High) * 0.5f); }
            // The size is set back every frame, so a rect changed by GUILayout.Window does not
            // grow the window.
            window.width = Wide; window.height = High;
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, W - Wide));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, H - High));

            // keyboardControl is dropped here, before the window is laid out, so a click outside
            // ends the typing without disturbing the controls of this pass.
            if (letKeysGo) { GUIUtility.keyboardControl = 0; letKeysGo = false; }
            // GUILayout.Window returns the rect as moved by DragWindow, and keeping it here is
            // what makes a drag stick.
            window = GUILayout.Window(WindowId, window, Window, "Flag Studio", GUILayout.Width(Wide), GUILayout.Height(High));
            drawnFrame = Time.frameCount;       // for the shield
            // Read after the window is drawn.
            typing = (GUI.GetNameOfFocusedControl() ?? "").StartsWith(Typed, StringComparison.Ordinal);
            GUI.matrix = was;
        }

        static void Window(int id)
        {
            long t0 = Stopwatch.GetTimestamp();        // how long the window costs
            Event e = Event.current;
            // A click anywhere takes the keyboard from the field that had it.
            if (e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
            // Every event but the layout and the paint.
            if (e.type != EventType.Repaint && e.type != EventType.Layout) touched = true;
            // Where something is wanted typed into, at the next layout.
            if (e.type == EventType.Layout && focusNext != null)
            {
                // Done at the layout pass, when the named control is being laid out; focusNext is
                // set only by the test command focus.
                GUI.FocusControl(focusNext);
                focusNext = null;
            }
            // What the right-hand side is laid out for, this frame.
            if (e.type == EventType.Layout)
            {
                // Switching into Open or Pictures from another view makes their lists again, so
                // newly saved designs and flags appear.
                if (view != shownView && (view == View.Open || view == View.Pictures)) listedAt = -10f;
                shownView = view;
                shownFontsAt = fontsAt;
                shownFilter = fontFilter;
                // Taken only while a layer is chosen; otherwise the old values stay, and Settings
                // shows its prompt without using them.
                if (selected >= 0 && selected < design.layers.Count)
                {
                    Layer sel = design.layers[selected];
                    shownKind = sel.kind;
                    shownForm = sel.form;
                    shownPaint = sel.paint;
                    shownLine = sel.outline > 0.0005f;
                    shownThree = sel.three;
                }
            }
            // Before any click or key lands: undo must get back to what the controls showed before them.
            if (e.type == EventType.MouseDown || (e.type == EventType.KeyDown && typing)) Remember();

            // Left column: the preview over the list of layers; right column: the panel for
            // shownView; the Bottom row goes under both.
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(PreviewW));
            Preview();
            Layers();
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            GUILayout.BeginVertical(GUILayout.Width(RightW));
            switch (shownView)
            {
                case View.Open: Opening(); break;
                case View.Fonts: Fonts(); break;
                case View.Pictures: Pictures(); break;
                default: Settings(); break;
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Pushes the Bottom row down to the foot of the fixed-height window.
            GUILayout.FlexibleSpace();
            Bottom();
            // Only the 24-point title strip drags the window, so drags on the preview and the
            // sliders stay theirs.
            GUI.DragWindow(new Rect(0, 0, Wide, 24f));
            // What changes the design or the view, once the window has been laid out and drawn.
            if (later != null)
            {
                // later is cleared before it runs, so an action that queues another leaves it for
                // the next pass. An exception is logged, and any actions queued after the one that
                // threw are not run.
                Action now = later;
                later = null;
                try { now(); }
                catch (Exception ex) { Keystone.Kit.Log("Flag Studio", "the designer: " + ex); }
            }
            Studio.Spent(true, t0);
        }

        // Left until the window has been laid out and drawn: a change to the design, a new view.
        static void Later(Action what) { later += what; }

        // The flag as it will be, on a checkerboard, with the chosen layer
        // outlined; a click picks a layer and a drag moves it.
        static void Preview()
        {
            // Reserves a fixed 512 by 320 point area; the flag is stretched into it whatever its
            // pixel size.
            Rect area = GUILayoutUtility.GetRect(PreviewW, PreviewH, GUILayout.Width(PreviewW), GUILayout.Height(PreviewH));
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                if (checker == null)
                {
                    checker = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    checker.filterMode = FilterMode.Point;
                    checker.wrapMode = TextureWrapMode.Repeat;
                    Color32 light = new Color32(150, 150, 150, 255), dark = new Color32(105, 105, 105, 255);
                    checker.SetPixels32(new[] { light, dark, dark, light });
                    checker.Apply(false);
                }
                // The 2 by 2 checker with point filtering, tiled area/16 times, gives squares of 8
                // points: 512/16 is 32 repeats of two texels across 512 points.
                GUI.DrawTextureWithTexCoords(area, checker, new Rect(0, 0, area.width / 16f, area.height / 16f));
                // Alpha blending lets the checker show through the flag's transparent parts.
                if (preview != null) GUI.DrawTexture(area, preview, ScaleMode.StretchToFill, true);
                if (selected >= 0 && selected < design.layers.Count && shownView == View.Layer) Outline(area, design.layers[selected]);
            }
            // The control id is taken in every event, so hotControl can keep hold of the preview
            // from the press to the release.
            int control = GUIUtility.GetControlID(0x46535450, FocusType.Passive, area);
            switch (e.GetTypeForControl(control))
            {
                case EventType.MouseDown:
                    // Only a left press inside the preview starts a pick and a drag.
                    if (e.button != 0 || !area.Contains(e.mousePosition)) break;
                    int hit = Pick(area, e.mousePosition);
                    // Picking is deferred through Later. A press on the layer that is already
                    // chosen in Layer view changes nothing, but it still starts the drag.
                    if (hit >= 0 && (hit != selected || shownView != View.Layer))
                    {
                        Later(() => { selected = hit; view = View.Layer; });
                    }
                    // Taken at the press, so it outlives the drag.
                    GUIUtility.hotControl = control;
                    // Dropping keyboard control ends the typing in any field, so keys stop going
                    // to it while the layer is moved.
                    GUIUtility.keyboardControl = 0;
                    dragLast = e.mousePosition;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    // Only a drag that began on the preview moves a layer.
                    if (GUIUtility.hotControl != control) break;
                    if (selected >= 0 && selected < design.layers.Count)
                    {
                        Layer l = design.layers[selected];
                        Vector2 moved = e.mousePosition - dragLast;
                        // Points moved become fractions of the preview: 51.2 points across 512 is
                        // 0.1. The centre may go half a flag beyond each edge.
                        l.x = Mathf.Clamp(l.x + moved.x / area.width, -0.5f, 1.5f);
                        l.y = Mathf.Clamp(l.y + moved.y / area.height, -0.5f, 1.5f);
                    }
                    dragLast = e.mousePosition;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != control) break;
                    // Releasing hotControl ends the drag, and later drags on the preview are
                    // ignored until the next press.
                    GUIUtility.hotControl = 0;
                    e.Use();
                    break;
            }
        }

        // The layer under a point: the chosen one first, then the topmost shown.
        static int Pick(Rect area, Vector2 at)
        {
            // The chosen layer is tested first, even when hidden or covered, so a drag on it keeps
            // moving it and not the layer on top.
            if (selected >= 0 && selected < design.layers.Count && Inside(design.layers[selected], area, at)) return selected;
            // Then the layers are tested from the top of the stack down, skipping hidden ones; -1
            // when none is under the point.
            for (int r = design.layers.Count - 1; r >= 0; r--)
                if (!design.layers[r].hidden && Inside(design.layers[r], area, at)) return r;
            return -1;
        }

        static bool Inside(Layer l, Rect area, Vector2 at)
        {
            float w, h;
            // Painter.Size gives the half extents in points for a preview of this height, the same
            // ones Outline uses for its corners.
            Painter.Size(l, area.height, out w, out h);
            // The point relative to the layer's centre, which x and y place as fractions of the
            // preview.
            float rx = at.x - (area.x + l.x * area.width), ry = at.y - (area.y + l.y * area.height);
            float rad = l.turn * Mathf.Deg2Rad, rc = Mathf.Cos(rad), rs = Mathf.Sin(rad);
            // Turns the point back by the layer's turn, so it can be tested against an upright
            // box: 10 points right of a layer turned 90 degrees gives cx 0 and cy -10.
            float cx = rx * rc + ry * rs, cy = -rx * rs + ry * rc;
            return Mathf.Abs(cx) <= w && Mathf.Abs(cy) <= h;
        }

        // A dashed outline of the chosen layer - yellow and black, so it shows on anything.
        static void Outline(Rect area, Layer l)
        {
            if (white == null)
            {
                // A 1 by 1 white texture that GUI.color tints for each dot.
                white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                white.SetPixel(0, 0, Color.white);
                white.Apply(false);
            }
            float w, h;
            Painter.Size(l, area.height, out w, out h);
            Vector2 c = new Vector2(area.x + l.x * area.width, area.y + l.y * area.height);
            float t = l.turn * Mathf.Deg2Rad, co = Mathf.Cos(t), si = Mathf.Sin(t);
            // Turns a point in the layer's own frame by turn, the reverse of the rotation in
            // Inside, so the outline and the hit test agree.
            Func<float, float, Vector2> At = (x, y) => c + new Vector2(x * co - y * si, x * si + y * co);
            Vector2[] corners = { At(-w, -h), At(w, -h), At(w, h), At(-w, h) };
            Color was = GUI.color;
            for (int r = 0; r < 4; r++)
            {
                Vector2 a = corners[r], b = corners[(r + 1) % 4];
                // About one dot every 4 points: a 100-point edge gives 25 steps and 26 dots in
                // alternating colours.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 4f));
                for (int i = 0; i <= steps; i++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
                    if (!area.Contains(p)) continue;        // only on the preview
                    GUI.color = ((i & 1) == 0) ? new Color(1f, 0.85f, 0.2f, 1f) : new Color(0f, 0f, 0f, 0.9f);
                    GUI.DrawTexture(new Rect(p.x - 1f, p.y - 1f, 2f, 2f), white);
                }
            }
            // The GUI colour is restored so the controls drawn after the outline are not tinted.
            GUI.color = was;
        }

        // The layers themselves: newest at the top, which is the top of the flag.
        static void Layers()
        {
            GUILayout.Space(6f);
            layersAt = GUILayout.BeginScrollView(layersAt, GUILayout.Height(150f));
            int count = design.layers.Count;   // so that a layer added while the list is being drawn is not reached
            for (int r = count - 1; r >= 0; r--)
            {
                Layer l = design.layers[r];
                int index = r;                 // for the lambdas
                GUILayout.BeginHorizontal();
                // The toggle shows whether the layer is seen. hidden changes at once, not through
                // Later, and only when the toggle disagrees with it.
                bool shows = GUILayout.Toggle(!l.hidden, "", GUILayout.Width(FontRow)) ;
                if (shows == l.hidden) l.hidden = !shows;
                // The title is a toggle styled as a button that is on for the chosen layer;
                // clicking the chosen one again does nothing.
                if (GUILayout.Toggle(r == selected, l.Title, GUI.skin.button) && r != selected)
                {
                    Later(() => { selected = index; view = View.Layer; });
                }
                // Up is disabled for the top row and Down for the bottom one; the swap is deferred
                // so the rows drawn in this pass stay the same.
                GUI.enabled = r < count - 1;
                if (GUILayout.Button("Up", GUILayout.Width(40f))) Later(() => Swap(index, index + 1));
                GUI.enabled = r > 0;
                if (GUILayout.Button("Down", GUILayout.Width(52f))) Later(() => Swap(index, index - 1));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Shape"))
            {
                // Every + button goes through Add, which puts the new layer above the chosen one
                // and chooses it.
                Later(() => Add(new Layer { x = 0.5f, y = 0.5f, w = 0.45f, h = 0.45f, a = Color.white }, Form.Star));
            }
            if (GUILayout.Button("+ Stripes"))
            {
                Later(() => Add(new Layer { x = 0.5f, y = 0.5f, w = Design.Aspect, h = 1f, paint = Colouring.Stripes, stripes = 5,
                    a = new Color(0.784f, 0.063f, 0.18f), b = new Color(1f, 1f, 1f) }, Form.Rectangle));
            }
            if (GUILayout.Button("+ Words"))
            {
                Later(() => Add(new Layer { kind = Kind.Text, text = "KERBAL", x = 0.5f, y = 0.8f, h = 0.16f, a = Color.white, bold = true }, Form.Rectangle));
            }
            if (GUILayout.Button("+ Picture"))
            {
                // A picture layer starts without a picture and opens the chooser for this layer,
                // not for a new flag.
                Later(() => { Add(new Layer { kind = Kind.Picture, x = 0.5f, y = 0.5f, w = 0.6f, h = 0.6f }, Form.Rectangle); startFromFlag = false; view = View.Pictures; });
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Tools that work on the chosen layer.
            GUI.enabled = selected >= 0 && selected < count;
            if (GUILayout.Button("A copy of it"))
            {
                // Checked again when the action runs, since an earlier queued action may have
                // removed the layer.
                Later(() =>
                {
                    if (selected < 0 || selected >= design.layers.Count) return;
                    Layer copied = design.layers[selected].Copy();
                    // The copy is moved 3% of the width and the height, no further than 1.5, and
                    // goes just above the original, which is also where the choice moves.
                    copied.x = Mathf.Min(1.5f, copied.x + 0.03f);
                    copied.y = Mathf.Min(1.5f, copied.y + 0.03f);
                    design.layers.Insert(selected + 1, copied);
                    selected++;
                });
            }
            if (GUILayout.Button("Take it away"))
            {
                Later(() =>
                {
                    if (selected < 0 || selected >= design.layers.Count) return;
                    design.layers.RemoveAt(selected);
                    // The layer that was above takes the index and is chosen; removing the top
                    // chooses the new top, and removing the last layer leaves -1.
                    selected = Mathf.Min(selected, design.layers.Count - 1);
                });
            }
            // Undo is enabled only while something is kept to go back to.
            GUI.enabled = undo.Count > 0;
            if (GUILayout.Button("Undo")) Later(Undo);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        static void Add(Layer l, Form form)
        {
            // Only shape layers are begun with the form; for words and pictures the form is not
            // used.
            if (l.kind == Kind.Shape) l.Begin(form);
            // above the chosen one, or on top
            int at = selected >= 0 && selected < design.layers.Count ? selected + 1 : design.layers.Count;
            design.layers.Insert(at, l);
            selected = at;
            view = View.Layer;
            // The colour tab goes back to the first colour, which every kind of layer has.
            colourOf = 0;
        }

        static void Swap(int a, int b)
        {
            // Out-of-range indexes do nothing, so a deferred swap on a list that has since changed
            // is ignored.
            if (a < 0 || b < 0 || a >= design.layers.Count || b >= design.layers.Count) return;
            Layer l = design.layers[a]; design.layers[a] = design.layers[b]; design.layers[b] = l;
            // The choice follows the layer that moved.
            if (selected == a) selected = b; else if (selected == b) selected = a;
        }

        // What undo goes back to: the design as it was before a click or a key,
        // kept once, and no more than 80 of them.
        static void Remember()
        {
            if (design == null) return;
            // A copy is added only when the design differs from the newest one kept, so a run of
            // clicks that change nothing keeps one entry.
            if (undo.Count > 0 && undo[undo.Count - 1].Key() == design.Key()) return;
            undo.Add(design.Copy());
            // Past 80 entries the oldest is dropped.
            if (undo.Count > 80) undo.RemoveAt(0);
        }

        // Back to the last kept design that differs from this one, keeping the name.
        static void Undo()
        {
            // Entries equal to the current design are thrown away: Remember runs at every click,
            // so the newest entry can be the state still shown.
            string now = design.Key();
            while (undo.Count > 0)
            {
                Design was = undo[undo.Count - 1];
                undo.RemoveAt(undo.Count - 1);
                if (was.Key() == now) continue;
                // The name in the field is kept, so an undo does not change the name Save writes
                // under.
                was.name = design.name;
                design = was;
                // The choice is clamped to the restored design, and is -1 when that design has no
                // layers.
                selected = Mathf.Clamp(selected, -1, design.layers.Count - 1);
                return;
            }
        }

        // ---- the selected layer's settings ---------------------------------

        static void Settings()
        {
            // The fixed-height scroll view holds every setting of the chosen layer.
            settingsAt = GUILayout.BeginScrollView(settingsAt, GUILayout.Height(564f));
            if (selected < 0 || selected >= design.layers.Count)
            {
                GUILayout.Label("Choose a layer on the left, or add one.", Keystone.Host.Rich);
                GUILayout.EndScrollView();
                return;
            }
            Layer l = design.layers[selected];
            // A new kind is applied at once, but the controls below follow shownKind from layout,
            // so the new kind's controls appear from the next pass.
            int kind = GUILayout.Toolbar((int)l.kind, Kinds);
            if (kind != (int)l.kind)
            {
                l.kind = (Kind)kind;
                if (l.kind == Kind.Text) l.h = Mathf.Min(l.h, 0.25f);   // words are not a bar
                // and a picture is wanted, the moment a picture layer is asked for
                if (l.kind == Kind.Picture && string.IsNullOrEmpty(l.picture)) Later(() => { startFromFlag = false; view = View.Pictures; });
            }
            GUILayout.Space(4f);
            // What the tab was laid out for.
            Kind shown = shownKind;
            // Switching on the kind taken at layout keeps the set of controls the same between
            // layout and repaint.
            switch (shown)
            {
                case Kind.Shape:
                    // A different form goes through Begin, as Add does for a new shape, rather
                    // than being set directly.
                    int form = GUILayout.SelectionGrid((int)l.form, Layer.FormNames, 4);
                    if (form != (int)l.form) l.Begin((Form)form);
                    break;
                case Kind.Text:
                    // The Typed prefix makes Draw report typing while this field has focus, which
                    // keeps the keys from the game.
                    GUI.SetNextControlName(Typed + "text");
                    // The words are at most 60 characters.
                    l.text = GUILayout.TextField(l.text ?? "", 60);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Font", GUILayout.Width(44f));
                    GUILayout.Label(string.IsNullOrEmpty(l.font) ? "the game's own (Arial)" : l.font, GUILayout.ExpandWidth(true));
                    // Opens the font list, whose choice is written to this layer's font.
                    if (GUILayout.Button("Choose…", GUILayout.Width(80f))) Later(() => view = View.Fonts);
                    GUILayout.EndHorizontal();
                    l.bold = GUILayout.Toggle(l.bold, "Bold");
                    break;
                case Kind.Picture:
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.IsNullOrEmpty(l.picture) ? "No picture chosen" : l.picture, GUILayout.ExpandWidth(true));
                    if (GUILayout.Button("Choose…", GUILayout.Width(80f))) Later(() => { startFromFlag = false; view = View.Pictures; });
                    GUILayout.EndHorizontal();
                    if (GUILayout.Button("Its own shape (width from height)"))
                    {
                        // Width from the texture's aspect at the current height: a 256 by 128
                        // picture at height 0.5 gives 1.0. Nothing changes when no picture is set
                        // or the texture is not found.
                        Texture2D tex = string.IsNullOrEmpty(l.picture) ? null : GameDatabase.Instance.GetTexture(l.picture, false);
                        if (tex != null && tex.height > 0) l.w = l.h * tex.width / tex.height;
                    }
                    break;
            }

            // Sizes are of the flag's height, both ways; places of its width and height.
            GUILayout.Space(6f);
            GUILayout.Label("<b>Where</b>", Keystone.Host.Rich);
            l.x = Row("Across", l.x, 0f, 1f, Percent(l.x));
            l.y = Row("Down", l.y, 0f, 1f, Percent(l.y));
            // Words have no width slider; their size comes from the height alone.
            if (shown != Kind.Text) l.w = Row("Width", l.w, 0.02f, 2f, Percent(l.w));
            // Words go up to 0.8 of the flag's height and other layers to 1.2.
            l.h = Row(shown == Kind.Text ? "Size" : "Height", l.h, 0.02f, shown == Kind.Text ? 0.8f : 1.2f, Percent(l.h));
            l.turn = Row("Turned", l.turn, -180f, 180f, l.turn.ToString("F0") + "°");
            l.opacity = Row("Seen", l.opacity, 0f, 1f, Percent(l.opacity));
            GUILayout.BeginHorizontal();
            // A text layer gets half the height; other layers get 1.6 by 1, the shape of both flag
            // sizes, since 512 by 320 and 256 by 160 are 1.6 to 1.
            if (GUILayout.Button("The whole flag")) { l.x = 0.5f; l.y = 0.5f; l.turn = 0f; if (shown == Kind.Text) l.h = 0.5f; else { l.w = Design.Aspect; l.h = 1f; } }
            if (GUILayout.Button("In the middle")) { l.x = 0.5f; l.y = 0.5f; }
            if (GUILayout.Button("Level")) l.turn = 0f;
            GUILayout.EndHorizontal();
            GUILayout.Label("Sizes are of the flag's height, both ways (so a shape as wide as it is high is round), places of its width and height.", Keystone.Host.Small);

            // The form's own sliders follow shownForm from layout; detail means something
            // different for each form.
            if (shown == Kind.Shape)
            {
                switch (shownForm)
                {
                    // count is rounded from a slider of 3 to 12.
                    case Form.Star: l.count = Mathf.RoundToInt(Row("Points", l.count, 3f, 12f, l.count.ToString())); l.detail = Row("Inner points", l.detail, 0.1f, 0.9f, Percent(l.detail)); break;
                    case Form.Polygon: l.count = Mathf.RoundToInt(Row("Sides", l.count, 3f, 12f, l.count.ToString())); break;
                    case Form.Rectangle: l.detail = Row("Round corners", l.detail, 0f, 1f, Percent(l.detail)); break;
                    case Form.Ring: l.detail = Row("Hole", l.detail, 0.1f, 0.95f, Percent(l.detail)); break;
                    case Form.Cross: case Form.Saltire: case Form.Chevron: l.detail = Row("Thickness", l.detail, 0.04f, 0.9f, Percent(l.detail)); break;
                    case Form.Crescent: l.detail = Row("Thinness", l.detail, 0.5f, 0.95f, Percent(l.detail)); break;
                }
            }

            // Pictures keep their own colours, so they get no colour controls.
            if (shown != Kind.Picture)
            {
                GUILayout.Space(6f);
                GUILayout.Label("<b>Colour</b>", Keystone.Host.Rich);
                int paint = GUILayout.Toolbar((int)l.paint, Paints);
                if (paint != (int)l.paint) l.paint = (Colouring)paint;
                // Stripes get a count from 2 to 15 and may add a third colour.
                if (shownPaint == Colouring.Stripes)
                {
                    l.stripes = Mathf.RoundToInt(Row("Stripes", l.stripes, 2f, 15f, l.stripes.ToString()));
                    l.three = GUILayout.Toggle(l.three, "Three colours");
                }
                // run is clamped to one of the four directions before the toolbar, and is offered
                // only for fading and stripes.
                if (shownPaint != Colouring.Plain) l.run = GUILayout.Toolbar(Mathf.Clamp(l.run, 0, 3), Runs);

                // At or below 0.0005 the outline counts as none, the same threshold at which
                // shownLine hides the outline colour tab.
                l.outline = Row("Outline", l.outline, 0f, 0.08f, l.outline <= 0.0005f ? "none" : Percent(l.outline));

                Colours(l);
            }
            GUILayout.EndScrollView();
        }

        // A colour from its hex digits, magenta if they are not one.
        static Color Hex(string h)
        {
            Color c;
            // The "#" is added here so the palette can be written as bare hex digits.
            return ColorUtility.TryParseHtmlString("#" + h, out c) ? c : Color.magenta;
        }

        // The layer's colour tabs, the mixer for the chosen one, and a palette under it.
        static void Colours(Layer l)
        {
            bool two = shownPaint != Colouring.Plain;
            bool three = shownPaint == Colouring.Stripes && shownThree;
            // If the chosen tab is no longer shown, such as the second colour after switching to
            // one colour, the mixer goes back to the first.
            if ((colourOf == 1 && !two) || (colourOf == 2 && !three) || (colourOf == 3 && !shownLine)) colourOf = 0;
            GUILayout.BeginHorizontal();
            Tab(0, shownPaint == Colouring.Fade ? "From" : shownPaint == Colouring.Stripes ? "First" : "Colour", l.a);
            if (two) Tab(1, shownPaint == Colouring.Fade ? "To" : "Second", l.b);
            if (three) Tab(2, "Third", l.c);
            if (shownLine) Tab(3, "Outline", l.line);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // current is read before the mixer and the palette, so a change from either can be
            // told apart from no change.
            Color current = Get(l, colourOf);
            Color picked = Keystone.Host.Mixer(current, Typed + "colour");
            // The palette: two rows of eight.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(18f);
                for (int i = 0; i < 8; i++)
                {
                    // A palette swatch overrides what the mixer returned in this pass.
                    if (Keystone.Host.Pick(Palette[row * 8 + i], 34f, 20f)) picked = Palette[row * 8 + i];
                    GUILayout.Space(3f);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            // The layer is written only when the colour changed, so drawing the mixer alone does
            // not alter it.
            if (picked != current) Set(l, colourOf, picked);
        }

        // A colour tab: its swatch chooses which of the layer's colours the mixer changes.
        static void Tab(int which, string name, Color colour)
        {
            GUILayout.BeginVertical(GUILayout.Width(70f));
            // The swatch shows the colour it stands for; clicking it chooses which colour the
            // mixer edits.
            if (Keystone.Host.Pick(colour, 60f, FontRow)) colourOf = which;
            // The chosen tab's name is shown bold and highlighted.
            GUILayout.Label(which == colourOf ? "<b><color=#ffd040>" + name + "</color></b>" : name, Keystone.Host.Small);
            GUILayout.EndVertical();
        }

        static Color Get(Layer l, int which)
        {
            // 0 or any other value is the first colour, matching colourOf.
            switch (which) { case 1: return l.b; case 2: return l.c; case 3: return l.line; default: return l.a; }
        }

        static void Set(Layer l, int which, Color colour)
        {
            // Alpha is always made full; how much a layer shows comes only from its opacity.
            colour.a = 1f;
            if (which == 1) l.b = colour; else if (which == 2) l.c = colour; else if (which == 3) l.line = colour; else l.a = colour;
        }

        static string Percent(float v) { return (v * 100f).ToString("F0") + "%"; }

        /// <summary>
        /// The readout is made by the caller from the value before this pass's slider moves, so it
        /// lags one pass behind a drag.
        /// </summary>
        static float Row(string label, float value, float least, float most, string shown)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(96f));
            float at = GUILayout.HorizontalSlider(value, least, most, GUILayout.ExpandWidth(true));
            GUILayout.Label(shown, Keystone.Host.Number, GUILayout.Width(54f));
            GUILayout.EndHorizontal();
            return at;
        }

        // ---- choosing a flag, and a picture for a layer ---------------------

        // Starting a new flag, or opening or forgetting a saved design.
        static void Opening()
        {
            GUILayout.Label("<b>Start a new flag</b>", Keystone.Host.Rich);
            // -1 keeps no start selected, so a click returns its index once and the grid is empty
            // again next pass.
            int start = GUILayout.SelectionGrid(-1, Design.Starts, 2);
            if (start >= 0) Later(() => New(Design.Start(start)));
            if (GUILayout.Button("From a flag or picture already in the game…")) Later(() => { startFromFlag = true; view = View.Pictures; });
            GUILayout.Space(8f);
            GUILayout.Label("<b>Your flags</b>, to change again", Keystone.Host.Rich);
            // The lists are made on first use or at a layout after listedAt was cleared, never
            // between layout and repaint, so the rows stay the same.
            if (designs == null || Event.current.type == EventType.Layout && listedAt < 0f) List();
            designsAt = GUILayout.BeginScrollView(designsAt, GUILayout.Height(276f));
            if (designs.Count == 0) GUILayout.Label("None saved yet.", Keystone.Host.Small);
            foreach (string name in designs)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(name)) Later(() => OpenDesign(name));
                // Forgetting takes two clicks: the first marks the name with "Sure?", the second
                // deletes.
                if (GUILayout.Button(deleteAsked == name ? "Sure?" : "Forget", GUILayout.Width(64f)))
                {
                    if (deleteAsked == name) Later(() => Forget(name));
                    else deleteAsked = name;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Forgetting a design keeps its flag, in GameData/FlagStudio/Flags, for the craft that fly it.", Keystone.Host.Small);
            if (GUILayout.Button("Back")) Later(() => view = View.Layer);
        }

        // The saved designs, and the pictures a layer can use: the game's flag
        // folders and our own pictures.
        static void List()
        {
            // designs is made again every time; any error while reading the folder leaves it empty
            // or partly filled.
            listedAt = Time.unscaledTime;
            designs = new List<string>();
            try
            {
                if (Directory.Exists(Designs))
                    foreach (string path in Directory.GetFiles(Designs, "*.cfg"))
                    {
                        string name = Path.GetFileNameWithoutExtension(path);
                        if (name != "_working") designs.Add(name);   // not the one kept between openings of the window
                    }
            }
            catch (Exception) { }
            // Sorted ignoring case, so names appear in the same order whatever their capitals.
            designs.Sort(StringComparer.OrdinalIgnoreCase);
            pictures = new List<GameDatabase.TextureInfo>();
            foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
            {
                // A texture counts if the last part of its folder is a game flag folder by
                // Live.IsFlagFolder, or if the folder is FlagStudio/Pictures; for
                // "Some/Flags/name" the folder is "Some/Flags" and "Flags" is tested. Names
                // without a folder are skipped.
                if (info == null || info.texture == null || info.name == null) continue;
                int slash = info.name.LastIndexOf('/');
                if (slash <= 0) continue;
                string folder = info.name.Substring(0, slash);
                if (Live.IsFlagFolder(folder.Substring(folder.LastIndexOf('/') + 1)) || folder.Equals("FlagStudio/Pictures", StringComparison.OrdinalIgnoreCase)) pictures.Add(info);
            }
        }

        // ---- designs ---------------------------------------------------------

        static void New(Design d)
        {
            // A new design has no name, so Save calls it "My flag" unless one is typed.
            d.name = "";
            design = d;
            selected = design.layers.Count - 1;
            view = View.Layer;
            colourOf = 0;
        }

        static void OpenDesign(string name)
        {
            try
            {
                // The FLAGDESIGN node of the .cfg; when loading returns null, Design.Load is given
                // null.
                Design d = Design.Load(ConfigNode.Load(Path.Combine(Designs, name + ".cfg"))?.GetNode("FLAGDESIGN"));
                if (d == null) { Say("Could not read the design " + name + "."); return; }
                // A design saved without a name takes its file name.
                if (string.IsNullOrEmpty(d.name)) d.name = name;
                design = d;
                selected = design.layers.Count - 1;
                view = View.Layer;
                colourOf = 0;
            }
            catch (Exception e) { Say("Could not read the design " + name + ": " + e.Message); }
        }

        static void Forget(string name)
        {
            // Only the .cfg is deleted; the PNG in Flags stays for the craft that fly it.
            try { File.Delete(Path.Combine(Designs, name + ".cfg")); Say("Forgot the design " + name + " (its flag stays)."); }
            catch (Exception e) { Say("Could not forget " + name + ": " + e.Message); }
            deleteAsked = null;
            listedAt = -10f;
        }

        // ---- keeping the work between openings ------------------------------

        // The design being made, kept as _working.cfg, to take back up with.
        static void KeepWorking()
        {
            if (design == null) return;
            try {
                Directory.CreateDirectory(Designs);
                ConfigNode root = new ConfigNode(); root.AddNode(design.Save());
                // The leading underscore keeps this file out of the list of saved designs.
                root.Save(Path.Combine(Designs, "_working.cfg"));
            } catch (Exception e) { Keystone.Kit.Log("Flag Studio", "could not keep the design being made: " + e.Message); }
        }

        static Design Last()
        {
            // Any failure returns null, and Show then starts from a new design.
            try { string path = Path.Combine(Designs, "_working.cfg"); if (File.Exists(path)) return Design.Load(ConfigNode.Load(path)?.GetNode("FLAGDESIGN")); } catch (Exception) { }
            return null;
        }

        // ---- the fonts there are ------------------------------------------

        static string focusNext;                // where the keys are wanted from the next layout

        // Every installed font, filtered by what is typed, with only the rows in view drawn.
        static void Fonts()
        {
            // The finder field has the Typed prefix, so typing into it keeps the keys from the
            // game.
            GUILayout.Label("<b>Font</b> (every font on this computer)", Keystone.Host.Rich);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", GUILayout.Width(40f));
            GUI.SetNextControlName(Typed + "find");
            fontFilter = GUILayout.TextField(fontFilter ?? "", 40);
            GUILayout.EndHorizontal();
            // Without a chosen layer there is nothing to set a font on, so only Back is offered.
            if (selected < 0 || selected >= design.layers.Count)
            {
                if (GUILayout.Button("Back")) Later(() => view = View.Layer);
                return;
            }
            Layer l = design.layers[selected];
            // An empty font means the game's own.
            if (GUILayout.Button("The game's own (Arial)"))
            {
                l.font = "";
                Later(() => view = View.Layer);
            }
            // The filtered list, made again when the filter changes; the match ignores case.
            if (fontsFor != shownFilter || fontsShown == null)
            {
                fontsFor = shownFilter;
                fontsShown = new List<string>();
                foreach (string name in Sources.Installed)
                    if (shownFilter.Length == 0 || name.IndexOf(shownFilter, StringComparison.OrdinalIgnoreCase) >= 0) fontsShown.Add(name);
            }
            // Row spacing is the row height plus the larger button margin: with margins of 4 it is
            // 26 points.
            float row = FontRow + Mathf.Max(GUI.skin.button.margin.top, GUI.skin.button.margin.bottom);
            float height = 430f;
            // Only the rows in view are drawn: at scroll 260 with 26-point rows, first is 9 and
            // last is at most 9 + 16 + 3 = 28. Spaces the height of the rows not drawn keep the
            // scroll length right.
            int first = Mathf.Clamp((int)(shownFontsAt.y / row) - 1, 0, fontsShown.Count);
            int last = Mathf.Clamp(first + (int)(height / row) + 3, first, fontsShown.Count);
            fontsAt = GUILayout.BeginScrollView(fontsAt, GUILayout.Height(height));
            if (first > 0) GUILayout.Space(first * row);
            for (int r = first; r < last; r++)
            {
                string name = fontsShown[r];
                if (GUILayout.Button(name, GUILayout.Height(FontRow)))
                {
                    l.font = name;
                    Later(() => view = View.Layer);
                }
            }
            if (last < fontsShown.Count) GUILayout.Space((fontsShown.Count - last) * row);
            GUILayout.EndScrollView();
            if (GUILayout.Button("Back")) Later(() => view = View.Layer);
        }


        // ---- the pictures there are ---------------------------------------

        // Every flag in the game and our own pictures, four across.
        static void Pictures()
        {
            GUILayout.Label(startFromFlag
                ? "<b>Start from</b> a flag (it becomes the flag's first layer)"
                : "<b>Picture</b>: every flag in the game, and the pictures in GameData/FlagStudio/Pictures", Keystone.Host.Rich);
            if (pictures == null || Event.current.type == EventType.Layout && listedAt < 0f) List();    // again at each opening
            // Only a vertical scrollbar is shown; the grid is four pictures across and fits the
            // width.
            picturesAt = GUILayout.BeginScrollView(picturesAt, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(472f));
            for (int r = 0; r < pictures.Count; r += 4)
            {
                GUILayout.BeginHorizontal();
                for (int i = r; i < r + 4 && i < pictures.Count; i++)
                {
                    GameDatabase.TextureInfo info = pictures[i];
                    GUILayout.BeginVertical(GUILayout.Width(90f));
                    // Each picture's own texture is its button.
                    if (GUILayout.Button(info.texture, GUILayout.Width(86f), GUILayout.Height(56f)))
                    {
                        Later(() => Chose(info.name));
                    }
                    // The label is the name after the last slash, cut to 13 characters and an
                    // ellipsis when it is longer than 14.
                    string label = info.name.Substring(info.name.LastIndexOf('/') + 1);
                    GUILayout.Label(label.Length > 14 ? label.Substring(0, 13) + "…" : label, Keystone.Host.Small, GUILayout.Width(86f));
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            // Back returns to Open when starting a new flag, and to the layer otherwise.
            if (GUILayout.Button("Back")) Later(() => view = startFromFlag ? View.Open : View.Layer);
        }

        // The chosen picture, applied where it was asked for.
        static void Chose(string url)
        {
            Texture2D tex = GameDatabase.Instance.GetTexture(url, false);
            // The texture's aspect, or 1.6 when the texture is not found.
            float aspect = tex != null && tex.height > 0 ? (float)tex.width / tex.height : Design.Aspect;
            if (startFromFlag)
            {
                Design flag = new Design();
                // A new flag with one layer: the picture at full height, as wide as its aspect up
                // to 2, so a 2 to 1 picture gets width 2.
                flag.layers.Add(new Layer { kind = Kind.Picture, picture = url, x = 0.5f, y = 0.5f, h = 1f, w = Mathf.Min(2f, aspect) });
                New(flag);
                startFromFlag = false;
                return;
            }
            // When picking for a layer, nothing happens unless one is chosen.
            if (selected < 0 || selected >= design.layers.Count) return;
            Layer l = design.layers[selected];
            l.kind = Kind.Picture;
            l.picture = url;
            // Width from the current height: height 0.6 and aspect 1.5 give 0.9, and it never goes
            // above 2.
            l.w = Mathf.Min(2f, l.h * aspect);
            view = View.Layer;
        }

        static bool Craft
        {
            // A craft exists in the editor, or in flight while there is an active vessel.
            get { return HighLogic.LoadedSceneIsEditor || (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null); }
        }

        static void Bottom()
        {
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(42f));
            GUI.SetNextControlName(Typed + "name");
            // The name field has the Typed prefix, so typing a name keeps the keys from the game;
            // at most 40 characters, as in Clean.
            design.name = GUILayout.TextField(design.name ?? "", 40, GUILayout.Width(170f));
            if (GUILayout.Button("Save", GUILayout.Width(64f))) Later(() => Save(null));
            // Agency use needs a running game, and the craft button needs Craft.
            GUI.enabled = HighLogic.CurrentGame != null;
            if (GUILayout.Button("Use as agency flag", GUILayout.Width(150f))) Later(() => Save("agency"));
            GUI.enabled = Craft;
            if (GUILayout.Button(HighLogic.LoadedSceneIsFlight ? "Use on this vessel" : "Use on this craft", GUILayout.Width(140f))) Later(() => Save("craft"));
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            // The two sizes a flag is made at.
            if (GUILayout.Button(design.width >= 512 ? "512 x 320" : "256 x 160", GUILayout.Width(86f)))
                design.width = design.width >= 512 ? 256 : 512;
            // Opens the panel for a new flag, a saved design, or a start from a picture.
            if (GUILayout.Button("New, open…", GUILayout.Width(100f))) Later(() => view = View.Open);
            // Close is deferred too, so this pass finishes drawing with the design still in place.
            if (GUILayout.Button("Close", GUILayout.Width(64f))) Later(Close);
            GUILayout.EndHorizontal();
            // A recent message replaces the hint until sayUntil.
            GUILayout.Label(Time.unscaledTime < sayUntil ? said : "Drag on the flag to move the chosen layer. Saved flags go into GameData/FlagStudio/Flags, a flag folder like any other.", Keystone.Host.Small);
        }

        // ---- saving the flag, and putting it into the running game ---------

        // A file name from the design's name: letters, digits, spaces, hyphens
        // and underscores only, so that no path can be made of it, at most 40 long.
        static string Clean(string name)
        {
            StringBuilder text = new StringBuilder();
            // A null name becomes empty, and then Save falls back to "My flag".
            string given = name ?? "";
            for (int r = 0; r < given.Length; r++)
            {
                char c = given[r];
                // char.IsLetterOrDigit accepts letters and digits of any script. "  Flag: One! "
                // becomes "Flag One".
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') text.Append(c);
            }
            string clean = text.ToString().Trim();
            // The cut can leave a trailing space, so it is trimmed again.
            if (clean.Length > 40) clean = clean.Substring(0, 40).Trim();  // what fits the name field
            return clean;
        }

        // Paints the flag at its full size, writes it and its design, puts it
        // into the running game, and then uses it as asked.
        static void Save(string then)
        {
            // An empty clean name becomes "My flag", and the field shows the clean name from then
            // on.
            string clean = Clean(design.name);
            if (clean.Length == 0) clean = "My flag";
            design.name = clean;                    // what the text field showed is what is saved
            try
            {
                int w = design.width, h = design.Height;
                // Unlike the preview, this paint runs on the main thread at full size. Its raw
                // RGBA32 pixels are made into a texture only so that it can be encoded as a PNG.
                byte[] pixels = Painter.Paint(Snapshot(design), w, h);
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(pixels);
                tex.Apply(false);
                byte[] bytes = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);

                Directory.CreateDirectory(Flags);
                // Saving under a name that exists overwrites that flag and its design.
                string path = Path.Combine(Flags, clean + ".png");
                File.WriteAllBytes(path, bytes);
                // The game's URL for the texture: its path under GameData without the extension.
                string url = "FlagStudio/Flags/" + clean;
                Live.Wrote(path, url);
                Moving.Stop(url);

                GameDatabase.TextureInfo info = GameDatabase.Instance.GetTextureInfo(url);
                if (info != null && info.texture != null) Live.Load(info.texture, bytes);   // the same texture the game already holds
                else
                {
                    // When the game does not hold this URL yet, a new texture is made, loaded with
                    // the PNG and added under the URL.
                    Texture2D made = new Texture2D(2, 2, TextureFormat.ARGB32, true);
                    Live.Load(made, bytes);
                    Live.Add(url, path, made);
                }

                // The design is written next to the flag's name, so it can be opened and changed
                // again.
                Directory.CreateDirectory(Designs);
                ConfigNode root = new ConfigNode();
                root.AddNode(design.Save());
                root.Save(Path.Combine(Designs, clean + ".cfg"));

                listedAt = -10f;        // and the lists are made again
                Keystone.Kit.Log("Flag Studio", "saved the flag " + url + " (" + w + " by " + h + ")");
                Say("Saved as " + url + ".");
                // Use runs only after every write has succeeded; an exception skips it and shows
                // the message instead.
                if (then != null) Use(url, then);
            }
            catch (Exception e)
            {
                Keystone.Kit.Log("Flag Studio", "could not save the flag " + clean + ": " + e);
                Say("Could not save it: " + e.Message);
            }
        }

        // Makes the saved flag the agency's, or the craft's in the editor, or the vessel's in flight.
        static void Use(string url, string how)
        {
            if (how == "agency" && HighLogic.CurrentGame != null)
            {
                // The agency's flag is the current game's flagURL.
                HighLogic.CurrentGame.flagURL = url;
                GameEvents.onFlagSelect.Fire(url);      // what the game's own browser fires
                Say("Saved as " + url + ", and it is the agency's flag now.");
            }
            else if (how == "craft")
            {
                if (HighLogic.LoadedSceneIsEditor)
                {
                    EditorLogic.FlagURL = url;
                    GameEvents.onMissionFlagSelect.Fire(url);
                    // A failure while updating the editor's flag button is ignored, since the
                    // craft's flag is already set.
                    try { if (EditorLogic.fetch != null && EditorLogic.fetch.flagBrowserButton != null) EditorLogic.fetch.flagBrowserButton.SetFlag(GameDatabase.Instance.GetTexture(url, false)); } catch (Exception) { }
                    Say("Saved as " + url + ", and it is this craft's flag now.");
                }
                else if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
                {
                    // Every part of the active vessel gets the URL, and each of its flag decals is
                    // told to update its texture.
                    foreach (Part part in FlightGlobals.ActiveVessel.parts)
                    {
                        part.flagURL = url;
                        foreach (FlagDecal decal in part.FindModulesImplementing<FlagDecal>()) decal.UpdateFlagTexture();
                    }
                    Say("Saved as " + url + ", and it is this vessel's flag now.");
                }
            }
        }

        // ---- for testing -----------------------------------------------------

        // A line, naming a control and what it is to be turned to; replies with
        // what the window is then. For testing, none in play otherwise.
        internal static string Test(string arg)
        {
            // The first word is the command and the rest its argument: "move 0.3 0.7" gives "move"
            // and "0.3 0.7".
            string[] parts = (arg ?? "").Trim().Split(new[] { ' ' }, 2);
            string verb = parts[0].ToLowerInvariant();
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            // Opens the window if needed, so commands always work on a design.
            if (!open) Show();
            // touched makes the next Step compare keys and paint if the command changed the
            // design.
            touched = true;

            switch (verb)
            {
                // A number that does not parse is 0, and any number is clamped to the starts there
                // are.
                case "start": int from; int.TryParse(rest, out from); New(Design.Start(Mathf.Clamp(from, 0, Design.Starts.Length - 1))); return "started from " + Design.Starts[Mathf.Clamp(from, 0, Design.Starts.Length - 1)];
                case "words": Remember(); Layer txt = new Layer { kind = Kind.Text }; txt.text = rest.Length > 0 ? rest : "KERBAL"; txt.x = 0.5f; txt.y = 0.8f; txt.h = 0.16f; txt.a = Color.white; txt.bold = true; Add(txt, Form.Rectangle); return "words added";
                case "focus":
                    // "none" makes focusNext empty, which focuses nothing at the next layout.
                    focusNext = rest == "none" ? "" : Typed + (rest.Length > 0 ? rest : "name");
                    return "the keys go to " + (focusNext.Length > 0 ? focusNext : "nothing") + " from the next frame";
                case "view": switch (rest) { case "open": view = View.Open; break; case "pictures": view = View.Pictures; break; case "fonts": view = View.Fonts; break; default: view = View.Layer; break; }; return "the view is " + view;
                case "fonts": return Sources.Installed.Length + " fonts: " + string.Join(", ", Sources.Installed, 0, Math.Min(12, Sources.Installed.Length));
                case "save": Save(null); return said;
                case "craft": Save("craft"); return said;
                case "typing": return "typing " + typing + "; the keys locked from the game: " + InputLockManager.IsLocked((ControlTypes)319882983748136957L);
                case "counts": return Counts() + "; " + Sources.Said();
                case "agency": Save("agency"); return said;
                case "name": design.name = rest; return "named " + rest;
                case "layers": { System.Text.StringBuilder l = new System.Text.StringBuilder(); for (int r = 0; r < design.layers.Count; r++) l.Append(r == selected ? "*" : "").Append(design.layers[r].Title).Append("; "); return l.ToString(); }
                // Both coordinates parse with invariant culture and are set without the drag's
                // clamp; Remember runs first so the move can be undone.
                case "move": if (selected < 0 || selected >= design.layers.Count) return "no layer chosen"; string[] p = rest.Split(' '); float px, py; if (p.Length < 2 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out px) || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out py)) return "move X Y"; Remember(); design.layers[selected].x = px; design.layers[selected].y = py; return "moved to " + px + ", " + py;
                case "text": if (selected < 0 || selected >= design.layers.Count || design.layers[selected].kind != Kind.Text) return "no words chosen"; Remember(); design.layers[selected].text = rest; return "the words are " + rest;
                case "font": if (selected < 0 || selected >= design.layers.Count || design.layers[selected].kind != Kind.Text) return "no words chosen"; Remember(); design.layers[selected].font = rest; return "the font is " + (rest.Length > 0 ? rest : "the game's own");
                case "picture": Remember(); Add(new Layer { kind = Kind.Picture, x = 0.5f, y = 0.5f, w = 0.6f, h = 0.6f }, Form.Rectangle); startFromFlag = false; Chose(rest); return "a picture of " + rest;
                case "blocker": return Blocker.Said();
                // The default reports the message, the length of the painted key, and the design's
                // name and layer count.
                default: return said + " | painted " + (painted ?? "nothing").Length + " | " + (design == null ? "no design" : design.name + ", " + design.layers.Count + " layers");
            }
        }

        // ---- a button beside the game's own flag browser ---------------------

        static Rect besideShown;            // where the button beside was drawn, in screen pixels

        // While the game's flag browser is open and this window is not, a button
        // to open it, below the browser or above it where there is no room.
        internal static void Beside()
        {
            // Nothing is shown while the designer itself is open.
            if (open) return;
            // The button appears only while one of these game locks is held.
            if (!InputLockManager.lockStack.ContainsKey("flagPoleFacility") && !InputLockManager.lockStack.ContainsKey("FlagBrowser")) return;

            // Scaled as the game's own windows are.
            if (HighLogic.Skin != null) GUI.skin = HighLogic.Skin;
            // The game's scale, clamped as in Scale but not shrunk to fit the screen.
            float scale = Mathf.Clamp(GameSettings.UI_SCALE, 0.5f, 2.5f);
            Matrix4x4 was = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float W = Screen.width / scale, H = Screen.height / scale;

            // Without the browser's place, the button is centred at the top of the screen.
            Rect where = new Rect(W * 0.5f - 160f, 10f, 320f, 64f);
            Rect browser;
            if (ListOnScreen(out browser))
            {
                // The browser's rect is in screen pixels, so it is divided by the scale into
                // points, and the button is centred on it and kept on screen.
                float x = Mathf.Clamp(browser.center.x / scale - 160f, 0f, Mathf.Max(0f, W - 320f));
                float below = browser.yMax / scale + 6f, above = browser.yMin / scale - 70f;
                // Below the browser when 64 points fit under it, otherwise above when there is
                // room, otherwise the default at the top.
                if (below + 64f <= H) where = new Rect(x, below, 320f, 64f);
                else if (above >= 0) where = new Rect(x, above, 320f, 64f);
            }
            // Kept in screen pixels, since the shield works in them.
            besideShown = new Rect(where.x * scale, where.y * scale, where.width * scale, where.height * scale);
            besideFrame = Time.frameCount;      // and the shield with it

            GUILayout.BeginArea(where);
            if (GUILayout.Button("Design a flag (Flag Studio)", GUILayout.Height(30f))) Toggle();
            GUILayout.Label("Saved flags join this list when it is next opened.", Keystone.Host.Small);
            GUILayout.EndArea();

            GUI.matrix = was;
        }

        /// <summary>
        /// Filled by GetWorldCorners on each call and reused instead of being allocated every
        /// frame.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];

        // Where the game's flag browser is on the screen, if it is shown; it is
        // looked for at most twice a second while it is not found.
        static float listSought = -10f;
        /// <summary>
        /// The browser found by the last search; it is kept while it exists.
        /// </summary>
        static FlagBrowser list;
        /// <summary>
        /// The browser's dialog field, looked up once by reflection whether public or not.
        /// </summary>
        static FieldInfo listWindow;

        static bool ListOnScreen(out Rect where)
        {
            where = default(Rect);
            // While no browser is found, a search runs at most every half second.
            if (list == null && Time.unscaledTime - listSought > 0.5f)
            {
                listSought = Time.unscaledTime;
                list = UnityEngine.Object.FindObjectOfType<FlagBrowser>();
            }
            if (list == null) return false;
            // If the field is not found, listWindow stays null, the lookup is repeated on later
            // calls, and the browser counts as not shown.
            if (listWindow == null) listWindow = typeof(FlagBrowser).GetField("dialog", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PopupDialog dialog = listWindow == null ? null : listWindow.GetValue(list) as PopupDialog;
            RectTransform area = dialog != null ? dialog.transform as RectTransform : null;
            Camera camera = KSP.UI.UIMasterController.Instance != null ? KSP.UI.UIMasterController.Instance.uiCamera : null;
            if (area == null || camera == null) return false;
            area.GetWorldCorners(corners);
            // Corners 0 and 2 are the bottom left and the top right; screen y counts from the
            // bottom, so it is flipped to count from the top.
            Vector2 low = RectTransformUtility.WorldToScreenPoint(camera, corners[0]), high = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            where = Rect.MinMaxRect(low.x, Screen.height - high.y, high.x, Screen.height - low.y);
            // A rect of 50 pixels or less either way counts as not shown.
            return where.width > 50 && where.height > 50;
        }

        /// <summary>
        /// Toolbar labels in the order of the Kind and Colouring values, which the code casts to
        /// and from int.
        /// </summary>
        static readonly string[] Kinds = { "Shape", "Words", "Picture" };
        static readonly string[] Paints = { "One colour", "Fading", "Stripes" };
        /// <summary>
        /// The four directions that run picks between.
        /// </summary>
        static readonly string[] Runs = { "Across", "Down", "Rising", "Falling" };

        // A palette of flag colours, two rows of eight.
        static readonly Color[] Palette =
        {
            Hex("C8102E"), Hex("8D1B3D"), Hex("FF8200"), Hex("FFCD00"), Hex("E8C547"),
            Hex("009A44"), Hex("00573F"), Hex("7BC043"),
            Hex("75AADB"), Hex("0072CE"), Hex("0033A0"), Hex("012169"), Hex("5B2C83"),
            Hex("7B3F00"), Hex("FFFFFF"), Hex("000000")
        };

        // ---- painting off the frame ----------------------------------------

        // A paint under way on the thread pool.
        sealed class Painting
        {
            /// <summary>
            /// The snapshot the worker paints, with its glyphs and images made on the main thread.
            /// </summary>
            public Design design;
            public string key;
            /// <summary>
            /// volatile, and set last by the worker, so Step reads bytes or failed only after it
            /// sees true.
            /// </summary>
            public volatile bool done;
            public int w, h;
            public byte[] bytes;
            public string failed;
        }
        /// <summary>
        /// Starts true so the first Step paints; Window sets it for every event but layout and
        /// repaint.
        /// </summary>
        static bool touched = true;     // a control has been used since what is shown

        static bool letKeysGo;          // the field lets the keys go at the next drawing, after a click outside
        /// <summary>
        /// -10 so neither shield is cast before the first drawing.
        /// </summary>
        static int drawnFrame = -10;    // the window, drawn - for the shield
        static int besideFrame = -10;   // likewise, for the button beside the game's own browser
    }
}
