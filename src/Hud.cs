/*
 * Builds a screen-space overlay HUD at runtime for the local player's technique. It has a tilted
 * bottom-right panel with the technique name, grade, cursed-energy bar, two skill rows and a
 * status line. It also has a centred toast, banner and progress bar, and a notification card at
 * the right edge. The static entry points (Notify, Toast, Banner, FlashNoEnergy) go through Ensure
 * to create the single Hud lazily, then write timestamps and text that Update reads every frame to
 * fade, expire and redraw. SyncedSetting pairs a BepInEx config entry with an optional override,
 * and SyncedAdapter exposes it to lobby sync as ISynced.
 */
using System.Collections;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace JujutsuCompany;

public class Hud : MonoBehaviour
{
    /// <summary>
    /// Set only by Ensure; Unity's overloaded null check makes a destroyed Hud count as missing, so
    /// the next static call builds a fresh one.
    /// </summary>
    public static Hud Instance;

    static readonly Color Paper = new Color(0.93f, 0.91f, 0.86f);
    static readonly Color Muted = new Color(0.68f, 0.67f, 0.7f);

    Canvas canvas;
    RectTransform panel;
    TMPro.TextMeshProUGUI title;
    TMPro.TextMeshProUGUI grade;
    TMPro.TextMeshProUGUI ceNum;
    TMPro.TextMeshProUGUI ceLabel;
    TMPro.TextMeshProUGUI status;
    TMPro.TextMeshProUGUI toast;
    TMPro.TextMeshProUGUI banner;
    TMPro.TextMeshProUGUI progressText;
    UnityEngine.UI.Image ceFill;
    UnityEngine.UI.Image ceGhost;
    UnityEngine.UI.Image underline;
    UnityEngine.UI.Image progressFill;
    GameObject progressRoot;
    Color toastColor = Color.white;
    /// <summary>
    /// A negative value means no banner expiry is pending, so Update skips the clear check.
    /// </summary>
    float bannerUntil = -1f;

    // ---------------------------------------------------------- notify

    readonly System.Collections.Generic.Queue<(string, string, Color)> notifyQueue = new System.Collections.Generic.Queue<(string, string, Color)>();
    /// <summary>
    /// Starts far in the past so the first TickNotify sees the slot as free and can dequeue at
    /// once; with that age the fade formula also gives alpha 0.
    /// </summary>
    float notifyStart = -100f;
    /// <summary>
    /// Each card owns the slot for this many seconds before the next queued one replaces it.
    /// </summary>
    const float NotifyTime = 4.5f;

    RectTransform notifyRoot;
    CanvasGroup notifyGroup;
    UnityEngine.UI.Image notifyAccent;
    TMPro.TextMeshProUGUI notifyHeader;
    TMPro.TextMeshProUGUI notifyBody;

    /// <summary>
    /// Only enqueues; the card appears on a later Update, once any card already showing has had its
    /// full NotifyTime.
    /// </summary>
    public static void Notify(string header, string body, Color color)
    {
        Ensure();
        Instance.notifyQueue.Enqueue((header, body, color));
    }

    /// <summary>
    /// Advances the single card slot each frame: it swaps in the next queued card when the slot is
    /// free, then derives alpha and accent wipe from the card's age.
    /// </summary>
    void TickNotify()
    {
        var age = Time.time - notifyStart;
        if (age > NotifyTime && notifyQueue.Count > 0)
        {
            var (h, b, c) = notifyQueue.Dequeue();
            notifyHeader.text = h.ToUpperInvariant();
            notifyHeader.color = Paper;
            // The accent stroke takes the caller's colour darkened to 75% and made nearly opaque.
            notifyAccent.color = new Color(c.r * 0.75f, c.g * 0.75f, c.b * 0.75f, 0.95f);
            notifyBody.text = b;
            notifyStart = Time.time;
            // Resetting age makes this frame's fade and wipe start from zero for the new card.
            age = 0f;
        }
        // Fade in over 0.25 s, hold, fade out over the last 0.5 s: age 0.1 gives 0.4, age 2 gives
        // 1, age 4.25 gives 0.5, age 4.5 and beyond give 0, so an empty queue leaves the card
        // invisible.
        var t = age < 0.25f ? age / 0.25f : (age > 4.0f ? Mathf.Clamp01((NotifyTime - age) / 0.5f) : 1f);
        notifyGroup.alpha = Mathf.Clamp01(t);
        notifyAccent.fillAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.35f));
    }

    /// <summary>
    /// Builds the hidden notification card; its CanvasGroup alpha stays 0 until TickNotify shows a
    /// card.
    /// </summary>
    void BuildNotify()
    {
        var g = new GameObject("Notify", typeof(RectTransform));
        g.transform.SetParent(transform, false);
        notifyRoot = (RectTransform)g.transform;
        // anchored to the middle of the right edge
        notifyRoot.anchorMin = notifyRoot.anchorMax = new Vector2(1f, 0.5f);
        notifyRoot.pivot = new Vector2(1f, 0.5f);
        // 30 units in from the right edge and 140 above its middle, tilted 1.5 degrees.
        notifyRoot.anchoredPosition = new Vector2(-30f, 140f);
        notifyRoot.sizeDelta = new Vector2(460f, 110f);
        notifyRoot.localRotation = Quaternion.Euler(0, 0, 1.5f);
        notifyGroup = g.AddComponent<CanvasGroup>();
        notifyGroup.alpha = 0f;

        Img(notifyRoot, HudArt.Smear, new Color(0, 0, 0, 0.72f), new Vector2(0, -4), new Vector2(520, 150));
        notifyAccent = Img(notifyRoot, HudArt.Stroke, FX.Purple, new Vector2(-30, 26), new Vector2(380, 30));
        // Filled horizontally so TickNotify's fillAmount wipes the stroke in from the left over
        // 0.35 s.
        notifyAccent.type = UnityEngine.UI.Image.Type.Filled;
        notifyAccent.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
        notifyAccent.color = FX.Purple;

        notifyHeader = Text(notifyRoot, "", 22, TMPro.TextAlignmentOptions.Left, new Vector2(-14, 26), new Vector2(380, 30), Color.white);
        notifyHeader.fontStyle = TMPro.FontStyles.Bold;
        notifyHeader.characterSpacing = 6;
        notifyHeader.enableAutoSizing = true;
        notifyHeader.fontSizeMin = 12f;
        notifyHeader.fontSizeMax = 22f;
        Shadow(notifyHeader);

        notifyBody = Text(notifyRoot, "", 16, TMPro.TextAlignmentOptions.TopLeft, new Vector2(-4, -18), new Vector2(400, 52), Paper);
        notifyBody.enableWordWrapping = true;
        notifyBody.enableAutoSizing = true;
        notifyBody.fontSizeMin = 11f;
        notifyBody.fontSizeMax = 16f;
    }

    /// <summary>
    /// AddComponent runs Awake right away on the new active object, so all UI elements exist before
    /// Instance is assigned and callers can write to them immediately.
    /// </summary>
    public static void Ensure()
    {
        if (Instance != null) return;
        var go = new GameObject("JJK_HUD");
        Instance = go.AddComponent<Hud>();
    }

    /// <summary>
    /// Borrows the game's chat font when the game HUD exists; text created while it is absent keeps
    /// the TextMeshPro default font, because the font is set only at creation.
    /// </summary>
    TMPro.TMP_FontAsset Font => HUDManager.Instance != null && HUDManager.Instance.chatText != null
        ? HUDManager.Instance.chatText.font : null;

    /// <summary>
    /// Makes a child label centred on its parent, with wrapping off and raycasts off so the HUD
    /// never intercepts pointer input; callers switch on wrapping or auto-size afterwards.
    /// </summary>
    TMPro.TextMeshProUGUI Text(Transform parent, string txt, float size, TMPro.TextAlignmentOptions align, Vector2 pos, Vector2 sizeDelta, Color color)
    {
        var g = new GameObject("T", typeof(RectTransform));
        g.transform.SetParent(parent, false);
        var t = g.AddComponent<TMPro.TextMeshProUGUI>();
        if (Font != null) t.font = Font;
        t.text = txt;
        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        var rt = (RectTransform)g.transform;
        rt.anchoredPosition = pos;
        rt.sizeDelta = sizeDelta;
        return t;
    }

    /// <summary>Adds a soft underlay shadow to the text.</summary>
    static void Shadow(TMPro.TextMeshProUGUI t)
    {
        try
        {
            // fontMaterial gives this label its own material instance, so the underlay changes
            // only this text; any exception just leaves the label without a shadow.
            var m = t.fontMaterial;
            m.EnableKeyword("UNDERLAY_ON");
            m.SetColor("_UnderlayColor", new Color(0, 0, 0, 0.8f));
            m.SetFloat("_UnderlayOffsetX", 0.6f);
            m.SetFloat("_UnderlayOffsetY", -0.6f);
            m.SetFloat("_UnderlaySoftness", 0.4f);
        }
        catch { }
    }

    /// <summary>
    /// Makes a non-raycast child image centred on its parent; the pivot defaults to the centre
    /// unless one is passed.
    /// </summary>
    UnityEngine.UI.Image Img(Transform parent, Sprite sprite, Color c, Vector2 pos, Vector2 size, Vector2? pivot = null)
    {
        var g = new GameObject("I", typeof(RectTransform));
        g.transform.SetParent(parent, false);
        var img = g.AddComponent<UnityEngine.UI.Image>();
        img.sprite = sprite;
        img.color = c;
        img.raycastTarget = false;
        var rt = (RectTransform)g.transform;
        rt.pivot = pivot ?? new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return img;
    }

    /// <summary>
    /// Builds every element once. The scaler uses a 1920x1080 reference with an even width/height
    /// match, so all sizes and offsets below are in reference pixels.
    /// </summary>
    void Awake()
    {
        canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var cs = gameObject.AddComponent<UnityEngine.UI.CanvasScaler>();
        cs.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(1920, 1080);
        cs.matchWidthOrHeight = 0.5f;

        var p = new GameObject("Panel", typeof(RectTransform));
        p.transform.SetParent(transform, false);
        panel = (RectTransform)p.transform;
        // Anchored and pivoted at the bottom-right corner; Update sets its position and scale
        // every frame from config.
        panel.anchorMin = panel.anchorMax = new Vector2(1f, 0f);
        panel.pivot = new Vector2(1f, 0f);
        panel.sizeDelta = new Vector2(440, 330);
        panel.localRotation = Quaternion.Euler(0, 0, 2f); // who said UI has to be square

        // Shadow smear behind the whole panel
        var shadow = Img(panel, HudArt.Smear, new Color(0f, 0f, 0f, 0.5f), new Vector2(-10, -6), new Vector2(560, 380));
        shadow.rectTransform.anchorMin = shadow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);

        // Technique name: huge, italic
        title = Text(panel, "", 34, TMPro.TextAlignmentOptions.BottomRight, new Vector2(10, 138), new Vector2(420, 44), Paper);
        title.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.Italic;
        title.characterSpacing = 4;
        title.enableAutoSizing = true;
        title.fontSizeMin = 16f;
        title.fontSizeMax = 34f;
        Shadow(title);

        // Rotated stroke under the title, like a hand drew it
        underline = Img(panel, HudArt.Stroke, FX.Blue, new Vector2(30, 112), new Vector2(300, 12));
        // Turning the stroke 180 degrees mirrors the brush shape under the title.
        underline.rectTransform.localRotation = Quaternion.Euler(0, 0, 180f);

        grade = Text(panel, "", 19, TMPro.TextAlignmentOptions.TopRight, new Vector2(10, 88), new Vector2(420, 24), Muted);
        grade.characterSpacing = 7;
        grade.fontStyle = TMPro.FontStyles.Bold;
        Shadow(grade);

        ceLabel = Text(panel, "CURSED ENERGY", 12, TMPro.TextAlignmentOptions.BottomLeft, new Vector2(-12, 60), new Vector2(400, 18), Muted);
        ceLabel.characterSpacing = 10;
        ceNum = Text(panel, "", 22, TMPro.TextAlignmentOptions.BottomRight, new Vector2(-4, 58), new Vector2(400, 28), Paper);
        ceNum.fontStyle = TMPro.FontStyles.Bold;
        Shadow(ceNum);

        // Energy bar: dark track, ghost trail, filled brush stroke
        Img(panel, HudArt.Stroke, new Color(0f, 0f, 0f, 0.65f), new Vector2(-12, 36), new Vector2(420, 34));
        // Track, ghost and fill share one rect; later siblings draw on top, so the fill covers the
        // ghost, which covers the dark track.
        ceGhost = Img(panel, HudArt.Stroke, new Color(1f, 1f, 1f, 0.3f), new Vector2(-12, 36), new Vector2(420, 34));
        ceGhost.type = UnityEngine.UI.Image.Type.Filled;
        ceGhost.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
        ceFill = Img(panel, HudArt.Stroke, FX.Blue, new Vector2(-12, 36), new Vector2(420, 34));
        ceFill.type = UnityEngine.UI.Image.Type.Filled;
        ceFill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;

        // The two skill rows sit 22 and 94 units below the panel centre.
        row1 = MakeRow(new Vector2(0, -22));
        row2 = MakeRow(new Vector2(0, -94));

        status = Text(panel, "", 14, TMPro.TextAlignmentOptions.TopLeft, new Vector2(-12, -158), new Vector2(400, 40), Muted);
        status.enableWordWrapping = true;
        status.enableAutoSizing = true;
        status.fontSizeMin = 10f;
        status.fontSizeMax = 14f;

        // Toast, banner and progress are parented to the canvas root, not the panel, so they stay
        // visible when Update deactivates the panel.
        toast = Text(transform, "", 24, TMPro.TextAlignmentOptions.Center, new Vector2(0, -230), new Vector2(1400, 40), Color.white);
        toast.characterSpacing = 2;
        Shadow(toast);

        banner = Text(transform, "", 56, TMPro.TextAlignmentOptions.Center, new Vector2(0, 300), new Vector2(1800, 84), Color.white);
        banner.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.Italic;
        banner.characterSpacing = 6;
        Shadow(banner);

        progressRoot = new GameObject("Progress", typeof(RectTransform));
        progressRoot.transform.SetParent(transform, false);
        ((RectTransform)progressRoot.transform).anchoredPosition = new Vector2(0, -150);
        Img(progressRoot.transform, HudArt.Smear, new Color(0, 0, 0, 0.45f), new Vector2(0, 6), new Vector2(560, 110));
        Img(progressRoot.transform, HudArt.Stroke, new Color(0f, 0f, 0f, 0.7f), Vector2.zero, new Vector2(440, 30));
        progressFill = Img(progressRoot.transform, HudArt.Stroke, FX.Purple, Vector2.zero, new Vector2(440, 30));
        progressFill.type = UnityEngine.UI.Image.Type.Filled;
        progressFill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
        progressText = Text(progressRoot.transform, "", 16, TMPro.TextAlignmentOptions.Center, new Vector2(0, 30), new Vector2(440, 24), Paper);
        progressText.characterSpacing = 8;
        Shadow(progressText);
        // Hidden until Update sees a non-negative technique progress.
        progressRoot.SetActive(false);

        // Built last, so the card is the last sibling and draws over every other element.
        BuildNotify();
    }

    // -------------------------------------------------------- skill rows

    class SkillRow
    {
        /// <summary>
        /// The elements of one skill row, plus per-row state that UpdateRow carries from frame to
        /// frame.
        /// </summary>
        public RectTransform Root;
        public UnityEngine.UI.Image Seal;     // the enso stroke, rotates
        public UnityEngine.UI.Image SealGlow; // behind it
        public UnityEngine.UI.Image Sweep;    // cooldown wipe, radial
        public TMPro.TextMeshProUGUI Key;
        public TMPro.TextMeshProUGUI Name;
        public TMPro.TextMeshProUGUI Cost;
        public TMPro.TextMeshProUGUI Hint;
        /// <summary>
        /// Accumulated seal rotation in degrees.
        /// </summary>
        public float Spin;
        /// <summary>
        /// Cooldown state from the previous frame, used to detect the frame a cooldown ends.
        /// </summary>
        public bool WasCooling;
        /// <summary>
        /// Time the last cooldown ended; starting at -10 keeps the ready flash at zero until a real
        /// cooldown finishes.
        /// </summary>
        public float ReadyFlash = -10f;
    }

    SkillRow row1, row2;

    /// <summary>
    /// Stacks glow, dark disc, radial sweep, enso seal and key label on one centre at x -180, with
    /// the text columns to the right. The glow starts fully transparent.
    /// </summary>
    SkillRow MakeRow(Vector2 pos)
    {
        var r = new SkillRow();
        var g = new GameObject("Skill", typeof(RectTransform));
        g.transform.SetParent(panel, false);
        r.Root = (RectTransform)g.transform;
        r.Root.anchoredPosition = pos;
        r.Root.sizeDelta = new Vector2(420, 64);

        r.SealGlow = Img(r.Root, HudArt.Glow, new Color(0.4f, 0.8f, 1f, 0f), new Vector2(-180, 0), new Vector2(110, 110));
        Img(r.Root, HudArt.Disc, new Color(0f, 0f, 0f, 0.55f), new Vector2(-180, 0), new Vector2(50, 50));
        r.Sweep = Img(r.Root, HudArt.Disc, new Color(0.35f, 0.5f, 0.85f, 0.45f), new Vector2(-180, 0), new Vector2(50, 50));
        r.Sweep.type = UnityEngine.UI.Image.Type.Filled;
        r.Sweep.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
        r.Sweep.fillOrigin = 2; // top
        // The sweep starts at the top and runs counter-clockwise, shrinking as the cooldown runs
        // down.
        r.Sweep.fillClockwise = false;
        r.Seal = Img(r.Root, HudArt.Enso, Paper, new Vector2(-180, 0), new Vector2(72, 72));
        // A random start angle keeps the two rows' seals out of step.
        r.Spin = UnityEngine.Random.Range(0f, 360f);

        r.Key = Text(r.Root, "", 20, TMPro.TextAlignmentOptions.Center, new Vector2(-180, 0), new Vector2(46, 30), FX.Gold);
        r.Key.fontStyle = TMPro.FontStyles.Bold;
        r.Key.enableAutoSizing = true;
        r.Key.fontSizeMin = 9f;
        r.Key.fontSizeMax = 20f;
        Shadow(r.Key);
        r.Name = Text(r.Root, "", 22, TMPro.TextAlignmentOptions.BottomLeft, new Vector2(48, 20), new Vector2(300, 28), Paper);
        r.Name.fontStyle = TMPro.FontStyles.Bold;
        r.Name.enableAutoSizing = true;
        r.Name.fontSizeMin = 13f;
        r.Name.fontSizeMax = 22f;
        Shadow(r.Name);
        r.Cost = Text(r.Root, "", 15, TMPro.TextAlignmentOptions.BottomRight, new Vector2(-12, 21), new Vector2(400, 24), new Color(0.6f, 0.8f, 1f));
        r.Cost.characterSpacing = 2;
        r.Hint = Text(r.Root, "", 13, TMPro.TextAlignmentOptions.TopLeft, new Vector2(48, -13), new Vector2(300, 30), Muted);
        r.Hint.enableWordWrapping = true;
        r.Hint.enableAutoSizing = true;
        r.Hint.fontSizeMin = 9f;
        r.Hint.fontSizeMax = 13f;
        // Negative line spacing packs wrapped hint lines closer together.
        r.Hint.lineSpacing = -14;
        return r;
    }

    /// <summary>
    /// Replaces any current toast; it stays visible 2.5 s, and Update fades its alpha over the
    /// final 0.5 s.
    /// </summary>
    public static void Toast(string text, Color color)
    {
        Ensure();
        Instance.toast.text = text;
        Instance.toastColor = color;
        Instance.toastUntil = Time.time + 2.5f;
    }

    /// <summary>Big screen banner. null hides it.</summary>
    public static void Banner(string text, Color color, float duration = 0.25f)
    {
        Ensure();
        // With the default 0.25 s duration, the banner disappears a quarter-second after the last
        // call unless it is called again.
        if (text == null)
        {
            Instance.banner.text = "";
            Instance.bannerUntil = -1f;
        }
        else
        {
            Instance.banner.text = text;
            Instance.banner.color = color;
            Instance.bannerUntil = Time.time + duration;
        }
    }

    public static void FlashNoEnergy()
    {
        Ensure();
        // Opens a 0.5 s window in which Update blinks the energy bar red and white.
        Instance.noEnergyFlash = Time.time + 0.5f;
        Toast("Not enough cursed energy", FX.Red);
    }

    /// <summary>
    /// Both start at 0, so the toast is invisible and there is no red flash until the first call.
    /// </summary>
    float toastUntil, noEnergyFlash;
    float ghostCE = 0f;

    static string KeyName(UnityEngine.InputSystem.InputAction a, string fallback) => Inputs.Label(a, fallback);

    /// <summary>
    /// Redraws one skill row from the technique's values. The cost gets a smaller CE suffix, and
    /// the key slot shows the remaining cooldown instead of the key while cooling.
    /// </summary>
    void UpdateRow(SkillRow r, string key, string name, string cost, string hint, float cdEnd, float cdTotal, bool active, Color accent)
    {
        r.Name.text = name;
        r.Cost.text = string.IsNullOrEmpty(cost) ? "" : cost + " <size=70%>CE</size>";
        r.Hint.text = hint;

        var remaining = cdEnd - Time.time;
        var cooling = remaining > 0f;
        // Cooling last frame but not this frame marks the moment the skill became ready, which
        // starts the glow flash.
        if (r.WasCooling && !cooling) r.ReadyFlash = Time.time;
        r.WasCooling = cooling;

        if (cooling)
        {
            // 12.3 s left shows "12"; 3.27 s shows "3.3".
            r.Key.text = remaining >= 10f ? $"{remaining:0}" : $"{remaining:0.0}";
            r.Key.color = Paper;
            // Fraction of the cooldown left, with the total floored at 0.01 to avoid dividing by
            // zero: 3 s of 10 gives a 0.3 sweep.
            r.Sweep.fillAmount = Mathf.Clamp01(remaining / Mathf.Max(0.01f, cdTotal));
        }
        else
        {
            r.Key.text = key;
            r.Key.color = FX.Gold;
            r.Sweep.fillAmount = 0f;
        }

        // The seal spins fast when active and crawls otherwise.
        r.Spin += Time.deltaTime * (active ? 140f : 6f);
        r.Seal.rectTransform.localRotation = Quaternion.Euler(0, 0, -r.Spin);
        r.Seal.color = active
            ? Color.Lerp(accent, Color.white, 0.25f + 0.25f * Mathf.Sin(Time.time * 8f))
            : (cooling ? new Color(Paper.r, Paper.g, Paper.b, 0.35f) : Paper);

        // Falls from 1 to 0 over the 0.5 s after ReadyFlash: 0.25 s later it is 0.5, so the glow
        // alpha is 0.4.
        var flash = Mathf.Clamp01(1f - (Time.time - r.ReadyFlash) / 0.5f);
        // While the skill is active the glow pulses between 0.35 and 0.75 alpha.
        var glowA = active ? 0.55f + 0.2f * Mathf.Sin(Time.time * 8f) : flash * 0.8f;
        r.SealGlow.color = new Color(accent.r, accent.g, accent.b, glowA);
        r.Name.color = active ? Color.Lerp(Paper, accent, 0.6f) : (cooling ? Muted : Paper);
    }

    /// <summary>
    /// Runs every frame; the toast, banner and notification timers advance even while the panel or
    /// canvas is hidden.
    /// </summary>
    void Update()
    {
        // Don't let the HUD float over the quick menu.
        var local = JJK.Local;
        var menuOpen = local != null && local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;
        // Hiding only the canvas keeps all state and timers running underneath.
        canvas.enabled = HUDManager.Instance != null && !menuOpen;

        TickNotify();

        // toast fade
        var tcol = Mathf.Clamp01((toastUntil - Time.time) / 0.5f);
        toast.color = new Color(toastColor.r, toastColor.g, toastColor.b, tcol);
        if (bannerUntil >= 0f && Time.time > bannerUntil) { banner.text = ""; bannerUntil = -1f; }

        var tech = Runner.Tech;
        // The panel needs the config switch, a technique runner, a living local player and an
        // assigned technique.
        var show = Cfg.ShowHud.Value && tech != null && JJK.Local != null && !JJK.Local.isPlayerDead && JJK.LocalTechnique != Technique.None;
        panel.gameObject.SetActive(show);

        // technique progress bar, only while one is in progress
        var prog = tech != null && show ? tech.Progress : -1f;
        progressRoot.SetActive(prog >= 0);
        if (prog >= 0)
        {
            progressFill.fillAmount = Mathf.Clamp01(prog);
            // Progress 0.427 reads as the label plus "42%".
            progressText.text = $"{tech.ProgressLabel.ToUpperInvariant()}  {Mathf.FloorToInt(prog * 100)}%";
        }

        // Everything below dereferences tech, which show guarantees is non-null.
        if (!show) return;

        var sc = Cfg.HudScale.Value;
        panel.localScale = Vector3.one * sc;
        // Base position is 40 left and 60 up from the bottom-right corner, shifted by the config
        // offsets.
        panel.anchoredPosition = new Vector2(-40 + Cfg.HudOffsetX.Value, 60 + Cfg.HudOffsetY.Value);

        // --- identity ---
        var accent = JJK.LocalGrade == Grade.SixEyes ? new Color(0.4f, 0.95f, 1f)
                   : JJK.LocalGrade == Grade.High ? FX.Purple
                   : JJK.LocalGrade == Grade.Moderate ? FX.Blue
                   : new Color(0.6f, 0.65f, 0.8f);
        // The accent chosen above by grade tints the grade text, underline, energy bar and active
        // skills.
        title.text = JJK.Pretty(JJK.LocalTechnique).ToUpperInvariant();
        grade.text = JJK.Pretty(JJK.LocalGrade).ToUpperInvariant();
        grade.color = accent;
        underline.color = new Color(accent.r, accent.g, accent.b, 0.9f);

        // --- cursed energy bar ---
        var cap = Mathf.Max(1, JJK.MaxCE);
        var ce = Mathf.Clamp01(JJK.CE / cap);
        // The ghost never drops below current CE, so it jumps up on gain but eases down at rate 3
        // per second on loss, leaving a pale trail of recent spending: ghost 100, CE 60 and a
        // 0.016 s frame give 98.08.
        ghostCE = Mathf.Max(JJK.CE, Mathf.Lerp(ghostCE, JJK.CE, Time.deltaTime * 3f));
        ceFill.fillAmount = ce;
        ceGhost.fillAmount = Mathf.Clamp01(ghostCE / cap);
        // During the no-energy window the bar blinks red to white five times a second; otherwise
        // it pulses between 85% and full accent over a 2.5 s cycle.
        ceFill.color = Time.time < noEnergyFlash ? Color.Lerp(FX.Red, Color.white, Mathf.PingPong(Time.time * 10f, 1f))
                     : Color.Lerp(accent * 0.85f, accent, Mathf.PingPong(Time.time * 0.8f, 1f));
        // Shows floored current CE with the cap smaller and in the muted colour.
        ceNum.text = $"{Mathf.FloorToInt(JJK.CE)}<size=60%><color=#{ColorUtility.ToHtmlStringRGB(Muted)}> / {cap}</color></size>";

        // --- skills ---
        var k1 = KeyName(Inputs.Instance?.Skill1, "3");
        var k2 = KeyName(Inputs.Instance?.Skill2, "4");
        UpdateRow(row1, k1, tech.Skill1Name, tech.Cost1, tech.Hint1, tech.Cd1, tech.Cd1Total, tech.Skill1Active, accent);
        UpdateRow(row2, k2, tech.Skill2Name, tech.Cost2, tech.Hint2, tech.Cd2, tech.Cd2Total, tech.Skill2Active, accent);

        // --- status line ---
        status.text = tech.Status;
    }

}

/// <summary>
/// Value returns the override while one is set and otherwise the config entry's own value; the
/// implicit conversion lets a setting be used wherever a T is expected.
/// </summary>
public class SyncedSetting<T>
{
    public ConfigEntry<T> Entry;
    /// <summary>
    /// Written only through SyncedAdapter, which sets the flag after the override value has been
    /// stored.
    /// </summary>
    internal bool HasOverride;
    internal T OverrideValue;
    public T Value => HasOverride ? OverrideValue : Entry.Value;

    public static implicit operator T(SyncedSetting<T> s) => s.Value;
}

/// <summary>Wraps a config entry as the lobby-sync interface.</summary>
internal class SyncedAdapter<T> : ISynced
{
    readonly SyncedSetting<T> s;
    public SyncedAdapter(SyncedSetting<T> s) => this.s = s;

    /// <summary>
    /// Identifies the setting by config section and key joined with a pipe.
    /// </summary>
    public string Key => $"{s.Entry.Definition.Section}|{s.Entry.Definition.Key}";
    /// <summary>
    /// Serializes the local entry's value, never the override.
    /// </summary>
    public string Serialize() => s.Entry.GetSerializedValue();
    public void ApplyOverride(string raw)
    {
        // Parses the incoming text with BepInEx's TOML converter; if parsing or the cast fails,
        // the exception is swallowed and the previous override state stays as it was.
        try { s.OverrideValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T)); s.HasOverride = true; }
        catch { }
    }
    /// <summary>
    /// Reverts to the config entry; the stale OverrideValue is kept but ignored.
    /// </summary>
    public void ClearOverride() => s.HasOverride = false;
}
