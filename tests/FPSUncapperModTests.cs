/*
 * Tests the FPS uncapper mod against the stubbed engine and loader. Each test writes a cfg,
 * creates the mod through its MelonInfo attribute and initializes it. It then drives frames that
 * set the frame length and clock, press one key (None by default), and call OnUpdate then OnGUI
 * while capturing console output. Engine values are static and shared between tests, so Load
 * resets them before each mod is made.
 */
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace FPSUncapper.Tests;

public class FPSUncapperModTests
{
    /// <summary>
    /// Matches the stub's FilePath, so what Load writes is what CreateEntry reads and Save
    /// overwrites.
    /// </summary>
    private const string Cfg = "UserData/MelonPreferences.cfg";

    /// <summary>Resets the engine, writes the cfg lines and loads the mod as MelonLoader does.</summary>
    private static MelonMod Load(string cfgLines = null)
    {
        Application.isFocused = true;
        Application.targetFrameRate = -1;
        QualitySettings.vSyncCount = 0;
        Screen.currentResolution = default;
        Time.unscaledTime = 0f;
        Directory.CreateDirectory("UserData");
        // The stub reads keys only under a header matching the category identifier, so every cfg
        // line is placed under [FPSUncapper].
        File.WriteAllText(Cfg, "[FPSUncapper]\n" + cfgLines);
        var info = typeof(FPSUncapperMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)System.Activator.CreateInstance(info.Type);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>Runs one frame of the given length and returns what it printed.</summary>
    private static string Frame(MelonMod mod, float dt = 0.01f, KeyCode key = KeyCode.None)
    {
        var output = new StringWriter();
        // A fresh writer per frame means the returned text holds only this frame's output, and
        // nothing printed during Load.
        System.Console.SetOut(output);
        // Clearing keeps a key from the last frame from still counting as pressed.
        Input.pressed.Clear();
        Input.pressed.Add(key);
        Time.unscaledDeltaTime = dt;
        Time.unscaledTime += dt;
        mod.OnUpdate();
        mod.OnGUI();
        return output.ToString();
    }

    [Fact]
    public void CfgValuesAreUsedWithinTheirRange()
    {
        Frame(Load("TargetFPS = 144"));
        Assert.Equal(144, Application.targetFrameRate);
        // 5000 is above the entry's range and is clamped to 1000.
        Frame(Load("TargetFPS = 5000"));
        Assert.Equal(1000, Application.targetFrameRate);
    }

    [Fact]
    public void UncapsByDefaultUndoesTheGamesResetAndLogsOnce()
    {
        var mod = Load();
        QualitySettings.vSyncCount = 1;
        var log = Frame(mod);
        Assert.Equal((-1, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
        // This imitates the game resetting its settings between frames. The log still holds one
        // line, so the mod undoes the reset silently.
        Application.targetFrameRate = 60;
        QualitySettings.vSyncCount = 2;
        log += Frame(mod);
        Assert.Equal((-1, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
        Assert.Equal("FPS Uncapper: frame rate uncapped, VSync off.\n", log);
    }

    [Fact]
    public void BackgroundRateWhileUnfocused()
    {
        var mod = Load();
        Application.isFocused = false;
        Frame(mod);
        Assert.Equal(30, Application.targetFrameRate);
        // A background rate of 0 falls back to the foreground TargetFPS of 144.
        mod = Load("BackgroundFPS = 0\nTargetFPS = 144");
        Application.isFocused = false;
        Frame(mod);
        Assert.Equal(144, Application.targetFrameRate);
    }

    [Fact]
    public void MatchMonitorRoundsTheRateAndFallsBackTo60()
    {
        var mod = Load("MatchMonitor = true");
        // A 59.94 Hz refresh rate rounds to 60. The next load leaves the resolution at its default
        // of 0 Hz, which falls back to 60.
        Screen.currentResolution = new Resolution { refreshRateRatio = new RefreshRate { value = 59.94 } };
        Frame(mod);
        Assert.Equal(60, Application.targetFrameRate);
        Frame(Load("MatchMonitor = true"));
        Assert.Equal(60, Application.targetFrameRate);
    }

    [Fact]
    public void DisabledOrVSyncLeftAloneKeepsTheGamesSettings()
    {
        var mod = Load("Enabled = false");
        Application.targetFrameRate = 30;
        QualitySettings.vSyncCount = 1;
        Frame(mod);
        Assert.Equal((30, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
        // With ForceVSyncOff false the cap is still lifted to -1, but vSyncCount stays at 1.
        mod = Load("ForceVSyncOff = false");
        QualitySettings.vSyncCount = 1;
        Assert.Contains("VSync left to the game's setting.", Frame(mod));
        Assert.Equal((-1, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
    }

    [Fact]
    public void CounterIsSmoothedRefreshedFourTimesASecondAndRounded()
    {
        var mod = Load("ShowFPS = true");
        // A shadow in translucent black is drawn one pixel right and down, then the white label.
        // Both use size 21 with the stub's screen height of 1080.
        Assert.EndsWith("GUI.Label (11, 9) 21 Bold (0, 0, 0, 0.75): 60 FPS\nGUI.Label (10, 8) 21 Bold (1, 1, 1, 1): 60 FPS\n",
            Frame(mod, 1f / 60));
        // Moving the clock to 1 s makes the next frame a refresh. A 0.01 s frame is 100 FPS raw,
        // but 64 is shown, so the counter is smoothed. The frame after that is within a quarter
        // second and keeps 64.
        Time.unscaledTime = 1f;
        Assert.EndsWith(": 64 FPS\n", Frame(mod, 0.01f));
        Assert.EndsWith(": 64 FPS\n", Frame(mod, 0.01f));
        // A load with no cfg keys leaves the counter hidden.
        Assert.DoesNotContain("GUI.Label", Frame(Load()));
        // Halves round to even: 0.5 and 1.5 FPS.
        Assert.EndsWith(": 0 FPS\n", Frame(Load("ShowFPS = true"), 2f));
        // A fresh mod's first frame shows its own rate unsmoothed, as the 60 at 1/60 s above does.
        // A 2/3 s frame gives 1.5 FPS.
        Assert.EndsWith(": 2 FPS\n", Frame(Load("ShowFPS = true"), 2f / 3));
    }

    [Fact]
    public void ToggleKeyShowsTheCounterAndSavesIt()
    {
        // F10 toggles by default, and the toggled value is saved to the cfg at once, with the stub
        // writing booleans in lowercase.
        Assert.Contains("GUI.Label", Frame(Load(), key: KeyCode.F10));
        Assert.Contains("ShowFPS = true", File.ReadAllText(Cfg));
        // A lowercase "f10" still names the key, so key names are read without regard to case.
        Assert.Contains("GUI.Label", Frame(Load("ToggleFPSKey = \"f10\""), key: KeyCode.F10));
        Assert.DoesNotContain("GUI.Label", Frame(Load("ToggleFPSKey = \"None\""), key: KeyCode.F10));
        // An unknown name logs a warning and leaves the key off, so F10 no longer shows the
        // counter.
        var log = Frame(Load("ToggleFPSKey = \"F99\""), key: KeyCode.F10);
        Assert.StartsWith("[Warning] FPS Uncapper: 'F99' isn't a key name; the FPS counter key is off.\n", log);
        Assert.DoesNotContain("GUI.Label", log);
    }
}
