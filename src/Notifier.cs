using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SteamAD;

/// <summary>Toast notifications with multi-toast queue, plus quest messages.</summary>
internal static class Notifier
{
    /// <summary>
    /// Waiting toasts. Draw moves them into Showing, which never holds more than MaxShown at once.
    /// </summary>
    private static readonly List<Toast> Queue = new List<Toast>();
    private static readonly List<Toast> Showing = new List<Toast>();
    private const float Life = 5.5f;
    private const int MaxShown = 3;

    /// <summary>Empties all toasts on game reset.</summary>
    internal static void Clear() { Queue.Clear(); Showing.Clear(); }

    /// <summary>Queues a toast; duplicates dedupe by entry and completion flag.</summary>
    internal static void Push(Entry e, bool complete)
    {
        // A Notifications value of zero or below turns off both the toast and its chime.
        if (e == null || Cfg.Notifications.Value <= 0) return;
        // Only waiting toasts are deduped. Once a toast has moved to Showing, the same entry and
        // flag can queue again.
        for (int i = 0; i < Queue.Count; i++) if (Queue[i].E == e && Queue[i].Complete == complete) return;
        // At 12 waiting toasts further pushes are dropped with no chime, so a burst cannot pile up
        // without limit.
        if (Queue.Count >= 12) return;
        Queue.Add(new Toast { E = e, Complete = complete });
        Chime(complete);
    }

    /// <summary>
    /// Quest progress toast. Repeated updates replace the single queued toast for that quest
    /// (progress count can grow) instead of adding more.
    /// </summary>
    internal static void PushGoal(Entry e, bool complete, St gained)
    {
        if (e == null || Cfg.Notifications.Value <= 0) return;
        // The head is built here so a replaced goal toast carries the latest step counts.
        string head = complete ? Translation.T("n_goal_done") : Translation.T("n_goal_progress", e.StepsDone, e.StepsTotal);
        string line = Names.Of(e);
        if (!complete && gained != St.None)
        {
            // One quest step may advance many times; name the first newly completed condition.
            St firstStep = St.None;
            // The pick follows Panel.StepOrder, not the bit order of the flags.
            for (int i = 0; i < Panel.StepOrder.Length; i++)
                if ((gained & Panel.StepOrder[i]) != 0) { firstStep = Panel.StepOrder[i]; break; }
            if (firstStep != St.None) line += " - " + Panel.StepName(e, firstStep);
        }
        for (int i = 0; i < Queue.Count; i++)
        {
            // Only a goal toast still waiting is updated in place, and it does not chime again. A
            // plain toast for the same entry is left alone.
            if (Queue[i].E == e && Queue[i].Goal)
            {
                Queue[i].Complete = complete;
                Queue[i].Head = head;
                Queue[i].Line = line;
                return;
            }
        }
        if (Queue.Count >= 12) return;
        Queue.Add(new Toast { E = e, Complete = complete, Goal = true, Head = head, Line = line });
        Chime(complete);
    }

    private static bool _audioResolved;
    private static MethodInfo _clipCreate, _clipSetData, _playAt;
    private static object _clipSmall, _clipBig;
    private static float _lastChime;

    /// <summary>
    /// AudioClip.Create / AudioSource.PlayClipAtPoint through reflection: UnityEngine.AudioModule is
    /// not in the compile references. Every step is wrapped, so a missing API degrades to a silent
    /// toast, never an error.
    /// </summary>
    private static void ResolveAudio()
    {
        if (_audioResolved) return;
        // This is set before the lookup so a failed lookup is not retried on every chime. The
        // sound then stays off for the session.
        _audioResolved = true;
        try
        {
            Type clip = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
            Type src = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (clip == null || src == null) return;
            _clipCreate = clip.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            _clipSetData = clip.GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            _playAt = src.GetMethod("PlayClipAtPoint", new[] { clip, typeof(Vector3), typeof(float) });
        }
        catch { }
    }

    private static object MakeClip(float[] notes, float step)
    {
        if (_clipCreate == null || _clipSetData == null) return null;
        const int SampleRate = 22050;
        // Samples per note. For example, 22050 * 0.35 truncates to 7717 for the small clip; 22050
        // * 0.22 gives 4851, times 3 notes = 14553 for the big one.
        int samplesPerNote = (int)(SampleRate * step);
        float[] data = new float[samplesPerNote * notes.Length];
        for (int k = 0; k < notes.Length; k++)
            for (int i = 0; i < samplesPerNote; i++)
            {
                float t = i / (float)SampleRate;
                // Short attack, exponential decay on what's left of the tone - no click at either end.
                float envelope = Mathf.Exp(-5f * i / samplesPerNote) * Mathf.Min(1f, i / 200f);
                // A fundamental plus a quarter-strength octave. The peak is at most 1.25 * 0.28 =
                // 0.35, well inside -1..1.
                data[k * samplesPerNote + i] = (Mathf.Sin(6.2831855f * notes[k] * t) + 0.25f * Mathf.Sin(12.566371f * notes[k] * t)) * 0.28f * envelope;
            }
        // The arguments are name, length in samples, one channel, the sample rate, and no
        // streaming.
        object clip = _clipCreate.Invoke(null, new object[] { "SAD.chime", data.Length, 1, SampleRate, false });
        if (clip != null) _clipSetData.Invoke(clip, new object[] { data, 0 });
        return clip;
    }

    /// <summary>
    /// One tiny synthesized tone, played at the camera, and rate-limited so a burst of
    /// near-simultaneous toasts makes one sound, not a chord.
    /// </summary>
    internal static void Chime(bool big)
    {
        if (Cfg.Sound == null || !Cfg.Sound.Value || Cfg.Notifications.Value <= 0) return;
        float now = Time.unscaledTime;
        // Uses unscaled time so pause or time scale does not affect the window. The stamp is taken
        // before playback, so a failed play still starts the 0.5 s gap.
        if (now - _lastChime < 0.5f) return;
        _lastChime = now;
        try
        {
            ResolveAudio();
            if (_playAt == null) return;
            // Clips are built once and cached. A null result is retried on the next chime.
            if (_clipSmall == null) _clipSmall = MakeClip(new[] { 880f }, 0.35f);
            if (_clipBig == null) _clipBig = MakeClip(new[] { 659f, 880f, 1319f }, 0.22f); // E5 A5 E6
            object clip = big ? _clipBig : _clipSmall;
            if (clip == null) return;
            Camera cam = Camera.main;
            // Without a main camera the sound plays at the world origin, at volume 0.5.
            _playAt.Invoke(null, new object[] { clip, cam != null ? cam.transform.position : Vector3.zero, 0.5f });
        }
        catch { }
    }

    /// <summary>Remembers when char-select loading finished so the spinner can settle into OK.</summary>
    internal static void FlashReady() => _readyUntil = Time.unscaledTime + 4f;

    /// <summary>True while any toast (or the ready flash) wants a GUI repaint.</summary>
    internal static bool Active { get { return Queue.Count > 0 || Showing.Count > 0 || (Cfg.NotifyReady.Value && (Discovery.Waiting || Time.unscaledTime < _readyUntil)); } }

    /// <summary>
    /// -1 means not checked yet. The install state is read once and kept.
    /// </summary>
    private static int _uqolInstalled = -1;
    private static float _readyUntil;

    /// <summary>Cached texts for the loading banner.</summary>
    private static readonly TextMemo _mLoading = new();
    private static readonly TextMemo _mDone = new();

    /// <summary>Screen side for toasts: 0 right, 1 left. Auto keeps them opposite UQoL's log feed.</summary>
    internal static int Side
    {
        get
        {
            // Explicit sides win; only Auto follows UQoL.
            int configuredSide = Cfg.NotifySide != null ? Cfg.NotifySide.Value : -1;
            // Any explicit value above 1 means left.
            if (configuredSide >= 0) return configuredSide <= 1 ? configuredSide : 1;
            // Auto: UQoL's log in corner 1 or 3 (right side) moves the toasts to the left.
            if (_uqolInstalled < 0) _uqolInstalled = Integration.UqolInstalled ? 1 : 0;
            if (_uqolInstalled == 0) return 0;
            int feedCorner = UqolData.FeedCorner; // -1 while unknown
            // With UQoL present but its corner still unknown, the toasts go left.
            if (feedCorner < 0) return 1;
            return feedCorner == 1 || feedCorner == 3 ? 1 : 0;
        }
    }

    /// <summary>Top edge of the toast, picked from the Height setting with clamping against UQoL's log.</summary>
    private static float ToastTop(float s)
    {
        int heightSetting = Cfg.NotifyHeight != null ? Cfg.NotifyHeight.Value : 1;
        // Height 0 sits near the top, 2 at mid-screen, and anything else at about 30%.
        float top = heightSetting <= 0 ? Mathf.Max(120f * s, Screen.height * 0.12f)
                  : heightSetting >= 2 ? Screen.height * 0.5f
                            : Mathf.Max(300f * s, Screen.height * 0.3f);
        // ...and out of UQoL's log when both are on the same side. 136 is UQoL's own bottom offset.
        int feedCorner = UqolData.FeedCorner;
        // This maps the feed's corner to Side's encoding (1 or 3 become 0) and acts only when the
        // feed is on the toasts' side.
        if (feedCorner >= 0 && (feedCorner == 1 || feedCorner == 3 ? 0 : 1) == Side)
        {
            // 34 px per feed line, scaled by FeedSize percent. For example, 5 lines at size 100
            // and scale 1 give 170 px.
            float feedH = UqolData.FeedLines * 34f * (UqolData.FeedSize / 100f) * s;
            // 3 * 64 + 2 * 8 = 208, so 216 covers a full stack.
            float toastH = 216f * s;                            // 3 stacked toasts at worst
            // Top corners push the toasts below the feed. Bottom corners lift them above it, but
            // never above 78 px.
            if (feedCorner <= 1) { float feedTop = 76f * s + feedH + 12f * s; if (top < feedTop) top = feedTop + 70f * s; }
            else { float feedBot = Screen.height - 136f * s - feedH - 12f * s; if (top + toastH > feedBot) top = Mathf.Max(78f * s, feedBot - toastH); }
        }
        return top;
    }

    private static void DrawLoading()
    {
        bool building = Discovery.Waiting;
        bool okFlash = !building && Time.unscaledTime < _readyUntil;
        if (!building && !okFlash) return;
        Ui.Ensure();
        float s = Ui.Scale;
        float w = 310f * s, h = 60f * s;
        // Bottom corner only on the right side at the default height.
        bool bottom = Side == 0 && (Cfg.NotifyHeight == null || Cfg.NotifyHeight.Value == 1);
        float x = Side == 0 ? Screen.width - w - 24f * s : 24f * s, y = bottom ? Screen.height - h - 24f * s : Mathf.Max(8f * s, ToastTop(s) - h - 8f * s); // above our toasts
        Rect r = new Rect(x, y, w, h);
        // The OK flash fades out over the last 0.8 s of its 4 s.
        float alpha = okFlash ? Mathf.Clamp01((_readyUntil - Time.unscaledTime) / 0.8f) : 1f;
        // Alpha and dot colours change GUI.color, so it is restored at the end.
        Color before = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        Ui.FillRect(r, Ui.Bg);
        Ui.Frame(r, Mathf.Max(1f, 2f * s), okFlash ? Ui.Green : Ui.Line);
        Vector2 center = new Vector2(r.x + 30f * s, r.y + h * 0.5f);
        if (building)
        {
            // Eight dots orbiting, the head the strongest and each one after it fading - a spinner rather than
            // a progress bar alone.
            float t = Time.unscaledTime * 8f;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                // t grows by 8 per second, so the head moves one dot every 1/8 s and makes one
                // full turn per second.
                float trail = Mathf.Repeat(t - i, 8f);                  // 0 at the head, up to 8 behind it
                float lum = 1f - trail / 8f;                            // 1 at the head, fading behind it
                float d = (4f + 3f * lum) * s;
                GUI.color = new Color(1f, 0.78f, 0.2f, alpha * (0.25f + 0.75f * lum));
                Ui.FillRect(new Rect(center.x + Mathf.Cos(a) * 15f * s - d * 0.5f, center.y + Mathf.Sin(a) * 15f * s - d * 0.5f, d, d), Ui.Gold);
            }
            GUI.color = new Color(1f, 1f, 1f, alpha);
        }
        else
        {
            // Ready: an OK where the spinner was.
            Ui.Centered(new Rect(center.x - 15f * s, center.y - 15f * s, 30f * s, 30f * s), "OK", Ui.OkText);
        }
        float tx = r.x + 62f * s, tw = r.width - 74f * s;
        Ui.Label(new Rect(tx, r.y + 7f * s, tw, 18f * s), Plugin.Name, Ui.Badge);
        if (building)
        {
            int pct = Mathf.RoundToInt(Catalog.Progress * 100f);
            // Before the build starts there is no honest fraction; say so instead of a 0%.
            string state = Catalog.Building ? _mLoading.T("loading_pct", pct) : Translation.T("loading_wait");
            Ui.Label(new Rect(tx, r.y + 26f * s, tw, 18f * s), state, Ui.Small);
            Ui.Bar(new Rect(tx, r.y + 46f * s, tw, 5f * s), Catalog.Building ? Catalog.Progress : 0f, Ui.BarFill);
        }
        else
            Ui.Label(new Rect(tx, r.y + 26f * s, tw, 18f * s), _mDone.T("loading_done", GameAccess.KeyName(Cfg.PanelKey.Value)), Ui.OkText);
        GUI.color = before;
    }

    internal static void Draw()
    {
        // Expiry and queue movement happen once per frame, only on the repaint pass.
        if (Event.current.type != EventType.Repaint) return;
        if (Cfg.NotifyReady.Value) DrawLoading();
        float now = Time.unscaledTime;
        // Expired toasts are removed first so the freed slots refill in the same frame. The loop
        // runs in reverse so RemoveAt keeps indices valid.
        for (int i = Showing.Count - 1; i >= 0; i--) if (now - Showing[i].Start > Life) Showing.RemoveAt(i);
        while (Showing.Count < MaxShown && Queue.Count > 0)
        {
            Toast t = Queue[0];
            Queue.RemoveAt(0);
            // Life counts from being shown, not from being queued.
            t.Start = now;
            Showing.Add(t);
        }
        if (Showing.Count == 0) return;
        Ui.Ensure();
        float s = Ui.Scale;
        float w = 330f * s, h = 64f * s;
        float x = Side == 0 ? Screen.width - w - 24f * s : 24f * s, top = ToastTop(s);
        for (int i = 0; i < Showing.Count; i++)
        {
            Toast t = Showing[i];
            // Fades in over 0.25 s and out over the last 0.6 s. For example, at age 5.2 the alpha
            // is (5.5 - 5.2) / 0.6 = 0.5.
            float age = now - t.Start, a = Mathf.Clamp01(Mathf.Min(age / 0.25f, (Life - age) / 0.6f));
            Color before = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            Rect box = new Rect(x, top + i * (h + 8f * s), w, h);
            Ui.FillRect(box, Ui.Bg);
            Ui.Frame(box, Mathf.Max(1f, 2f * s), t.Complete ? Ui.Gold : Ui.Line);
            Ui.FillRect(new Rect(box.x, box.y, 4f * s, box.height), t.Complete ? Ui.Green : Ui.Gold);
            Rect icon = new Rect(box.x + 12f * s, box.y + 6f * s, h - 12f * s, h - 12f * s);
            Panel.DrawSlot(icon, t.E, true);
            Panel.DrawEntryIcon(Ui.Inset(icon, 0.12f), t.E, Color.white);
            float tx = icon.xMax + 12f * s;
            // Plain toasts leave Head and Line null and fall back to the generic texts.
            Ui.Label(new Rect(tx, box.y + 8f * s, box.width - (tx - box.x) - 10f * s, 20f * s), t.Head ?? Translation.T(t.Complete ? "n_completed" : "n_discovered"), t.Complete ? Ui.OkText : Ui.Badge);
            Ui.Label(new Rect(tx, box.y + 28f * s, box.width - (tx - box.x) - 10f * s, 28f * s), t.Line ?? Names.Of(t.E), Ui.Small);
            GUI.color = before;
        }
    }

    private sealed class Toast
    {
        internal Entry E;
        internal bool Complete;
        internal float Start;
        internal bool Goal;          // "Quest progress" style: reuses one toast per quest instead of many
        internal string Head, Line;  // explicit lines for goal toasts
    }
}
