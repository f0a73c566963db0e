// Plays the game's and MelonLoader's part: loads the mod, runs a frame for each line of input, and
// saves the preferences at the end, as MelonLoader does when the game quits.
using System.Globalization;
using System.Reflection;
using MelonLoader;
using UnityEngine;

var info = Assembly.Load("FPSUncapper").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)System.Activator.CreateInstance(info.Type);
mod.OnInitializeMelon();
var dt = 1f / 60;
var frame = 0;
for (string line; (line = System.Console.ReadLine()) != null;)
{
    Input.pressed.Clear();
    foreach (var word in line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
    {
        if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) dt = seconds;
        else if (word == "blur" || word == "focus") Application.isFocused = word == "focus";
        else if (word.StartsWith("vsync=")) QualitySettings.vSyncCount = int.Parse(word[6..]);
        else if (word.StartsWith("cap=")) Application.targetFrameRate = int.Parse(word[4..]);
        else if (word.StartsWith("hz="))
            Screen.currentResolution = new Resolution { refreshRateRatio = new RefreshRate { value = double.Parse(word[3..], CultureInfo.InvariantCulture) } };
        else if (System.Enum.TryParse(word, true, out KeyCode key)) Input.pressed.Add(key);
    }
    Time.unscaledDeltaTime = dt;
    Time.unscaledTime += dt;
    mod.OnUpdate();
    mod.OnGUI();
    System.Console.WriteLine($"frame {++frame}: targetFrameRate {Application.targetFrameRate}, vSyncCount {QualitySettings.vSyncCount}");
}
MelonPreferences.Save();
