/*
 * Registers the preferences category at load. Then every frame it measures a smoothed frame rate,
 * watches for the counter's toggle key, and re-applies VSync and the target frame rate so the game
 * can't quietly bring back its own cap. The target is the background rate while the window is
 * unfocused, otherwise the monitor's refresh rate, otherwise the fixed limit. A value that isn't
 * positive becomes -1, meaning no cap. OnGUI only draws the figure that OnUpdate refreshes four
 * times a second. The key text and the monitor rate are cached in fields, so they are re-read only
 * when the text changes or the cache expires.
 */
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(FPSUncapper.FPSUncapperMod), "FPS Uncapper", "1.0.0", null)]

namespace FPSUncapper;

public class FPSUncapperMod : MelonMod
{
    /// <summary>
    /// Created in OnInitializeMelon, so OnUpdate and OnGUI rely on that having run first.
    /// </summary>
    private MelonPreferences_Entry<bool>             _enabled, _forceVSyncOff, _matchMonitor, _showFps;
    private MelonPreferences_Entry<int>              _targetFps, _backgroundFps;
    private MelonPreferences_Entry<string>           _fpsKey;
    /// <summary>
    /// Starts null, so the first ReadKey call always parses the stored key text.
    /// </summary>
    private string    _lastKeyText;
    private KeyCode   _toggleKey = KeyCode.None;

    // FPS counter
    private float     _fpsSmoothed, _fpsShown, _nextFpsUpdate;
    private GUIStyle  _style, _shadow;

    private int     _monitorHz;
    private float   _nextMonitorCheck;
    private bool    _announced;

    public override void OnInitializeMelon()
    {
        var c = MelonPreferences.CreateCategory("FPSUncapper", "FPS Uncapper");
        _enabled       = c.CreateEntry("Enabled", true,  "Uncap Frame Rate",
            "Lift the game's frame-rate cap.");
        _targetFps     = c.CreateEntry("TargetFPS", 0, "Frame Rate Limit",
            "Frames per second to aim for. 0 = no limit.", validator: new MelonLoader.Preferences.ValueRange<int>(0, 1000));
        _matchMonitor  = c.CreateEntry("MatchMonitor", false, "Match Monitor Refresh Rate",
            "Cap the frame rate at your monitor's refresh rate (overrides Frame Rate Limit).");
        _forceVSyncOff = c.CreateEntry("ForceVSyncOff", true,  "Force VSync Off",
            "Keep VSync off even if the game's settings turn it on. Turn this off to use the game's own VSync setting.");
        _backgroundFps = c.CreateEntry("BackgroundFPS", 30, "Background Frame Rate",
            "Frame rate while the game window isn't focused, to save power. 0 = same as when focused.",
            validator: new MelonLoader.Preferences.ValueRange<int>(0, 240));
        _showFps       = c.CreateEntry("ShowFPS", false, "Show FPS Counter",
            "Show a small frame-rate counter in the top-left corner.");
        _fpsKey        = c.CreateEntry("ToggleFPSKey", "F10", "FPS Counter Key",
            "Key that shows or hides the FPS counter (None to disable).");
    }

    public override void OnUpdate()
    {
        // Measure the frame rate from real (unscaled) frame time.
        var dt = Time.unscaledDeltaTime;
        if (dt > 0f)
        {
            var current = 1f / dt;
            // Exponential average with weight 0.1; the first sample seeds it directly. Example:
            // smoothed 60 and current 100 give 60 + 40 * 0.1 = 64.
            _fpsSmoothed = _fpsSmoothed <= 0f ? current : _fpsSmoothed + (current - _fpsSmoothed) * 0.1f;
            // The shown value changes at most every 0.25 s, so the digits stay readable instead of
            // flickering each frame.
            if (Time.unscaledTime >= _nextFpsUpdate)
            {
                _fpsShown = _fpsSmoothed;
                _nextFpsUpdate = Time.unscaledTime + 0.25f;
            }
        }
        ReadKey();
        if (_toggleKey != KeyCode.None && Input.GetKeyDown(_toggleKey))
        {
            // Saving keeps the toggled state across restarts.
            _showFps.Value = !_showFps.Value;
            MelonPreferences.Save();
        }

        // The counter and its key keep working when uncapping is disabled; only the frame-rate
        // changes are skipped.
        if (!_enabled.Value) return;

        // VSync off first — targetFrameRate only takes effect when it's off.
        if (_forceVSyncOff.Value && QualitySettings.vSyncCount != 0)
            QualitySettings.vSyncCount = 0;

        int fps;
        // Background focus wins over Match Monitor, which wins over the fixed limit.
        if (!Application.isFocused && _backgroundFps.Value > 0)
            fps = _backgroundFps.Value;
        else if (_matchMonitor.Value)
            fps = MonitorHz();
        else
            fps = _targetFps.Value <= 0 ? -1 : _targetFps.Value;

        if (fps <= 0) fps = -1;   // anything else means "no cap"
        // Written only when it differs, but checked every frame, so a reset by the game is undone
        // on the next frame.
        if (Application.targetFrameRate != fps) Application.targetFrameRate = fps;   // game may reset

        // Logs once, describing only the first frame's settings; later changes go unlogged.
        if (!_announced)
        {
            _announced = true;
            LoggerInstance.Msg("FPS Uncapper: frame rate " +
                (fps >= 0 ? "capped at " + fps : "uncapped") +
                (_forceVSyncOff.Value ? ", VSync off." : ", VSync left to the game's setting."));
        }
    }

    public override void OnGUI()
    {
        if (!_showFps.Value) return;
        // Built lazily because GUI.skin is only usable inside OnGUI. Font size example: a
        // 1080-pixel screen gives 1080 / 50 = 21, and never less than 14.
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label);
            _style.fontSize = Mathf.Max(14, Screen.height / 50);
            _style.fontStyle = FontStyle.Bold;
            _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
            _shadow = new GUIStyle(_style);
            _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
        }
        var text = RoundedText(_fpsShown) + " FPS";
        // The shadow is drawn first, one pixel right and down, so the white text lands on top of
        // it.
        GUI.Label(new Rect(11, 9, 300, 60), text, _shadow);
        GUI.Label(new Rect(10, 8, 300, 60), text, _style);
    }

    private static string RoundedText(float value)
    {
        // Math.Round rounds halves to even, so 60.5 shows as 60 and 61.5 as 62.
        return ((int)System.Math.Round(value)).ToString();
    }

    private void ReadKey()
    {
        var t = _fpsKey.Value;
        // Re-parses only when the text has changed since the last frame.
        if (t == _lastKeyText) return;
        _lastKeyText = t;
        _toggleKey = KeyCode.None;
        if (string.IsNullOrEmpty(t) || t.Trim().Equals("None", System.StringComparison.OrdinalIgnoreCase)) return;
        // Parsing ignores case, so "f10" gives KeyCode.F10; on failure the key stays None.
        try { _toggleKey = (KeyCode)System.Enum.Parse(typeof(KeyCode), t.Trim(), true); }
        catch (System.Exception)
        { LoggerInstance.Warning("FPS Uncapper: '" + t + "' isn't a key name; the FPS counter key is off."); }
    }

    private int MonitorHz()
    {
        // The cached rate is reused for 5 seconds between lookups.
        if (_monitorHz > 0 && Time.unscaledTime < _nextMonitorCheck) return _monitorHz;
        _nextMonitorCheck = Time.unscaledTime + 5f;
        int hz = 0;
        try
        {
            // Reflection tries refreshRateRatio's value first (59.94 rounds to 60), then the
            // integer refreshRate, using whichever the runtime's Resolution type has.
            var res = typeof(Screen).GetProperty("currentResolution").GetValue(null, null);
            var p = res.GetType().GetProperty("refreshRateRatio");
            if (p != null)
            {
                var ratio = p.GetValue(res, null);
                var value = ratio.GetType().GetProperty("value");
                if (value != null)
                    hz = (int)System.Math.Round(System.Convert.ToDouble(value.GetValue(ratio, null)));
            }
            if (hz <= 0)
            {
                var p2 = res.GetType().GetProperty("refreshRate");
                if (p2 != null) hz = System.Convert.ToInt32(p2.GetValue(res, null));
            }
        }
        catch (System.Exception) { }
        // Falls back to 60 Hz if no rate was found or an exception occurred; that fallback is also
        // cached for 5 seconds.
        _monitorHz = hz <= 0 ? 60 : hz;
        return _monitorHz;
    }
}
