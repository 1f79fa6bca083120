/*
 * Provides the mod's plugin entry point and an in-game IMGUI menu for editing per-tab item weights
 * and mod switches. Awake binds the config entries into static fields that patch classes read
 * directly, loads the weight and category files, and installs Harmony patches, two of them by hand
 * against the game's cursor and character-input methods. Update flips the menu's visibility on the
 * toggle key; OnGUI draws only while it is open, first re-applying a changed theme and rebuilding
 * styles when needed. DrawWindow then shows the Presets page, the Options page, or the weight list
 * of the selected tab. Weight edits go through Cats and Core.Reapply, and within this class only
 * the Apply Changes button calls LootData.PopulateLootData. Icons, poison flags and generated
 * textures are cached in static collections for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SeldaVel
{
    /// <summary>
    /// The single plugin component. Instance fields hold menu state that only the drawing code
    /// uses, while static fields carry config entries, theme colours and caches that other classes
    /// reach through Plugin.
    /// </summary>
    [BepInPlugin(GUID, "SeldaVel Randomizer", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin to BepInEx, this string is also the Harmony instance id
        /// in Awake.
        /// </summary>
        public const string GUID = "seldavel.peak.eltatec";
        /// <summary>
        /// Shown in the window title and in the load message Awake logs.
        /// </summary>
        public const string VERSION = "3.3.7";

        /// <summary>
        /// Set from the plugin's own Logger in Awake; it is null before that.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Assigned in Awake so that static code can reach the live component.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Every entry is static and stays null until Awake binds it. That is why Mul and Active
        /// wrap their reads in try/catch.
        /// </summary>
        internal static ConfigEntry<bool>    Enabled;
        internal static ConfigEntry<bool>    RandomizePools;
        internal static ConfigEntry<bool>    RandomizeVines;
        internal static ConfigEntry<bool>    Observe;
        /// <summary>
        /// The only entry bound with a plain description string instead of the "Hidden" tagged
        /// description.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<int>     Theme;
        internal static ConfigEntry<bool>    ShowIcons;
        /// <summary>
        /// Stores the raw saved value; readers go through Mul, which clamps it.
        /// </summary>
        internal static ConfigEntry<float>   CountMul;
        internal static ConfigEntry<bool>    Giga;

        /// <summary>
        /// Read elsewhere together with SuperBeanCount and BeanForce. In this class they are only
        /// edited in DrawSuperBean.
        /// </summary>
        internal static ConfigEntry<bool>    SuperBean;
        internal static ConfigEntry<int>     SuperBeanCount;
        internal static ConfigEntry<float>   BeanForce;
        /// <summary>
        /// With the ~force x 0.02 rule from the config text, 1300 is about 26 m/s.
        /// </summary>
        internal const  float BEAN_FORCE_DEFAULT = 1300f;
        /// <summary>
        /// Caps both the bound acceptable range and any value typed into the Bean Force field.
        /// </summary>
        internal const  float BEAN_FORCE_MAX     = 3000f;

        // what is typed into the Bean Force field right now - kept as TEXT because a field holding a
        // float snaps back the instant it is misread (a trailing ",", "130" during "1300", "abc")
        internal static string _beanForceText;

        /// <summary>
        /// DrawWindow sets this back to true on every frame it draws, so turning it off through the
        /// menu is not possible.
        /// </summary>
        internal static ConfigEntry<bool>    Cleanup;
        internal static ConfigEntry<float>   CleanupKeepRadius;
        internal static ConfigEntry<float>   CleanupDepth;
        internal static ConfigEntry<int>     CleanupPerFrame;

        /// <summary>
        /// Bound here with empty meaning Default, as its description says. This class never reads
        /// or writes it.
        /// </summary>
        internal static ConfigEntry<string>  LastPreset;

        /// <summary>
        /// Clamped view of CountMul: a saved 0.5 reads as 1 and a saved 12 reads as 10. Any
        /// exception, such as CountMul still being null before Awake, yields 1.
        /// </summary>
        internal static float Mul
        {
            get
            {
                try { return Mathf.Clamp(CountMul.Value, 1f, 10f); } catch { return 1f; }
            }
        }

        /// <summary>
        /// Created in Awake under GUID. Both PatchAll and the two hand-made patches go through it.
        /// </summary>
        Harmony _harmony;
        /// <summary>
        /// Visibility flag. Update toggles it, the X button clears it, OnGUI returns early while it
        /// is false, and MenuCapturesInput reports it.
        /// </summary>
        bool _show;
        const float PAD = 8f;
        /// <summary>
        /// LH is the standard control height and TH the taller title and row step. Many layouts
        /// hardcode 24, 25 and 28 around them.
        /// </summary>
        const float LH = 22f;
        /// <summary>
        /// Also the height reserved for the status line at the window's bottom edge on the pop-up
        /// pages.
        /// </summary>
        const float TH = 26f;
        /// <summary>
        /// Starting position and size. GUI.Window hands back the dragged rect every frame and OnGUI
        /// stores it here, so a move persists while the game runs.
        /// </summary>
        Rect _win = new Rect(70, 60, 1170, 900);
        /// <summary>
        /// Scroll offset of the item list. Every tab switch resets it to zero so a new tab opens at
        /// its top.
        /// </summary>
        Vector2 _scroll;
        bool _stylesReady;
        /// <summary>
        /// Search text. A digits-only value filters by weight instead of by name, see DrawWindow.
        /// </summary>
        string _filter = "";
        /// <summary>
        /// One-line feedback shown in the footer or at the window bottom. Most actions overwrite
        /// it.
        /// </summary>
        string _status = "";
        /// <summary>
        /// Key of the selected tab. It is compared case-insensitively against the tab arrays and
        /// Cats group names.
        /// </summary>
        string _cat = "Global";

        /// <summary>
        /// All styles are built by InitStyles from the current theme colours and stay null until
        /// the first frame in which the menu is drawn.
        /// </summary>
        GUIStyle _sWin;
        GUIStyle _sTitle;
        GUIStyle _sLabel;
        GUIStyle _sName;
        GUIStyle _sNum;
        GUIStyle _sBtn;
        GUIStyle _sHead;
        GUIStyle _sField;
        GUIStyle _sRow;
        GUIStyle _sRowAlt;
        GUIStyle _sRowLoaded;
        GUIStyle _sFieldDark;

        // menu look
        static Color BgWindow = new Color(0.847f, 0.820f, 0.722f, 1f);
        /// <summary>
        /// Theme colours are mutable statics that SetTheme overwrites. Their starting values equal
        /// the twelve colours of case 0 (Classic) in ApplyTheme.
        /// </summary>
        static Color BgTitle  = new Color(0.360f, 0.530f, 0.370f, 1f);
        static Color TxtTitle = new Color(0.940f, 0.930f, 0.850f, 1f);
        static Color BgRow    = new Color(0.900f, 0.880f, 0.790f, 1f);
        static Color BgRowAlt = new Color(0.860f, 0.840f, 0.760f, 1f);
        static Color TxtLabel = new Color(0.160f, 0.170f, 0.130f, 1f);
        static Color TxtHeader= new Color(0.220f, 0.420f, 0.260f, 1f);
        static Color TxtButton= new Color(0.970f, 0.970f, 0.950f, 1f);
        static Color TxtDead  = new Color(0.450f, 0.450f, 0.450f, 1f);

        static Color ColOn    = new Color(0.300f, 0.500f, 0.330f, 1f);
        static Color ColOff   = new Color(0.550f, 0.520f, 0.450f, 1f);
        static Color ColClose = new Color(0.470f, 0.440f, 0.390f, 1f);
        /// <summary>
        /// These two are not parameters of SetTheme; they are derived there from the window colour.
        /// Theme and ThemeIndex both start at 0, so OnGUI's change check does not fire and these
        /// fixed starting values are the ones drawn until another theme is picked.
        /// </summary>
        static Color BgFieldHi  = new Color(0.280f, 0.290f, 0.260f, 1f);
        static Color TxtFieldHi = new Color(0.970f, 0.970f, 0.940f, 1f);
        /// <summary>
        /// Zero-weight red and partial orange are readonly and do not change with the theme.
        /// </summary>
        static readonly Color ColZero   = new Color(0.700f, 0.340f, 0.300f, 1f);
        static readonly Color ColOrange = new Color(0.720f, 0.450f, 0.160f, 1f);

        /// <summary>
        /// A saved Theme value indexes this array, and ApplyTheme's case numbers 0 to 23 follow the
        /// same order. Adding a name without a matching case leaves that index drawing the previous
        /// colours.
        /// </summary>
        internal static readonly string[] ThemeNames = new string[] {
            "Classic", "Pink", "Black", "Ocean", "Forest", "Mocha", "Midnight", "Slate",
            "Plum",    "Nord", "Crimson","Sand",  "Lavender","Rose","Teal","Steel",
            "Olive",   "Wine", "Denim", "Bronze", "Stone", "Fog", "Clay", "Moss"
        };

        /// <summary>
        /// Copies the twelve given colours into the statics, then derives the highlighted-field
        /// colours. It does not rebuild styles; callers must clear _stylesReady for the change to
        /// show.
        /// </summary>
        static void SetTheme(Color win, Color tit, Color titTxt, Color row, Color rowAlt,
            Color txt, Color head, Color btnTxt, Color dead, Color on, Color off, Color close)
        {
            BgWindow = win; BgTitle = tit; TxtTitle = titTxt; BgRow = row; BgRowAlt = rowAlt;
            TxtLabel = txt; TxtHeader = head; TxtButton = btnTxt; TxtDead = dead;
            ColOn = on; ColOff = off; ColClose = close;
            // the highlighted field has to stay LEGIBLE on the window beneath it, so its colour is
            // derived from the theme: light theme -> a darker lift, dark theme -> a lighter fill.
            float lum = 0.299f * win.r + 0.587f * win.g + 0.114f * win.b;
            // Rec. 601 luma weights. Classic's window gives 0.299*0.847 + 0.587*0.820 +
            // 0.114*0.722 ≈ 0.82, so it counts as light; Black's gives about 0.11, so it counts as
            // dark.
            if (lum > 0.5f)
            {
                // Light window: scale toward a dark fill. Classic gives (0.448, 0.439, 0.395), a
                // mid-dark field behind near-white text.
                BgFieldHi = C(win.r * 0.34f + 0.16f, win.g * 0.34f + 0.16f, win.b * 0.34f + 0.15f);
                TxtFieldHi = C(0.970f, 0.970f, 0.950f);
            }
            else
            {
                // Dark window: add 0.22 per channel, capped at 1. Black (0.106, 0.114, 0.129)
                // becomes (0.326, 0.334, 0.349).
                BgFieldHi = C(Mathf.Min(1f, win.r + 0.22f),
                              Mathf.Min(1f, win.g + 0.22f),
                              Mathf.Min(1f, win.b + 0.22f));
                TxtFieldHi = C(0.970f, 0.970f, 0.960f);
            }
        }

        /// <summary>
        /// Selects a theme by index and pushes its colours through SetTheme. The index it actually
        /// used is left in ThemeIndex.
        /// </summary>
        internal static void ApplyTheme(int t)
        {
            // Out-of-range values fall back to Classic: -1 and 30 both become 0. OnGUI relies on
            // ThemeIndex to write the corrected value back to the config.
            ThemeIndex = (t < 0 || t >= ThemeNames.Length) ? 0 : t;
            switch (ThemeIndex)
            {
                // Argument order for every case: window, title bar, title text, row, alternate
                // row, label text, header text, button text, dead text, on, off, close.
                case 0:  SetTheme(C(0.847f,0.820f,0.722f), C(0.360f,0.530f,0.370f), C(0.940f,0.930f,0.850f), C(0.900f,0.880f,0.790f), C(0.860f,0.840f,0.760f), C(0.160f,0.170f,0.130f), C(0.220f,0.420f,0.260f), C(0.970f,0.970f,0.950f), C(0.450f,0.450f,0.450f), C(0.300f,0.500f,0.330f), C(0.550f,0.520f,0.450f), C(0.470f,0.440f,0.390f)); break; // Classic - warm paper
                case 1:  SetTheme(C(0.914f,0.898f,0.882f), C(0.741f,0.482f,0.573f), C(0.996f,0.980f,0.976f), C(0.945f,0.933f,0.925f), C(0.878f,0.859f,0.847f), C(0.216f,0.184f,0.196f), C(0.573f,0.314f,0.420f), C(0.996f,0.984f,0.980f), C(0.478f,0.443f,0.451f), C(0.729f,0.463f,0.557f), C(0.792f,0.765f,0.761f), C(0.612f,0.573f,0.573f)); break; // Pink - rose mauve
                case 2:  SetTheme(C(0.106f,0.114f,0.129f), C(0.114f,0.243f,0.443f), C(0.902f,0.941f,1.000f), C(0.161f,0.173f,0.196f), C(0.196f,0.212f,0.243f), C(0.878f,0.898f,0.925f), C(0.451f,0.686f,0.949f), C(0.965f,0.973f,1.000f), C(0.573f,0.612f,0.663f), C(0.161f,0.396f,0.647f), C(0.243f,0.267f,0.310f), C(0.322f,0.353f,0.404f)); break; // Black - cool dark
                case 3:  SetTheme(C(0.882f,0.906f,0.925f), C(0.196f,0.412f,0.478f), C(0.957f,0.976f,0.980f), C(0.933f,0.949f,0.961f), C(0.843f,0.875f,0.902f), C(0.129f,0.176f,0.204f), C(0.157f,0.376f,0.443f), C(0.976f,0.984f,0.988f), C(0.427f,0.482f,0.510f), C(0.231f,0.451f,0.514f), C(0.616f,0.667f,0.702f), C(0.518f,0.565f,0.600f)); break; // Ocean - sea blue
                case 4:  SetTheme(C(0.098f,0.129f,0.114f), C(0.169f,0.349f,0.259f), C(0.910f,0.949f,0.925f), C(0.145f,0.184f,0.161f), C(0.180f,0.224f,0.196f), C(0.855f,0.898f,0.871f), C(0.514f,0.769f,0.612f), C(0.949f,0.976f,0.957f), C(0.549f,0.612f,0.573f), C(0.208f,0.408f,0.310f), C(0.243f,0.290f,0.263f), C(0.322f,0.376f,0.345f)); break; // Forest - deep green
                case 5:  SetTheme(C(0.129f,0.110f,0.098f), C(0.400f,0.278f,0.192f), C(0.965f,0.937f,0.902f), C(0.184f,0.157f,0.141f), C(0.224f,0.192f,0.173f), C(0.906f,0.878f,0.847f), C(0.831f,0.663f,0.443f), C(0.976f,0.957f,0.937f), C(0.612f,0.573f,0.541f), C(0.451f,0.322f,0.224f), C(0.290f,0.255f,0.235f), C(0.376f,0.341f,0.318f)); break; // Mocha - coffee
                case 6:  SetTheme(C(0.078f,0.082f,0.129f), C(0.180f,0.196f,0.353f), C(0.902f,0.914f,0.973f), C(0.114f,0.122f,0.180f), C(0.149f,0.161f,0.231f), C(0.839f,0.855f,0.925f), C(0.514f,0.573f,0.878f), C(0.941f,0.949f,0.988f), C(0.510f,0.529f,0.596f), C(0.216f,0.243f,0.427f), C(0.180f,0.192f,0.259f), C(0.259f,0.275f,0.353f)); break; // Midnight - deep indigo
                case 7:  SetTheme(C(0.133f,0.141f,0.149f), C(0.286f,0.310f,0.333f), C(0.945f,0.949f,0.957f), C(0.188f,0.200f,0.212f), C(0.239f,0.251f,0.263f), C(0.878f,0.886f,0.894f), C(0.616f,0.667f,0.714f), C(0.957f,0.961f,0.969f), C(0.541f,0.557f,0.573f), C(0.318f,0.345f,0.373f), C(0.227f,0.239f,0.251f), C(0.310f,0.325f,0.341f)); break; // Slate - neutral grey
                case 8:  SetTheme(C(0.114f,0.078f,0.129f), C(0.353f,0.192f,0.396f), C(0.965f,0.925f,0.973f), C(0.169f,0.118f,0.188f), C(0.216f,0.153f,0.239f), C(0.902f,0.855f,0.914f), C(0.784f,0.549f,0.859f), C(0.973f,0.949f,0.980f), C(0.573f,0.510f,0.596f), C(0.376f,0.235f,0.416f), C(0.235f,0.192f,0.251f), C(0.318f,0.263f,0.337f)); break; // Plum - deep violet
                case 9:  SetTheme(C(0.180f,0.204f,0.251f), C(0.298f,0.376f,0.459f), C(0.925f,0.937f,0.957f), C(0.231f,0.259f,0.322f), C(0.263f,0.298f,0.369f), C(0.851f,0.871f,0.902f), C(0.533f,0.753f,0.816f), C(0.937f,0.949f,0.965f), C(0.545f,0.573f,0.616f), C(0.310f,0.396f,0.475f), C(0.243f,0.271f,0.333f), C(0.302f,0.333f,0.396f)); break; // Nord - arctic
                case 10: SetTheme(C(0.114f,0.071f,0.078f), C(0.376f,0.149f,0.169f), C(0.973f,0.925f,0.925f), C(0.169f,0.106f,0.114f), C(0.216f,0.137f,0.145f), C(0.910f,0.855f,0.855f), C(0.855f,0.518f,0.529f), C(0.980f,0.949f,0.949f), C(0.596f,0.510f,0.514f), C(0.400f,0.180f,0.196f), C(0.243f,0.176f,0.184f), C(0.322f,0.251f,0.259f)); break; // Crimson - deep red
                case 11: SetTheme(C(0.925f,0.898f,0.851f), C(0.545f,0.451f,0.325f), C(0.980f,0.965f,0.941f), C(0.957f,0.937f,0.898f), C(0.878f,0.847f,0.792f), C(0.204f,0.180f,0.149f), C(0.451f,0.365f,0.251f), C(0.980f,0.973f,0.961f), C(0.510f,0.482f,0.443f), C(0.588f,0.494f,0.365f), C(0.729f,0.694f,0.635f), C(0.639f,0.608f,0.557f)); break; // Sand - dry gold
                case 12: SetTheme(C(0.918f,0.906f,0.949f), C(0.427f,0.365f,0.573f), C(0.973f,0.969f,0.988f), C(0.949f,0.941f,0.973f), C(0.867f,0.851f,0.918f), C(0.180f,0.165f,0.220f), C(0.404f,0.337f,0.545f), C(0.976f,0.973f,0.988f), C(0.494f,0.482f,0.529f), C(0.478f,0.412f,0.627f), C(0.706f,0.686f,0.769f), C(0.612f,0.588f,0.678f)); break; // Lavender - pale purple
                case 13: SetTheme(C(0.149f,0.114f,0.114f), C(0.510f,0.310f,0.286f), C(0.976f,0.941f,0.929f), C(0.208f,0.157f,0.157f), C(0.259f,0.196f,0.196f), C(0.925f,0.878f,0.871f), C(0.878f,0.647f,0.588f), C(0.980f,0.961f,0.957f), C(0.612f,0.541f,0.533f), C(0.529f,0.337f,0.310f), C(0.278f,0.216f,0.212f), C(0.361f,0.290f,0.286f)); break; // Rose - terracotta
                case 14: SetTheme(C(0.063f,0.137f,0.161f), C(0.086f,0.376f,0.478f), C(0.906f,0.961f,0.976f), C(0.090f,0.192f,0.224f), C(0.118f,0.243f,0.282f), C(0.839f,0.918f,0.937f), C(0.325f,0.769f,0.855f), C(0.937f,0.976f,0.988f), C(0.475f,0.561f,0.588f), C(0.106f,0.400f,0.494f), C(0.141f,0.235f,0.267f), C(0.216f,0.318f,0.353f)); break; // Teal - deep teal
                case 15: SetTheme(C(0.271f,0.294f,0.325f), C(0.161f,0.220f,0.298f), C(0.949f,0.961f,0.973f), C(0.337f,0.365f,0.400f), C(0.392f,0.424f,0.463f), C(0.914f,0.929f,0.945f), C(0.678f,0.784f,0.878f), C(0.965f,0.973f,0.980f), C(0.663f,0.686f,0.714f), C(0.208f,0.302f,0.408f), C(0.349f,0.376f,0.412f), C(0.412f,0.443f,0.478f)); break; // Steel - cool grey
                case 16: SetTheme(C(0.271f,0.290f,0.212f), C(0.204f,0.263f,0.129f), C(0.957f,0.965f,0.933f), C(0.337f,0.361f,0.263f), C(0.392f,0.420f,0.310f), C(0.918f,0.929f,0.886f), C(0.741f,0.831f,0.573f), C(0.969f,0.973f,0.949f), C(0.663f,0.678f,0.612f), C(0.271f,0.353f,0.176f), C(0.341f,0.361f,0.278f), C(0.412f,0.431f,0.341f)); break; // Olive - muted green-brown
                case 17: SetTheme(C(0.310f,0.235f,0.243f), C(0.267f,0.145f,0.157f), C(0.973f,0.949f,0.949f), C(0.384f,0.294f,0.302f), C(0.443f,0.345f,0.353f), C(0.941f,0.910f,0.910f), C(0.902f,0.678f,0.686f), C(0.980f,0.965f,0.965f), C(0.706f,0.663f,0.663f), C(0.353f,0.196f,0.212f), C(0.376f,0.302f,0.310f), C(0.447f,0.376f,0.384f)); break; // Wine
                case 18: SetTheme(C(0.212f,0.271f,0.353f), C(0.114f,0.243f,0.400f), C(0.941f,0.957f,0.976f), C(0.267f,0.337f,0.427f), C(0.310f,0.392f,0.494f), C(0.898f,0.922f,0.953f), C(0.588f,0.749f,0.918f), C(0.957f,0.969f,0.984f), C(0.643f,0.678f,0.729f), C(0.161f,0.310f,0.494f), C(0.278f,0.337f,0.416f), C(0.341f,0.404f,0.486f)); break; // Denim
                case 19: SetTheme(C(0.322f,0.263f,0.176f), C(0.298f,0.204f,0.098f), C(0.976f,0.957f,0.925f), C(0.396f,0.325f,0.220f), C(0.455f,0.376f,0.259f), C(0.945f,0.918f,0.871f), C(0.914f,0.769f,0.482f), C(0.980f,0.969f,0.949f), C(0.706f,0.671f,0.612f), C(0.400f,0.290f,0.145f), C(0.388f,0.337f,0.251f), C(0.463f,0.408f,0.318f)); break; // Bronze
                case 20: SetTheme(C(0.678f,0.659f,0.627f), C(0.373f,0.353f,0.310f), C(0.965f,0.957f,0.941f), C(0.741f,0.722f,0.690f), C(0.612f,0.592f,0.561f), C(0.149f,0.141f,0.125f), C(0.290f,0.271f,0.235f), C(0.973f,0.969f,0.957f), C(0.400f,0.392f,0.373f), C(0.427f,0.404f,0.361f), C(0.573f,0.557f,0.529f), C(0.502f,0.486f,0.459f)); break; // Stone
                case 21: SetTheme(C(0.643f,0.667f,0.694f), C(0.318f,0.345f,0.388f), C(0.949f,0.961f,0.973f), C(0.706f,0.729f,0.757f), C(0.576f,0.600f,0.631f), C(0.118f,0.133f,0.153f), C(0.239f,0.271f,0.318f), C(0.961f,0.969f,0.980f), C(0.376f,0.396f,0.424f), C(0.365f,0.400f,0.451f), C(0.541f,0.565f,0.596f), C(0.463f,0.490f,0.522f)); break; // Fog
                case 22: SetTheme(C(0.741f,0.647f,0.596f), C(0.435f,0.290f,0.235f), C(0.973f,0.949f,0.937f), C(0.800f,0.714f,0.667f), C(0.678f,0.580f,0.529f), C(0.176f,0.129f,0.114f), C(0.365f,0.235f,0.184f), C(0.980f,0.965f,0.957f), C(0.435f,0.388f,0.369f), C(0.510f,0.353f,0.290f), C(0.639f,0.549f,0.506f), C(0.561f,0.478f,0.439f)); break; // Clay
                case 23: SetTheme(C(0.651f,0.694f,0.612f), C(0.286f,0.361f,0.243f), C(0.953f,0.965f,0.941f), C(0.714f,0.757f,0.678f), C(0.584f,0.631f,0.545f), C(0.114f,0.141f,0.098f), C(0.216f,0.290f,0.176f), C(0.965f,0.973f,0.957f), C(0.376f,0.412f,0.353f), C(0.333f,0.427f,0.278f), C(0.549f,0.588f,0.514f), C(0.471f,0.510f,0.435f)); break; // Moss
            }
        }
        // the fills MakeTex made for the current styles
        static readonly List<Texture2D> _texs = new List<Texture2D>();
        /// <summary>
        /// Builds a 1x1 solid texture for a style background and records it in _texs, so the next
        /// InitStyles can destroy it instead of leaking one texture per rebuild.
        /// </summary>
        static Texture2D MakeTex(Color c)
        {
            var t = new Texture2D(1, 1);
            _texs.Add(t);
            t.SetPixel(0, 0, c);
            // Apply uploads the set pixel to the GPU; without it the fill would not show the
            // colour.
            t.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads, so
            // only the Destroy in InitStyles frees it.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>True while the menu is open - read by the cursor and input patches.</summary>
        internal bool MenuCapturesInput() { return _show; }

        /// <summary>
        /// Wraps a description with an optional acceptable range and a single "Hidden" tag object.
        /// Every entry in Awake except ToggleKey uses this tag.
        /// </summary>
        static ConfigDescription Hidden(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new object[] { "Hidden" });
        }

        // ------------------------------------------------------------------
        void Awake()
        {
            // Instance and Log are set before any binding so that code called later in Awake can
            // already use them.
            Instance = this;
            Log = Logger;
            // Bind returns the stored value when the key already exists in the config file; the
            // default is used only when it does not.
            Enabled       = Config.Bind("General", "Enabled", true, Hidden("Master switch. Off = the mod behaves as if it were not installed."));
            RandomizePools= Config.Bind("General", "RandomizePools", true, Hidden("Luggage, chests, berry bushes, nests, cacti ... everything that uses the loot pools."));
            RandomizeVines= Config.Bind("General", "RandomizeVines", true, Hidden("Vines and ground mushrooms. The game spawns these through an older system, so they need their own switch."));
            Observe       = Config.Bind("Diagnostics", "Observe", false, Hidden("Writes down what gets rolled, to SeldaVel_observe.log. For checking afterwards."));
            ToggleKey     = Config.Bind("General", "ToggleKey", KeyCode.F6, "Key that opens the menu.");

            Giga          = Config.Bind("General", "GigaRandomize", false, Hidden("Every spot on a bush/tree/cluster gets its OWN item, instead of the whole spawner carrying one kind. Much wilder than the game."));

            SuperBean      = Config.Bind("General", "SuperBeanMode", false, Hidden("Magic Beans from LUGGAGE grow into a vine. Without this switch they just lie on the ground."));
            // The range is Patch_AmountBase's bean limits, the same limits DrawSuperBean clamps
            // the count against.
            SuperBeanCount = Config.Bind("General", "SuperBeanCount", 2, new ConfigDescription("How many Magic Beans each piece of luggage drops.", new AcceptableValueRange<int>(Patch_AmountBase.BEANS_MIN, Patch_AmountBase.BEANS_MAX), new object[] { "Hidden" }));
            // The range is 0 to BEAN_FORCE_MAX; the menu field applies the same cap when a value
            // is typed.
            BeanForce      = Config.Bind("General", "BeanForce", BEAN_FORCE_DEFAULT, Hidden("How hard Magic Beans are launched out of luggage. ~ force x 0.02 = m/s.", new AcceptableValueRange<float>(0f, BEAN_FORCE_MAX)));

            Cleanup        = Config.Bind("Cleanup", "CleanupOnCampfire", true, Hidden("When a campfire is lit, deletes the items lying on the ground in the previous biome. Against the lag from high multipliers. Protected: held items, backpack contents, backpacks, items the run needs, everything near the fire and everything near a player."));
            CleanupKeepRadius = Config.Bind("Cleanup", "KeepRadius", 50f, Hidden("Radius in meters around the campfire AND around every living player in which nothing is deleted."));
            // The description's own worked case: 240 items at 10 per frame take 240 / 10 = 24
            // frames.
            CleanupPerFrame = Config.Bind("Cleanup", "DeletesPerFrame", 10, Hidden("How many items are deleted per frame. Lower = easier on all other players, but takes longer. At 10, 240 items take about 24 frames."));
            CleanupDepth   = Config.Bind("Cleanup", "BelowFire", 50f, Hidden("How many meters BELOW the campfire the cleanup starts. In PEAK you climb upward, so everything below is the previous biome."));
            Theme         = Config.Bind("Look", "Theme", 0,
                Hidden("Menu color scheme (0 = Classic). Can be switched in the 'Options' tab."));
            ShowIcons     = Config.Bind("Look", "ShowIcons", false,
                Hidden("true = item icons instead of names in the list. Can be switched in the 'Options' tab."));
            LastPreset    = Config.Bind("General", "LastPreset", "",
                Hidden("Last used preset. Loaded at start. Empty = Default."));

            // Read through Mul, which clamps it to 1..10.
            CountMul      = Config.Bind("General", "SpawnChanceMultiplier", 1f, Hidden("How many spawners place anything at all. 1 = normal, 10 = almost all. Affects EVERYTHING: bushes, trees, vines, clusters, luggage, chests. Meant for testing."));

            // Runs after all entries are bound, so Observe already has its value when observation
            // starts.
            Obs.Init();

            // Weights are loaded before the category file, and both happen before any patch is
            // installed.
            Weights.Load();
            CatFile.Load();

            // The cursor patch enables the REAL mouse cursor while a ELTATEC window is open.
            // The input patch gates the PLAYER's gameplay input while a ELTATEC menu is open, so
            // clicks in the menu do not reach the game.
            try
            {
                // PatchAll applies every Harmony-attributed patch class in this assembly. An
                // exception here skips the two manual patches and the info log and goes to the
                // catch below.
                _harmony = new Harmony(GUID);
                _harmony.PatchAll();
                // AccessTools.Method returns null instead of throwing when the method is not
                // found. The null case is logged as a warning and the menu then runs without the
                // cursor patch.
                var updateM = AccessTools.Method(typeof(CursorHandler), "Update");
                if (updateM != null)
                    _harmony.Patch(updateM,
                        postfix: new HarmonyMethod(typeof(MenuCursorPatch).GetMethod("Postfix")));
                else
                    Logger.LogWarning("[ELTATEC] CursorHandler.Update nicht gefunden - Menue ohne Mauszeiger.");
                // Looks up the Sample overload that takes exactly one bool, so another overload
                // with a different parameter list is not patched by mistake.
                var sampleM = AccessTools.Method(typeof(CharacterInput), "Sample", new[] { typeof(bool) });
                if (sampleM != null)
                    _harmony.Patch(sampleM,
                        prefix:  new HarmonyMethod(typeof(MenuInputPatch).GetMethod("Prefix")),
                        postfix: new HarmonyMethod(typeof(MenuInputPatch).GetMethod("Postfix")));
                else
                    Logger.LogWarning("[ELTATEC] CharacterInput.Sample nicht gefunden - Klicks im Menue koennen im Spiel ankommen.");
                // Reached only when none of the patching calls threw; it records the key switches
                // and the toggle key.
                Logger.LogInfo("SeldaVel " + VERSION + " loaded. enabled=" + Enabled.Value +
                               " pools=" + RandomizePools.Value + " vines=" + RandomizeVines.Value +
                               " menu=" + ToggleKey.Value);
            }
            catch (Exception e) { Logger.LogError("Harmony patching failed: " + e); }
        }

        /// <summary>
        /// Polls the toggle key once per frame. The try/catch covers ToggleKey being unbound if
        /// Awake failed early.
        /// </summary>
        void Update()
        {
            try
            {
                // GetKeyDown is true only on the frame the key goes down, so holding it does not
                // flicker the menu.
                if (Input.GetKeyDown(ToggleKey.Value)) _show = !_show;
            }
            catch { }
        }

        // ------------------------------------------------------------------
        void InitStyles()
        {
            // The fills of the styles being replaced go, and the dead-row style is built anew.
            foreach (var old in _texs) Destroy(old);
            // Cleared after destroying, so the list then holds only the textures of the styles
            // built below.
            _texs.Clear();
            // DeadName rebuilds its style lazily from the new _sName with the current TxtDead.
            _sDead = null;
            // One shared white texture for every button state. TintBtn colours it through
            // GUI.backgroundColor.
            var white = MakeTex(Color.white);
            // Resolved by OS family name; Unity falls back to its built-in font when the OS does not have it.
            Font vfont = null;
            // Size 14 is requested. On failure the warning is logged, vfont stays null, and the
            // styles keep the skin's font.
            try { vfont = Font.CreateDynamicFontFromOSFont(FONT_NAME, 14); }
            catch (Exception e) { Log.LogWarning("[ELTATEC] font '" + FONT_NAME + "': " + e.Message); }

            // Each style is a copy of a built-in skin style, so settings not changed here keep the
            // skin's values.
            _sWin = new GUIStyle(GUI.skin.window);
            _sWin.normal.background = MakeTex(BgWindow);
            // The focused window uses onNormal, so sharing the texture keeps the window fill the
            // same when it has focus.
            _sWin.onNormal.background = _sWin.normal.background;
            _sWin.border = new RectOffset(8, 8, 8, 8);
            // Right padding of 24 leaves space along the window's right edge.
            _sWin.padding = new RectOffset(10, 24, 8, 10);

            _sTitle = new GUIStyle(GUI.skin.label);
            _sTitle.normal.background = MakeTex(BgTitle);
            _sTitle.normal.textColor = TxtTitle;
            _sTitle.fontStyle = FontStyle.Bold;
            _sTitle.fontSize = 15;
            _sTitle.alignment = TextAnchor.MiddleCenter;

            // Base label: bold, left-aligned and clipped without wrapping, so long names are cut
            // at the column edge instead of pushing into the buttons.
            _sLabel = new GUIStyle(GUI.skin.label);
            _sLabel.normal.textColor = TxtLabel;
            _sLabel.fontStyle = FontStyle.Bold;
            _sLabel.alignment = TextAnchor.MiddleLeft;
            _sLabel.clipping = TextClipping.Clip;
            _sLabel.wordWrap = false;

            // Item names are the label style without bold and with a 6 px left inset; DeadName
            // derives from it.
            _sName = new GUIStyle(_sLabel);
            _sName.fontStyle = FontStyle.Normal;
            _sName.padding = new RectOffset(6, 2, 0, 0);

            // Used for the centred weight number and the ALL label between the minus and plus
            // buttons.
            _sNum = new GUIStyle(_sLabel);
            _sNum.alignment = TextAnchor.MiddleCenter;

            _sHead = new GUIStyle(_sLabel);
            _sHead.normal.textColor = TxtHeader;

            // Every state shares the same white fill and text colour, so hovering or pressing does
            // not change the tint TintBtn chose.
            _sBtn = new GUIStyle(GUI.skin.button);
            _sBtn.normal.background = white;
            _sBtn.hover.background = white;
            _sBtn.active.background = white;
            _sBtn.focused.background = white;
            _sBtn.normal.textColor = TxtButton;
            _sBtn.hover.textColor = TxtButton;
            _sBtn.active.textColor = TxtButton;
            _sBtn.focused.textColor = TxtButton;
            _sBtn.fontStyle = FontStyle.Bold;
            _sBtn.fontSize = 12;
            _sBtn.alignment = TextAnchor.MiddleCenter;
            _sBtn.margin = new RectOffset(3, 3, 2, 2);
            _sBtn.padding = new RectOffset(4, 4, 4, 4);

            // The search field uses the alternate-row colour in both the normal and focused state.
            _sField = new GUIStyle(GUI.skin.textField);
            _sField.normal.background = MakeTex(BgRowAlt);
            _sField.focused.background = _sField.normal.background;
            _sField.normal.textColor = TxtLabel;
            _sField.focused.textColor = TxtLabel;
            _sField.padding = new RectOffset(5, 5, 3, 3);

            // a field in the MIDDLE of a panel, so its fill follows the theme too, with its text
            // colour taken from the theme as well - Bean Force entry included
            _sFieldDark = new GUIStyle(_sField);
            _sFieldDark.normal.background = MakeTex(BgFieldHi);
            _sFieldDark.focused.background = MakeTex(new Color(Mathf.Clamp01(BgFieldHi.r + 0.07f),
                                                               Mathf.Clamp01(BgFieldHi.g + 0.07f),
                                                               Mathf.Clamp01(BgFieldHi.b + 0.07f), 1f));
            _sFieldDark.normal.textColor = TxtFieldHi;
            _sFieldDark.focused.textColor = TxtFieldHi;

            _sRow = new GUIStyle(GUI.skin.box);
            _sRow.normal.background = MakeTex(BgRow);
            _sRow.margin = new RectOffset(0, 0, 1, 1);
            _sRow.padding = new RectOffset(0, 0, 0, 0);

            _sRowAlt = new GUIStyle(_sRow);
            _sRowAlt.normal.background = MakeTex(BgRowAlt);

            // the preset the mod has LOADED - tinted so it reads as the active one at a glance
            _sRowLoaded = new GUIStyle(_sRow);
            // A fill 45% of the way from the row colour to ColOn marks the loaded preset in the
            // list.
            _sRowLoaded.normal.background = MakeTex(Color.Lerp(BgRow, ColOn, 0.45f));

            // The OS font is set only on the listed styles. The null check keeps the skin font
            // when font creation failed.
            if (vfont != null)
                foreach (var s in new[] { _sWin, _sTitle, _sLabel, _sName, _sNum, _sHead, _sBtn, _sField, _sRow, _sRowAlt, _sRowLoaded })
                    s.font = vfont;
            // Cleared again by OnGUI on a theme change, which causes a full rebuild on the next
            // drawn frame.
            _stylesReady = true;
        }

        /// <summary>Draws a button tinted with the given color.</summary>
        bool TintBtn(Rect r, string text, Color tint)
        {
            // The previous background colour is saved and restored, so the tint applies to this
            // one button only.
            var old = GUI.backgroundColor;
            GUI.backgroundColor = tint;
            bool hit = GUI.Button(r, text, _sBtn);
            GUI.backgroundColor = old;
            return hit;
        }

        /// <summary>
        /// Icon cache keyed by item name with ordinal comparison. Null results are cached too, so
        /// an item without an icon is not looked up again.
        /// </summary>
        internal static readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Generated textures for items that have a custom icon, stored separately so a generated
        /// texture is reused when the _icons entry is missing.
        /// </summary>
        static readonly Dictionary<string, Texture2D> CustomIcons = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Optional per-name tint for icons, read by IconTintOf. A name without an entry draws
        /// untinted (white).
        /// </summary>
        internal static readonly Dictionary<string, Color> _iconTint = new Dictionary<string, Color>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of poison checks. A false result, including one caused by a lookup failure, is
        /// cached and never retried.
        /// </summary>
        internal static readonly Dictionary<string, bool> _poison = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Only names in this set can get the "(Poison)" tag, and only if their item also inflicts
        /// poison.
        /// </summary>
        static readonly HashSet<string> _poisonMark = new HashSet<string>(StringComparer.Ordinal) { "Mushroom Cluster Poison" };

        /// <summary>
        /// Values of the quick-set buttons; -1 stands for Cats.MAX_WEIGHT, so the last button
        /// always shows the current maximum.
        /// </summary>
        static readonly int[] QuickSteps = { 0, 1, 5, 10, 15, -1 };
        /// <summary>
        /// The buttons are 28 px wide on a 30 px pitch, starting 103 px after the column x, past
        /// the minus, number and plus controls.
        /// </summary>
        const float QUICK_STEP = 30f, QUICK_X = 103f;

        /// <summary>
        /// Family name passed to the OS font lookup in InitStyles.
        /// </summary>
        const string FONT_NAME = "Trebuchet MS";

        float _nameColW;
        /// <summary>
        /// The search row's x button ends 274 px from x0. ColX never starts the ALL and quick-set
        /// controls left of this 282, so they stay clear of the search box.
        /// </summary>
        const float SEARCH_ROW_END = 282f;
        GUIStyle _sDead;
        /// <summary>
        /// -1 forces the first call to measure. A different item count later forces a new
        /// measurement.
        /// </summary>
        int _nameColFor = -1;  // item count the width was measured for

        /// <summary>
        /// Sum of all item weights in the current tab, recomputed every frame before the rows are
        /// drawn.
        /// </summary>
        int _wSum;
        bool _presetOpen;
        bool _optionsOpen;
        const float OPTBW = 220f;
        string _presetName = "";
        Vector2 _presetScroll;
        /// <summary>
        /// Set by DoSave when there is no preset to save into. It shows a hint on the Presets page
        /// until a named save succeeds.
        /// </summary>
        bool _needPresetName;

        static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        /// <summary>
        /// The theme currently applied to the colour statics. OnGUI compares the config value
        /// against it each frame.
        /// </summary>
        internal static int ThemeIndex;

        // width of the name column - measured once per item count, capped so the buttons stay on screen
        float NameColW()
        {
            // Returns the cached width while the item count is unchanged. A name edit that keeps
            // the count the same does not trigger a new measurement.
            if (_nameColFor == Core.UiNames.Count && _nameColW > 0f) return _nameColW;
            // Floor of 80 px, so a list of short or no names still gets a usable column.
            float widest = 80f;
            try
            {
                for (int i = 0; i < Core.UiNames.Count; i++)
                {
                    // Measures the displayed label from Weights.Display, not the raw name, because
                    // the label is what gets drawn.
                    float nw = _sName.CalcSize(new GUIContent(RowLabel(Core.UiNames[i]))).x;
                    if (nw > widest) widest = nw;
                }
            }
            catch { }
            // Capped at 320 px. A longer label is clipped by _sLabel's clipping instead of pushing
            // the buttons off screen.
            _nameColW = Mathf.Min(widest, 320f);
            _nameColFor = Core.UiNames.Count;
            return _nameColW;
        }

        /// <summary>
        /// x offset of the minus/number/plus column: the name width plus 24, but never less than
        /// 282. A widest label of 150 gives max(174, 282) = 282; one capped at 320 gives 344.
        /// </summary>
        float ColX()
        {
            return Mathf.Max(NameColW() + 24f, SEARCH_ROW_END);
        }

        // ---- per-item icons ---------------------------------------------------
        static Texture2D ReadableCopy(Texture src)
        {
            // Makes a CPU-readable RGBA32 copy of any texture by blitting it to a temporary render
            // texture and reading the pixels back. This works even when the source cannot be read
            // directly. Returns null on bad input or failure.
            if (src == null || src.width <= 0 || src.height <= 0) return null;
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored in finally.
            var prevActive = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                copy.hideFlags = HideFlags.HideAndDontSave;
                // Reads the full area of the active render texture into the copy, starting at its
                // origin.
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                copy.Apply();
                return copy;
            }
            catch { return null; }
            finally
            {
                RenderTexture.active = prevActive;
                // The temporary render texture is released on every path, including the catch.
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // recolours the basketball icon: dark-to-light blue body with glowing bands running top to bottom
        static Texture2D WarpBallFromBasketball(Texture src)
        {
            // Recolours a copy of the basketball icon. Returns null when it cannot, and IconOf
            // then falls back to the drawn WarpBall.
            var copy = ReadableCopy(src);
            if (copy == null) return null;
            try
            {
                int width = copy.width;
                int height = copy.height;
                var px = copy.GetPixels();
                float lo = 1f, hi = 0f;
                int opaque = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    // The brightness range is taken only from pixels at least half opaque, so soft
                    // antialiased edges do not stretch lo and hi.
                    if (px[i].a < 0.5f) continue;
                    float lum = px[i].r * 0.299f + px[i].g * 0.587f + px[i].b * 0.114f;
                    if (lum < lo) lo = lum;
                    if (lum > hi) hi = lum;
                    opaque++;
                }
                // Gives up on nearly empty or flat icons: fewer than 16 solid pixels, or a
                // brightness spread under 0.05, would make the normalisation below meaningless or
                // divide by almost zero.
                if (opaque < 16 || hi - lo < 0.05f) return null;

                var dark  = new Color(0.09f, 0.11f, 0.38f, 1f);
                var light = new Color(0.2f, 0.27f, 0.68f, 1f);
                var glow  = new[] { new Color(0.45f, 1f, 0.95f, 1f), new Color(1f, 0.55f, 0.95f, 1f), new Color(0.85f, 1f, 0.5f, 1f) };
                var outPx = new Color[px.Length];
                for (int py = 0; py < height; py++)
                {
                    for (int pxI = 0; pxI < width; pxI++)
                    {
                        int idx = py * width + pxI;
                        Color p = px[idx];
                        // Fully transparent pixels stay clear. Partly transparent ones are
                        // recoloured and keep their alpha further down.
                        if (p.a <= 0f) { outPx[idx] = new Color(0f, 0f, 0f, 0f); continue; }
                        // Normalises brightness into 0..1 across the icon's range: with lo 0.2 and
                        // hi 0.8, a pixel of brightness 0.5 gets t = 0.5.
                        float t = Mathf.Clamp01((p.r * 0.299f + p.g * 0.587f + p.b * 0.114f - lo) / (hi - lo));
                        Color body = Color.Lerp(dark, light, t);
                        // Band position runs from 0 at row 0 to 3 at the last row. On a 48 px icon
                        // row 47 gives 3, clamped to band 2 with a fraction of 1, which blends
                        // fully into glow[0] through the wrap in the next line.
                        float band = (float)py / Mathf.Max(1, height - 1) * glow.Length;
                        int bi = Mathf.Clamp((int)band, 0, glow.Length - 1);
                        Color stripe = Color.Lerp(glow[bi], glow[(bi + 1) % glow.Length], band - bi);
                        // How much glow replaces the blue body: t at 0.72 or above keeps pure
                        // body, t at 0.27 or below is pure stripe, and t = 0.5 gives about 0.48
                        // after SmoothStep. The dark seams of the source therefore light up.
                        float mix = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.72f - t) / 0.45f));
                        Color c = Color.Lerp(body, stripe, mix);
                        c.a = p.a;
                        outPx[idx] = c;
                    }
                }
                // A new texture is built from the recoloured pixels, so the readable copy can be
                // destroyed in finally.
                var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(outPx);
                tex.Apply();
                return tex;
            }
            catch { return null; }
            finally { Destroy(copy); }
        }

        // drawn fallback when no basketball icon can be read: a blue ball with three glowing seams
        static Texture2D WarpBall()
        {
            // Draws a 48x48 blue ball procedurally, with a vertical shade, a darkened rim and
            // three curved glowing seams.
            var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            float centre = 23.5f;
            // Centre 23.5 sits between the middle pixels. The radius of 22 keeps 1.5 px of margin
            // to the texture edge.
            float radius = centre - 1.5f;
            var clear = new Color(0f, 0f, 0f, 0f);
            var dark  = new Color(0.1f, 0.13f, 0.42f, 1f);
            var light = new Color(0.22f, 0.3f, 0.72f, 1f);
            var glow  = new[] { new Color(0.45f, 1f, 0.95f, 1f), new Color(1f, 0.55f, 0.95f, 1f), new Color(0.85f, 1f, 0.5f, 1f) };
            float[] seams = { -0.62f, 0f, 0.62f };
            for (int py = 0; py < 48; py++)
            {
                for (int px = 0; px < 48; px++)
                {
                    float dx = px - centre;
                    float dy = py - centre;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels outside the circle are transparent.
                    if (dist > radius) { tex.SetPixel(px, py, clear); continue; }
                    // Vertical gradient: dy / radius runs from -1 to 1, so row 0 is the dark
                    // colour and the top row the light one.
                    Color c = Color.Lerp(dark, light, Mathf.Clamp01(0.5f + 0.5f * (dy / radius)));
                    // Rim darkening grows with (dist / radius)^6: 1/64 at half radius, and full
                    // strength at the edge, where it reaches 60% of the dark colour.
                    c = Color.Lerp(c, dark * 0.6f, Mathf.Pow(dist / radius, 6f));
                    // Half the chord width of the circle at this row. Scaling the seam offsets by
                    // it bends the seams along the ball's outline.
                    float half = Mathf.Sqrt(Mathf.Max(0f, radius * radius - dy * dy));
                    for (int s = 0; s < seams.Length; s++)
                    {
                        // Seam x positions are -0.62, 0 and 0.62 of the half chord. On the middle
                        // row (half 22) that is about -13.6, 0 and 13.6 px from the centre.
                        float off = Mathf.Abs(dx - seams[s] * half);
                        // Within 1.6 px of a seam the colour blends toward that seam's glow, fully
                        // at the seam line itself.
                        if (off < 1.6f) c = Color.Lerp(glow[s], c, off / 1.6f);
                    }
                    tex.SetPixel(px, py, c);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Returns the tint stored for the name, or white, which leaves the icon's own colours
        /// unchanged.
        /// </summary>
        static Color IconTintOf(string name)
        {
            Color tint;
            return _iconTint.TryGetValue(name, out tint) ? tint : Color.white;
        }

        /// <summary>
        /// Decides whether an item inflicts poison by looking for an Action_InflictPoison component
        /// on it or any child, inactive ones included. The answer is cached per name.
        /// </summary>
        internal static bool IsPoisonous(string name)
        {
            bool poison;
            if (_poison.TryGetValue(name, out poison)) return poison;
            poison = false;
            try
            {
                ushort id;
                Item item;
                // Needs both the name-to-id map and the game's item database. An unknown name or a
                // missing item leaves the result false.
                if (Core.IdOfName.TryGetValue(name, out id) && ItemDatabase.TryGetItem(id, out item) && item != null)
                    poison = item.GetComponentInChildren<Action_InflictPoison>(true) != null;
            }
            catch { poison = false; }
            // Stored even when false or when a lookup threw, so each name is checked at most once
            // per session.
            _poison[name] = poison;
            return poison;
        }

        /// <summary>
        /// The text shown for an item in the list and used by the name search, supplied by
        /// Weights.Display.
        /// </summary>
        internal static string RowLabel(string name)
        {
            return Weights.Display(name);
        }

        /// <summary>
        /// Returns "(Poison)" only for a name listed in _poisonMark whose item also inflicts
        /// poison, and "" otherwise. The set check runs first, so other names never reach the item
        /// lookup.
        /// </summary>
        internal static string PoisonTag(string name)
        {
            if (!_poisonMark.Contains(name) || !IsPoisonous(name)) return "";
            return "(Poison)";
        }

        /// <summary>
        /// Returns the UI icon of an item, or null, and caches either result. The item named
        /// "Warpsketball" gets a generated icon instead of the game's.
        /// </summary>
        internal static Texture2D IconOf(string name)
        {
            Texture2D icon;
            if (_icons.TryGetValue(name, out icon)) return icon;
            icon = null;
            try
            {
                // The special case is chosen by exact, case-sensitive name match.
                if (string.Equals(name, "Warpsketball", StringComparison.Ordinal))
                {
                    Texture2D custom;
                    if (!CustomIcons.TryGetValue(name, out custom) || custom == null)
                    {
                        Texture baseIcon = null;
                        try
                        {
                            ushort bid;
                            Item bItem;
                            if (Core.IdOfName.TryGetValue(name, out bid) && ItemDatabase.TryGetItem(bid, out bItem) && bItem != null && bItem.UIData != null)
                            {
                                // GetIcon may throw or return null. The item's stored icon field
                                // is the second try.
                                try { baseIcon = bItem.UIData.GetIcon(); } catch { baseIcon = null; }
                                if (baseIcon == null) baseIcon = bItem.UIData.icon;
                            }
                        }
                        catch { baseIcon = null; }
                        // Recolours that item's own icon if it can be read, and otherwise draws
                        // the procedural ball. Either result is kept in CustomIcons for reuse.
                        custom = WarpBallFromBasketball(baseIcon);
                        if (custom == null) custom = WarpBall();
                        CustomIcons[name] = custom;
                    }
                    // Also cached in _icons, so later calls return at the first dictionary check.
                    _icons[name] = custom;
                    return custom;
                }

                ushort id;
                Item item;
                if (Core.IdOfName.TryGetValue(name, out id) && ItemDatabase.TryGetItem(id, out item) && item != null && item.UIData != null)
                {
                    try { icon = item.UIData.GetIcon(); } catch { icon = null; }
                    if (icon == null) icon = item.UIData.icon;
                }
            }
            catch { icon = null; }
            // A null from any failure is cached as well, so the row keeps showing the name instead
            // of retrying every frame.
            _icons[name] = icon;
            return icon;
        }

        // a tab that is left entirely to the game gets its label struck through
        void StrikeIfVanilla(Rect btn, string label, string cat)
        {
            try
            {
                // Only category tabs whose randomizing is fully off get a strike-through; the ON
                // and PARTIALLY states draw normally.
                if (cat == null) return;
                if (Cats.StateOf(cat) != Cats.VanState.Off) return;
                // The line is as wide as the label text but at least 6 px narrower than the
                // button. A label wider than its button still gets a line that stays inside.
                float lineW = Mathf.Min(_sBtn.CalcSize(new GUIContent(label)).x, btn.width - 6f);
                if (lineW <= 1f) return;
                var old = GUI.color;
                GUI.color = TxtButton;
                // A 1.5 px bar centred on the button in the button text colour, drawn with the
                // engine's white texture tinted by GUI.color.
                GUI.DrawTexture(new Rect(btn.x + (btn.width - lineW) * 0.5f, btn.y + btn.height * 0.5f - 1f, lineW, 1.5f), Texture2D.whiteTexture);
                GUI.color = old;
            }
            catch { }
        }

        // ------------------------------------------------------------------
        void OnGUI()
        {
            try
            {
                // OnGUI runs several times per frame; while the menu is hidden each call returns
                // before any style or window work.
                if (!_show) return;
                // A theme picked in Options only changes the config value. Here the colours are
                // re-applied and the styles rebuilt on the next frame. A value outside the table is
                // stored as the Classic it falls back to.
                if (Theme != null && Theme.Value != ThemeIndex) { ApplyTheme(Theme.Value); Theme.Value = ThemeIndex; _stylesReady = false; }
                // Builds the styles once and again after each theme change, before the window that
                // uses them is drawn.
                if (!_stylesReady) InitStyles();
                // Stores the returned rect, which is how dragging moves the window between frames.
                _win = GUI.Window(0x4B4C50, _win, DrawWindow, GUIContent.none, _sWin);
            }
            catch (Exception e) { Log.LogError("[ELTATEC] OnGUI: " + e); }
        }

        void DrawWindow(int id)
        {
            try
            {
            // Content starts 8 px in from the window's left; w leaves the same margin on the
            // right.
            float x0 = 8;
            float w = _win.width - 16;   // breathing room at the right edge
            float y = 4;

            // The title label fills the top strip, and the X button is drawn over its right end.
            GUI.Label(new Rect(x0, y, w, TH), "SeldaVel  ·  " + VERSION, _sTitle);
            // X in the title bar closes the menu
            if (TintBtn(new Rect(x0 + w - 24, y + 3, 21, 20), "X", ColClose))
            {
                // Returns straight away, skipping the rest of the layout for this frame.
                _show = false;
                return;
            }
            y += 32;

            // tab switch: Options pop-up on the left, Presets on the right (both close the other)
            float bw = (w - 15) / 4;
            // The tab row is split into four slots 5 px apart: with the default width, w = 1154
            // and each slot is about 284.75 px. Options and Presets take the first two.
            if (TintBtn(new Rect(x0, y, bw, LH), "Options" + (_optionsOpen ? "  ▾" : ""), _optionsOpen ? ColOn : ColOff))
            {
                _optionsOpen = !_optionsOpen;
                // Opening one pop-up closes the other, so at most one of them is drawn below.
                if (_optionsOpen) _presetOpen = false;
            }
            if (TintBtn(new Rect(x0 + bw + 5, y, bw, LH), "Presets" + (_presetOpen ? "  ▾" : ""), _presetOpen ? ColOn : ColOff))
            {
                _presetOpen = !_presetOpen;
                if (_presetOpen) _optionsOpen = false;
            }
            y += 28;

            // Campfire cleanup is turned back on whenever the main window draws, whatever the
            // saved value.
            if (!Cleanup.Value) Cleanup.Value = true;   // campfire cleanup is forced on

            // pop-ups replace everything below the tab row
            if (_presetOpen)
            {
                // The Presets page replaces the tabs and list. It draws its own content, the
                // status line at the bottom edge and the drag strip, then returns.
                DrawPresets(x0, ref y, w);
                GUI.Label(new Rect(x0, _win.height - TH, w, LH), _status ?? "", _sHead);
                // The drag strip is the top 30 px and stops 30 px short of the right edge, where
                // the X button sits. It is registered last so buttons drawn earlier get their
                // clicks first.
                GUI.DragWindow(new Rect(0, 0, _win.width - QUICK_STEP, QUICK_STEP));
                return;
            }
            if (_optionsOpen)
            {
                DrawOptions(x0, ref y, w);
                GUI.Label(new Rect(x0, _win.height - TH, w, LH), _status ?? "", _sHead);
                GUI.DragWindow(new Rect(0, 0, _win.width - QUICK_STEP, QUICK_STEP));
                return;
            }

            // category tabs - ONE row per level, at most 8 per row.  A sub row lists its own
            // parent group on the left; root tabs show "▸" on the ones that have children.
            var parentKeys  = new[] { "Mesa", "Gloom", "Wall Object", "Beehive", "Capybara", "NestCaldera", "Guidebook-Pages", "Flare Box" };
            var parentShown = new[] { "Mesa", "Gloom", "Wall Object", "Beehive", "Capybara", "NestCaldera", "Guide Pages", "Flare Box" };

            // A saved or selected "Other" is redirected to Global, and the list is scrolled back
            // to the top.
            if (string.Equals(_cat, "Other", StringComparison.OrdinalIgnoreCase)) { _cat = "Global"; _scroll = Vector2.zero; }

            // OTHER row removed.  The id "Other" is mapped back to Global.
            var catKeys  = new[] { "Global", "Luggage", "Campfire", "Trees", "Bushes", "Vines", "Mushroom Clusters", "Shore" };
            var catShown = new[] { "Global", "Luggages", "Campfire", "Trees", "Bushes", "Vines", "Clusters", "Shore" };
            // Always empty, so the extras row further down is never drawn.
            var extras    = new string[0];
            // The widest row decides the tab width for every row. With eight tabs and 3 px gaps,
            // tabW = (1154 - 21) / 8 ≈ 141.6 px at the default size.
            int rowMax = Mathf.Max(catKeys.Length,
                                   Mathf.Max(parentKeys.Length, extras.Length));
            float tabW = (w - (rowMax - 1) * 3) / rowMax;   // size from COUNT

            // --- detect which group (if any) we are currently inside
            string group = null;
            // Finds the group the current tab belongs to: the tab itself when it is a group name,
            // otherwise its parent when that is a group. Matching is case-insensitive in both
            // steps.
            foreach (var g in Cats.GroupNames)
                if (string.Equals(_cat, g, StringComparison.OrdinalIgnoreCase)) { group = g; break; }
            if (group == null)
            {
                var parent = Cats.Parent(_cat);
                foreach (var g in Cats.GroupNames)
                    if (string.Equals(parent, g, StringComparison.OrdinalIgnoreCase)) { group = g; break; }
            }

            if (group != null)
            {
                // inside a group: the "◀" jump, then the group's own tabs on one row
                var kinds = Cats.KindsOf(group) ?? new string[0];
                // The row holds the back button, the group's own "all" tab and one tab per kind.
                // Four kinds give 6 slots of about (1154 - 15) / 6 ≈ 189.8 px, capped to tabW.
                int rightN = kinds.Length + 2;
                float rightW = Mathf.Min(tabW, (w - (rightN - 1) * 3) / rightN);
                var gParent = Cats.Parent(group);
                // The back button names the parent group only when that parent has kinds of its
                // own. Otherwise it returns to the root row at Global.
                bool haveBack = gParent != null && Cats.KindsOf(gParent) != null;
                if (TintBtn(new Rect(x0, y, rightW, LH), haveBack ? "◀ " + gParent : "◀ All tabs", ColClose))
                {
                    _cat = haveBack ? gParent : "Global"; _scroll = Vector2.zero;
                }
                for (int i = 0; i <= kinds.Length; i++)
                {
                    // Slot 0 is the group itself. The other keys join the group and the kind with
                    // one space, and that joined key must match Cats' category names.
                    string key = i == 0 ? group : group + " " + kinds[i - 1];
                    string lbl = i == 0 ? Cats.GroupAllLabel(group) : kinds[i - 1];
                    // A ▸ marks a kind that has sub-kinds, which opens a deeper row when selected.
                    if (i > 0 && Cats.KindsOf(key) != null) lbl += " ▸";
                    bool sel = string.Equals(key, _cat, StringComparison.OrdinalIgnoreCase);
                    // Drawn at slot i + 1 because slot 0 holds the back button.
                    var tabRect = new Rect(x0 + (i + 1) * (rightW + 3), y, rightW, LH);
                    if (TintBtn(tabRect,
                                lbl, sel ? ColOn : ColOff)) { _cat = key; _scroll = Vector2.zero; }
                    StrikeIfVanilla(tabRect, lbl, key);
                }
                y += 25;
            }
            else
            {
                // Root level: two fixed rows, the basic categories and then the parent groups,
                // both laid out on the shared tabW grid.
                for (int i = 0; i < catKeys.Length; i++)
                {
                    // The tab is selected by the catKeys entry, while the button shows the
                    // catShown entry. The two arrays must stay in the same order.
                    string key = catKeys[i];
                    bool sel = string.Equals(key, _cat, StringComparison.OrdinalIgnoreCase);
                    string lbl = Cats.KindsOf(key) != null ? catShown[i] + " ▸" : catShown[i];
                    var tabRect = new Rect(x0 + i * (tabW + 3), y, tabW, LH);
                    if (TintBtn(tabRect,
                                lbl, sel ? ColOn : ColOff)) { _cat = key; _scroll = Vector2.zero; }
                    StrikeIfVanilla(tabRect, lbl, key);
                }
                y += 25;
                for (int i = 0; i < parentKeys.Length; i++)
                {
                    // Same here: parentKeys holds the selection key and parentShown the text
                    // shown.
                    string key = parentKeys[i];
                    bool sel = string.Equals(key, _cat, StringComparison.OrdinalIgnoreCase);
                    string lbl = Cats.KindsOf(key) != null ? parentShown[i] + " ▸" : parentShown[i];
                    var tabRect = new Rect(x0 + i * (tabW + 3), y, tabW, LH);
                    if (TintBtn(tabRect,
                                lbl, sel ? ColOn : ColOff)) { _cat = key; _scroll = Vector2.zero; }
                    StrikeIfVanilla(tabRect, lbl, key);
                }
                y += 25;
                if (extras.Length > 0)
                {
                    float eW = tabW;   // root-row width
                    for (int i = 0; i < extras.Length; i++)
                    {
                        string key = extras[i];
                        bool sel = string.Equals(key, _cat, StringComparison.OrdinalIgnoreCase);
                        var eRect = new Rect(x0 + i * (eW + 3), y, eW, LH);
                        if (TintBtn(eRect, key, sel ? ColOn : ColOff)) { _cat = key; _scroll = Vector2.zero; }
                        StrikeIfVanilla(eRect, key, key);
                    }
                    y += 25;
                }
            }

            // A 1 px gap before the per-tab controls.
            y += 1;

            // the randomize switch of this tab: ON, PARTIALLY or OFF (left to the game)
            if (!string.Equals(_cat, "Global", StringComparison.OrdinalIgnoreCase))
            {
                // Global has no switch of its own; every other tab can be left to the game.
                bool vanTab = Cats.IsVanilla(_cat);
                var vst = Cats.StateOf(_cat);
                string vline = vst == Cats.VanState.Partial ? "Randomize:  PARTIALLY"
                             : vst == Cats.VanState.Off     ? "Randomize:  OFF (vanilla)"
                                                            : "Randomize:  ON";
                Color vcol   = vst == Cats.VanState.Partial ? ColOrange
                             : vst == Cats.VanState.Off     ? ColZero
                                                            : ColOn;
                // The button's text and colour follow the tab's three-way state: orange when
                // partial, red when off, on-colour when on.
                if (TintBtn(new Rect(x0, y, 200, LH), vline, vcol))
                {
                    // a partial tab is switched back on; an untouched one toggles off/on
                    bool on = vst != Cats.VanState.Partial && !vanTab;
                    // A partial tab passes false, so it is randomized again. Otherwise the flag
                    // passed is the opposite of IsVanilla, which toggles the tab.
                    Cats.SetVanilla(_cat, on);
                    // The status reads IsVanilla again after the change, so it reports the state
                    // that actually took hold.
                    _status = _cat + (Cats.IsVanilla(_cat) ? ": left untouched, like the game" : ": randomized again")
                              + "   (press Apply Changes)";
                }
                y += 28;
                // For a tab left to the game, only a note, the footer at 62 px above the bottom
                // and the drag strip are drawn, with no multiplier or weight list.
                if (vanTab)
                {
                    GUI.Label(new Rect(x0, y, w, LH), "this tab is left as the game has it", _sLabel);
                    DrawFooter(x0, _win.height - 62, w);
                    GUI.DragWindow(new Rect(0, 0, _win.width - QUICK_STEP, QUICK_STEP));
                    return;
                }
            }

            // one multiplier per tab for how many spawners of this category place anything
            if (!Cats.IsSingleItemTab(_cat))
            {
                // Hidden on single-item tabs. The value is shown with at most one decimal in the
                // invariant culture, for example x1.5.
                float am = Cats.AmountOf(_cat);
                GUI.Label(new Rect(x0, y, 150, LH), "Multiplier  x" + am.ToString("0.#", CultureInfo.InvariantCulture), _sHead);
                if (TintBtn(new Rect(x0 + 152, y, 24, LH), "−", ColOff))
                {
                    // Steps by 0.5 and leaves any limits to Cats.SetAmount. The status reads the
                    // value back, so it shows what was actually stored.
                    Cats.SetAmount(_cat, am - 0.5f);
                    _status = _cat + ": multiplier x" + Cats.AmountOf(_cat) + (_cat == "Global" ? "  (applied to every tab)" : "");
                }
                if (TintBtn(new Rect(x0 + 180, y, 24, LH), "+", ColOn))
                {
                    Cats.SetAmount(_cat, am + 0.5f);
                    _status = _cat + ": multiplier x" + Cats.AmountOf(_cat) + (_cat == "Global" ? "  (applied to every tab)" : "");
                }
                y += TH;

                // spot multiplier - for nests it is how often a nest holds an egg
                bool nestTab = _cat == "NestCaldera" || _cat == "Gloom Nest";
                // Only tabs that Cats reports as having spots get the spot multiplier. Its step
                // size and format also come from Cats.
                if (Cats.HasSpots(_cat))
                {
                    float sc = Cats.SpotsOf(_cat);
                    GUI.Label(new Rect(x0, y, 150, LH), "Spots  x" + sc.ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture), _sHead);
                    if (TintBtn(new Rect(x0 + 152, y, 24, LH), "−", ColOff))
                    {
                        // SpotsStep works out the next value from the current one, so the steps
                        // need not be evenly spaced.
                        Cats.SetSpots(_cat, Cats.SpotsStep(sc, -1));
                        _status = _cat + ": spots x" + Cats.SpotsOf(_cat).ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture);
                    }
                    if (TintBtn(new Rect(x0 + 180, y, 24, LH), "+", ColOn))
                    {
                        Cats.SetSpots(_cat, Cats.SpotsStep(sc, +1));
                        _status = _cat + ": spots x" + Cats.SpotsOf(_cat).ToString(Cats.SPOTS_FMT, CultureInfo.InvariantCulture);
                    }
                    // The helper text switches to the nest meaning on the two nest tabs picked
                    // just above.
                    GUI.Label(new Rect(x0 + 210, y, w - 210, LH), nestTab ? "how often a nest actually holds an egg" : "how many trees/bushes carry anything (not luggage)", _sLabel);
                    y += 28;
                }
            }

            // describe what this tab actually covers
            string desc = Cats.Describe(_cat);
            // Each description and warning line pushes the search row down by one TH.
            if (!string.IsNullOrEmpty(desc)) { GUI.Label(new Rect(x0, y, w, LH), "> " + desc, _sLabel); y += TH; }
            if (string.Equals(_cat, "Campfire Statue", StringComparison.OrdinalIgnoreCase)) { GUI.Label(new Rect(x0, y, w, LH), "Only gives items when nobody is dead - otherwise it revives.", _sLabel); y += TH; }
            if (string.Equals(_cat, "Mesa Idol", StringComparison.OrdinalIgnoreCase)) { GUI.Label(new Rect(x0, y, w, LH), "A replacement lacks the GoldenIdol tag - no kiln sacrifice.", _sLabel); y += TH; }
            if (string.Equals(_cat, "Flare Box", StringComparison.OrdinalIgnoreCase)) { GUI.Label(new Rect(x0, y, w, LH), "No flare, no way to end the run.", _sLabel); y += TH; }

            GUI.Label(new Rect(x0, y, 44, LH), "Search", _sLabel);
            // The filter is kept across frames and tab switches. It is reset only by the x button.
            _filter = GUI.TextField(new Rect(x0 + 46, y, 200, LH), _filter ?? "", _sField);
            if (TintBtn(new Rect(x0 + 250, y, 24, LH), "x", ColOff)) _filter = "";

            // Search also accepts a number: typing digits lists the items whose weight in the
            // current tab equals that number.  Anything else matches on the item's name.
            var visible = new List<string>();
            // A query counts as numeric only if it is non-empty and all digits. "007" looks for
            // weight 7, while "12a" is a name search.
            string q = (_filter ?? "").Trim();
            bool numeric = q.Length > 0;
            for (int i = 0; i < q.Length; i++) if (q[i] < '0' || q[i] > '9') { numeric = false; break; }
            int weightWanted = 0;
            // Digits too long for an int fail TryParse, and the query then falls back to matching
            // names.
            if (numeric) numeric = int.TryParse(q, out weightWanted);
            // The name search matches both the raw name and the displayed label,
            // case-insensitively.
            for (int i = 0; i < Core.UiNames.Count; i++)
            {
                string nm = Core.UiNames[i];
                bool keep;
                if (q.Length == 0) keep = true;
                else if (numeric) keep = Cats.Of(_cat, nm) == weightWanted;
                else keep = nm.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                         || RowLabel(nm).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                if (keep) visible.Add(nm);
            }

            // weighted sum in the CURRENT tab -> percentages count within this tab only
            _wSum = 0;
            // The sum covers every item, not only the filtered ones, so a percentage does not
            // change while searching. Weights 5, 10 and 5 give a sum of 20, and the 10 shows
            // 50.0%.
            for (int i = 0; i < Core.UiNames.Count; i++) _wSum += Cats.Of(_cat, Core.UiNames[i]);

            // The ALL controls sit in the same columns as the per-row buttons and act on every
            // item of the tab, the ones hidden by the search included.
            float cX0 = x0 + ColX();
            if (TintBtn(new Rect(cX0, y, LH, LH), "−", ColOff)) StepAll(-1);
            GUI.Label(new Rect(cX0 + 24, y, 38, LH), "ALL", _sNum);
            if (TintBtn(new Rect(cX0 + 64, y, LH, LH), "+", ColOn)) StepAll(+1);
            for (int k = 0; k < QuickSteps.Length; k++)
            {
                // The -1 entry becomes MAX_WEIGHT. Red marks the zero button and the on-colour the
                // maximum one.
                int qv = QuickSteps[k] < 0 ? Cats.MAX_WEIGHT : QuickSteps[k];
                if (TintBtn(new Rect(cX0 + QUICK_X + k * QUICK_STEP, y, 28, LH), qv.ToString(), qv == 0 ? ColZero : qv >= Cats.MAX_WEIGHT ? ColOn : ColOff)) DoAll(qv);
            }
            y += TH + 13;

            // Rows grow to 35 px when icons are shown, which fits the 29 px icon.
            float rowH = ShowIcons.Value ? 35f : LH;
            // The list takes what is left of the window height after a 68 px reserve, and the
            // footer is placed right after it.
            float vh = _win.height - y - 68;
            var listRect = new Rect(x0, y, w, vh);
            // The content height is one row per visible item plus 2 px. Its width leaves 18 px for
            // the vertical scrollbar.
            var viewRect = new Rect(0, 0, listRect.width - 18, visible.Count * rowH + 2);
            _scroll = GUI.BeginScrollView(listRect, _scroll, viewRect);
            for (int i = 0; i < visible.Count; i++)
            {
                float ry = i * rowH;
                // Rows wholly above or below the visible area are skipped. With 22 px rows and a
                // scroll of 440, rows 0 to 18 end at or above it and are not drawn.
                if (ry + rowH < _scroll.y) continue;
                if (ry > _scroll.y + vh) continue;

                string name = visible[i];
                int wVal = Cats.Of(_cat, name);

                // Rows alternate between the two fill colours by their index in the filtered list.
                GUI.Box(new Rect(0, ry, viewRect.width, rowH - 1), GUIContent.none, (i & 1) == 0 ? _sRow : _sRowAlt);
                // Centres the 19 px buttons inside the row: (22 - 19) / 2 = 1.5 px down without
                // icons, 8 px down with icons.
                float rowCY = ry + (rowH - 19f) * 0.5f;   // vertically centered -+ and [ ] boxes

                // share of this tab's total weight
                float pct = _wSum > 0 ? (100f * wVal / _wSum) : 0f;

                // Computed again per row; NameColW returns its cached width, so this stays cheap.
                float cX = ColX();

                if (ShowIcons.Value)
                {
                    var ic = IconOf(name);
                    if (ic != null)
                    {
                        var oldC = GUI.color;
                        var tint = IconTintOf(name);
                        // Items at weight 0 draw their icon at 35% of the tint's alpha.
                        if (wVal <= 0) tint.a *= 0.35f; // dead rows stay readable
                        GUI.color = tint;
                        // A 29 px icon with a 6 px left inset, centred vertically in the row.
                        GUI.DrawTexture(new Rect(6, ry + (rowH - 29f) * 0.5f, 29, 29), ic, ScaleMode.ScaleToFit);
                        GUI.color = oldC;
                        // the poison tag sits next to the icon
                        string ptag = PoisonTag(name);
                        // With icons on, the name is not drawn; only a poison tag, if there is
                        // one, appears beside the icon.
                        if (ptag.Length > 0)
                            GUI.Label(new Rect(39, ry, cX - 29 - 14, rowH), ptag,
                                      wVal > 0 ? _sName : DeadName());
                    }
                    else GUI.Label(new Rect(0, ry, cX - 4, rowH), RowLabel(name), wVal > 0 ? _sName : DeadName());
                }
                else GUI.Label(new Rect(0, ry, cX - 4, rowH), RowLabel(name), wVal > 0 ? _sName : DeadName());

                // The minus and plus buttons pass the raw step; SetWeight clamps it into range.
                if (TintBtn(new Rect(cX, rowCY, LH, 19), "−", ColOff)) SetWeight(name, wVal - 1);
                GUI.Label(new Rect(cX + 24, ry, 38, rowH), wVal.ToString(), _sNum);
                if (TintBtn(new Rect(cX + 64, rowCY, LH, 19), "+", ColOn)) SetWeight(name, wVal + 1);

                for (int k = 0; k < QuickSteps.Length; k++)
                {
                    int qv = QuickSteps[k] < 0 ? Cats.MAX_WEIGHT : QuickSteps[k];
                    if (TintBtn(new Rect(cX + QUICK_X + k * QUICK_STEP, rowCY, 28, 19), qv.ToString(), qv == 0 ? ColZero : qv >= Cats.MAX_WEIGHT ? ColOn : ColOff)) SetWeight(name, qv);
                }

                // The percentage follows the last quick button with 8 px of space. A weight of 0
                // shows "-" instead of 0.0%.
                GUI.Label(new Rect(cX + QUICK_X + QuickSteps.Length * QUICK_STEP + 8, ry, 68, rowH), wVal <= 0 ? "-" : pct.ToString("0.0") + "%", _sLabel);
            }
            GUI.EndScrollView();

            // The footer follows the list's bottom with 6 px of space.
            y += vh + 6;
            DrawFooter(x0, y, w);
            GUI.DragWindow(new Rect(0, 0, _win.width - QUICK_STEP, QUICK_STEP));
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DrawWindow: " + e); }
        }

        /// <summary>Footer actions: save into the loaded preset, the game's rarity, and apply the changes.</summary>
        void DrawFooter(float x0, float y, float w)
        {
            // The same four-slot split as the tab row, so the footer buttons line up with Options
            // and Presets.
            float bw = (w - 15) / 4f;
            // The Save button is in slot 0, Vanilla in slot 1 and Apply in slot 3 of the same
            // four-slot split as the tab row.
            if (TintBtn(new Rect(x0, y, bw, LH), "Save/Overwrite preset", ColOn)) DoSave();
            if (TintBtn(new Rect(x0 + (bw + 5), y, bw, LH), "Vanilla", ColOff)) DoVanilla();
            // Weight edits only take effect after this button's reroll.
            if (TintBtn(new Rect(x0 + 3 * (bw + 5), y, bw, LH), "Apply Changes", ColOrange)) DoReroll();
            GUI.Label(new Rect(x0, y + LH + 3, w, LH), _status ?? "", _sHead);
        }

        /// <summary>
        /// Italic grey style for zero-weight names, built on first use and thrown away when
        /// InitStyles runs.
        /// </summary>
        GUIStyle DeadName()
        {
            // Built lazily from _sName, so it keeps the font and padding _sName had when first
            // used after the styles were built.
            if (_sDead == null)
            {
                _sDead = new GUIStyle(_sName);
                _sDead.normal.textColor = TxtDead;
                _sDead.fontStyle = FontStyle.Italic;
            }
            return _sDead;
        }

        // ------------------------------------------------------------------
        void SetWeight(string name, int v)
        {
            try
            {
                // Clamps to 0..MAX_WEIGHT before storing, so minus at 0 stays 0 and plus at the
                // maximum stays there.
                v = Mathf.Clamp(v, 0, Cats.MAX_WEIGHT);
                Cats.Set(_cat, name, v);
                // Re-derives Core's data from the edited weights right away. The status still asks
                // the user to press Apply Changes.
                Core.Reapply();
                _status = _cat + " · " + name + " = " + v + (_cat == "Global" ? "   (set in every tab)" : "") + "   (press Apply Changes)";
            }
            catch (Exception e) { Log.LogError("[ELTATEC] SetWeight: " + e); }
        }

        void DoAll(int v)
        {
            try
            {
                // Sets every item in the tab, the ones hidden by the search included, to the same
                // value.
                for (int i = 0; i < Core.UiNames.Count; i++) Cats.Set(_cat, Core.UiNames[i], v);
                Core.Reapply();
                _status = _cat + ": all set to " + v + (v == 0 ? "   (nothing spawns here until you raise some)" : "") + "   (press Apply Changes)";
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DoAll: " + e); }
        }

        // Step every item in the CURRENT tab up (+1) / down (-1).  Clamps at 0..20 - items
        // already at the limit are simply left alone.
        void StepAll(int delta)
        {
            try
            {
                // Counts only items whose value actually changed, so items already at a limit are
                // neither written nor counted.
                int n = 0;
                for (int i = 0; i < Core.UiNames.Count; i++)
                {
                    string nm = Core.UiNames[i];
                    int cur = Cats.Of(_cat, nm);
                    int nv = Mathf.Clamp(cur + delta, 0, Cats.MAX_WEIGHT);
                    if (nv != cur) { Cats.Set(_cat, nm, nv); n++; }
                }
                // Core.Reapply runs even when nothing changed.
                Core.Reapply();
                _status = _cat + ": " + (delta > 0 ? "+1" : "−1") + " on " + n + " item(s)"
                        + (n == 0 ? "   (all already at the limit)" : "   (press Apply Changes)")
                        + (_cat == "Global" ? "   (set in every tab)" : "");
            }
            catch (Exception e) { Log.LogError("[ELTATEC] StepAll: " + e); }
        }

        void DoVanilla()
        {
            try
            {
                // Each id allowed by the game gets its rarity mapped into this tab's weight range
                // by Cats.ScaleVanilla. Names missing from AllowedVanilla keep their current
                // weights.
                foreach (var kv in Core.AllowedVanilla)
                    Cats.Set(_cat, Core.NameOfId[kv.Key], Cats.ScaleVanilla(kv.Value));
                Core.Reapply();
                _status = _cat + ": game rarity, mapped to 1-" + Cats.MAX_WEIGHT + "   (press Apply Changes)";
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DoVanilla: " + e); }
        }

        // ------------------------------------------------------------------
        // "OPTIONS" pop-up: mod switches, bean settings, colour scheme
        void DrawOptions(float x0, ref float y, float w)
        {
            try
            {
                GUI.Label(new Rect(x0, y, w, LH), "Mod", _sHead); y += 24;
                // Flips the master switch and reports the new state.
                if (TintBtn(new Rect(x0, y, OPTBW, LH), "Enable Mod  " + (Enabled.Value ? "ON" : "OFF"), Enabled.Value ? ColZero : ColOff))
                { Enabled.Value = !Enabled.Value; _status = Enabled.Value ? "randomizer on" : "randomizer off - the game's own loot"; }
                y += TH;
                if (TintBtn(new Rect(x0, y, OPTBW, LH), "Giga Randomize  " + (Giga.Value ? "ON" : "OFF"), Giga.Value ? ColOn : ColOff))
                { Giga.Value = !Giga.Value; _status = Giga.Value ? "every spot rolls on its own" : "one roll per spawner, like the game"; }
                y += TH;
                // Icons change only the row display; the search still matches names and labels.
                if (TintBtn(new Rect(x0, y, OPTBW, LH), ShowIcons.Value ? "Showing: icons" : "Showing: names", ShowIcons.Value ? ColOn : ColOff)) ShowIcons.Value = !ShowIcons.Value;
                GUI.Label(new Rect(x0 + OPTBW + 8, y, w - OPTBW - 8, LH), "click to switch - search still works on names", _sLabel);
                y += TH;
                // The bean controls take one row and add 32 px to y.
                DrawSuperBean(x0, ref y, w);

                // The header names the theme currently applied, not one merely picked this frame.
                GUI.Label(new Rect(x0, y, w, LH), "Colour scheme - " + ThemeNames[ThemeIndex], _sHead); y += 24;
                // Rounds up to whole rows of six: (24 + 5) / 6 = 4 rows, the last one full.
                int rows = (ThemeNames.Length + 5) / 6;   // at most SIX per row; the last row holds the rest
                const int COLS = 6;
                // With six buttons on a 4 px gap, 6 * thw + 5 * 4 = w - 20 + 20 = w, so the row
                // fills the width exactly.
                float thw = (w - 20) / COLS;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < COLS; c++)
                    {
                        int idx = r * COLS + c;
                        if (idx >= ThemeNames.Length) break;
                        // Only the config value is written here. OnGUI notices the change on the
                        // next call and rebuilds the colours and styles.
                        if (TintBtn(new Rect(x0 + c * (thw + 4), y, thw, LH), ThemeNames[idx], idx == ThemeIndex ? ColOn : ColOff))
                        { Theme.Value = idx; _status = "theme: " + ThemeNames[idx]; }
                    }
                    y += TH;
                }
                y += 6;
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DrawOptions: " + e); }
        }

        // Super Bean Mode: magic beans out of LUGGAGE grow into a vine.  Count 1-5.
        // Bean Force is an editable field that applies what parses as a non-negative number
        // right away, capped at BEAN_FORCE_MAX.
        void DrawSuperBean(float x0, ref float y, float w)
        {
            // The count and force controls appear only while the mode is on.
            if (TintBtn(new Rect(x0, y, OPTBW, LH), "Super Bean Mode:  " + (SuperBean.Value ? "ON" : "OFF"),
                        SuperBean.Value ? ColOn : ColOff))
            { SuperBean.Value = !SuperBean.Value; _status = SuperBean.Value ? "beans from luggage grow a vine" : "beans from luggage just lie there, like the game"; }
            if (SuperBean.Value)
            {
                float bx = x0 + OPTBW + 8;
                // Clamps the saved count, so a hand-edited value outside the bean limits still
                // displays and steps from within range.
                int c = Mathf.Clamp(SuperBeanCount.Value, Patch_AmountBase.BEANS_MIN, Patch_AmountBase.BEANS_MAX);
                GUI.Label(new Rect(bx, y, 90, LH), "Beans  " + c, _sHead);
                if (TintBtn(new Rect(bx + 92, y, 24, LH), "−", ColOff))
                { SuperBeanCount.Value = Mathf.Max(Patch_AmountBase.BEANS_MIN, c - 1); _status = "beans per luggage: " + SuperBeanCount.Value; }
                if (TintBtn(new Rect(bx + 120, y, 24, LH), "+", ColOn))
                { SuperBeanCount.Value = Mathf.Min(Patch_AmountBase.BEANS_MAX, c + 1); _status = "beans per luggage: " + SuperBeanCount.Value; }

                // Filled from the saved value only while null. After that the field shows exactly
                // what was typed.
                if (_beanForceText == null) _beanForceText = BeanForce.Value.ToString("0.#", CultureInfo.InvariantCulture);
                GUI.Label(new Rect(bx + 154, y, 90, LH), "Bean Force", _sHead);
                // Input is limited to 8 characters.
                string typed = GUI.TextField(new Rect(bx + 246, y, 80, LH), _beanForceText, 8, _sFieldDark);
                // Only a change in the text triggers parsing; drawing an unchanged field does
                // nothing.
                if (typed != _beanForceText)
                {
                    _beanForceText = typed;
                    // apply what parses as a non-negative number right away; anything else stays
                    // as typed text without changing the setting
                    float f;
                    // Parses with the invariant culture, so "1300" and "1300.5" apply. "130," and
                    // "abc" fail, and "-5" parses but is below zero; all three leave the setting
                    // unchanged.
                    if (float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f >= 0f)
                    {
                        // Typing 5000 stores 3000, rewrites the field to "3000" and adds the
                        // capped note to the status.
                        float clamped = Mathf.Clamp(f, 0f, BEAN_FORCE_MAX);
                        BeanForce.Value = clamped;
                        if (clamped != f) _beanForceText = clamped.ToString("0.#", CultureInfo.InvariantCulture);
                        // Reports the force with its speed by the 0.02 factor: 1300 gives about 26
                        // m/s.
                        _status = "bean force: " + clamped.ToString("0.#", CultureInfo.InvariantCulture)
                                + "  (~" + (clamped * 0.02f).ToString("0.#", CultureInfo.InvariantCulture) + " m/s)"
                                + (clamped != f ? "  - capped at " + BEAN_FORCE_MAX.ToString("0") : "");
                    }
                }
            }
            // The row step is 32 whether or not the bean controls were drawn.
            y += 32;
        }

        // Everything preset related goes on ONE page: the load list, importing a ELTATEC1: code that was
        // pasted into the clipboard, sharing a preset back out, saving, deleting and loading the default.
        void DrawPresets(float x0, ref float y, float w)
        {
            try
            {
                // The preset list is re-read from CatFile on every drawn frame.
                var presets = CatFile.PresetNames();
                // Shows the loaded preset's name in quotes. Without one it tells apart the shipped
                // default from settings that belong to no preset.
                string loadedName = !string.IsNullOrEmpty(CatFile.CurrentName) ? "'" + CatFile.CurrentName + "'"
                                  : CatFile.CurrentIsDefault ? "the preset this mod ships with" : "your own saved settings (no preset)";

                // what is loaded right now
                GUI.Label(new Rect(x0 + 14, y, 70, LH), "Loaded", _sLabel);
                GUI.Label(new Rect(x0 + 96, y, w - 96, LH), loadedName, _sHead);
                // QUICK_STEP is reused here as a 30 px row step.
                y += QUICK_STEP;
                // one-click reset to the file shipped with this version of the mod
                if (TintBtn(new Rect(x0 + 14, y, 140, LH), "Default", ColOrange)) _status = CatFile.ApplyDefault();
                GUI.Label(new Rect(x0 + 160, y, w - 160, LH), "loads the preset this mod ships with", _sLabel);
                y += QUICK_STEP;

                // save row first, then import, then the list of presets at the BOTTOM
                GUI.Label(new Rect(x0 + 14, y, 80, LH), "Save as", _sLabel);
                _presetName = GUI.TextField(new Rect(x0 + 96, y, 260, LH), _presetName ?? "", _sFieldDark);
                // The name counts as given only when it has a character other than whitespace. The
                // button is drawn either way, but without a name a click does nothing.
                bool canSave = !string.IsNullOrEmpty((_presetName ?? "").Trim());
                if (TintBtn(new Rect(x0 + 362, y, 90, LH), "Save", canSave ? ColOn : ColOff) && canSave)
                {
                    // Writes the current main files first, so the new preset captures the settings
                    // in effect now.
                    SaveMainFiles();
                    _status = CatFile.SavePreset(_presetName.Trim());
                    // A successful click clears the typed name and the hint DoSave may have
                    // raised.
                    _presetName = ""; _needPresetName = false;
                }
                y += QUICK_STEP;
                if (_needPresetName)
                { GUI.Label(new Rect(x0 + 96, y, w - 96, LH), "^ your settings are NOT saved yet - name the preset above", _sHead); y += 28; }

                // import a preset that somebody else shared
                if (TintBtn(new Rect(x0 + 14, y, 200, LH), "Import from clipboard", ColOn)) _status = CatFile.ImportPreset();
                GUI.Label(new Rect(x0 + OPTBW, y, w - OPTBW, LH), "paste a ELTATEC1: code, then Import", _sLabel);
                y += QUICK_STEP;

                // With no presets, the page ends after the import row.
                if (presets.Count == 0)
                {
                    GUI.Label(new Rect(x0 + 14, y, w - 14, LH), "no presets yet", _sLabel);
                    y += 28;
                    return;
                }

                // Up to 220 px of list. Nine presets take 9 * 24 + 4 = 220 and fit exactly, while
                // a tenth needs 244 and the list scrolls.
                float listH = Mathf.Min(presets.Count * 24f + 4f, OPTBW);   // more than 9 -> scroll, rows all 24px
                var pRect = new Rect(x0 + 14, y, w - 14, listH);
                var pView = new Rect(0, 0, pRect.width - 18, presets.Count * 24f + 4f);
                _presetScroll = GUI.BeginScrollView(pRect, _presetScroll, pView);
                for (int i = 0; i < presets.Count; i++)
                {
                    float py = i * 24f;
                    // Matched case-insensitively against CatFile's loaded name, so the loaded
                    // preset is found even if the case differs.
                    bool isLoaded = string.Equals(presets[i], CatFile.CurrentName, StringComparison.OrdinalIgnoreCase);
                    // the loaded one is TINTED, not just labelled
                    GUI.Box(new Rect(0, py, pView.width, LH), GUIContent.none, isLoaded ? _sRowLoaded : ((i & 1) == 0 ? _sRow : _sRowAlt));
                    // The name column leaves 440 px on the right for the four buttons, placed from
                    // the right edge inward.
                    GUI.Label(new Rect(8, py, pView.width - 440, LH), isLoaded ? presets[i] + "   <- loaded" : presets[i], _sName);
                    if (TintBtn(new Rect(pView.width - 430, py + 1, 100, 19), "Load", ColOn)) _status = CatFile.LoadPreset(presets[i]);
                    // overwrite ANY preset with the settings that are active right NOW ("Save as" only
                    // creates new names)
                    if (TintBtn(new Rect(pView.width - 324, py + 1, 110, 19), "Overwrite", ColOff)) { SaveMainFiles(); _status = CatFile.SavePreset(presets[i]); }
                    if (TintBtn(new Rect(pView.width - 208, py + 1, 100, 19), "Share", ColOrange)) _status = CatFile.ExportPreset(presets[i]);
                    // CatFile.DeletePreset does the deleting; no confirmation is asked first.
                    if (TintBtn(new Rect(pView.width - 90, py + 1, 80, 19), "Delete", ColZero)) _status = CatFile.DeletePreset(presets[i]);
                }
                GUI.EndScrollView();
                y += listH + 6;
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DrawPresets: " + e); }
        }

        void SaveMainFiles()
        {
            // Builds a name-to-rarity map from the game's allowed ids. The case-insensitive keys
            // merge names that differ only in case, and the last one written wins.
            var vanilla = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Core.AllowedVanilla)
                vanilla[Core.NameOfId[kv.Key]] = kv.Value;
            // The template gets the game's own rarities, and CatFile.Save then writes the current
            // category weights.
            Weights.WriteTemplate(vanilla);
            CatFile.Save();
        }

        void DoSave()
        {
            try
            {
                // write into the loaded preset; with no preset selected, a name has to be given first
                string target = CatFile.SaveTarget();
                // Without a save target, the Presets page opens with the hint instead of writing
                // anything.
                if (target == null)
                {
                    _presetOpen = true; _needPresetName = true;
                    _status = "no preset selected - type a name under 'Save as' and press Save";
                    return;
                }
                SaveMainFiles();
                // Success is judged by comparing the returned text with CatFile's failure message.
                _status = CatFile.SavePreset(target) == "preset save failed" ? "save failed" : "saved into preset '" + target + "'";
            }
            catch (Exception e) { Log.LogError("[ELTATEC] DoSave: " + e); _status = "save failed"; }
        }

        void DoReroll()
        {
            // Calls the game's LootData.PopulateLootData. This button is the only place in the
            // class that does so after weights are edited.
            try { LootData.PopulateLootData(); _status = "applied - and reshuffled which items sit in which pool"; }
            catch (Exception e) { Log.LogError("[ELTATEC] DoReroll: " + e); _status = "apply failed"; }
        }

        // ------------------------------------------------------------------
        internal static bool Active
        {
            get
            {
                // True only while the mod is enabled and this client is the Photon master client.
                // An exception, such as Enabled not yet bound, gives false.
                try { return Enabled.Value && PhotonNetwork.IsMasterClient; }
                catch { return false; }
            }
        }

        internal static string NameOf(GameObject go)
        {
            // A null object, or one Unity has destroyed (its overloaded == treats it as null),
            // returns "<null>". A throw while reading the name returns "<throw>".
            try { return go == null ? "<null>" : go.name; }
            catch { return "<throw>"; }
        }
    }
}
