/*
 * Stand-in for MelonLoader, the mod loader that runs inside a Unity game: the MelonInfo attribute
 * that names a mod's class, the MelonMod base class with a logger that writes to standard output,
 * and the preferences, kept in the plain TOML form of UserData/MelonPreferences.cfg.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Preferences;

namespace MelonLoader
{
    /// <summary>
    /// Imitates MelonLoader's mod attribute, mod base class, logger and preferences. Each category
    /// keeps one line-building function per entry. CreateEntry reads the entry's value from the cfg
    /// file when the entry is created. Save rewrites the file from those functions, so it stores
    /// values changed after creation.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public class MelonInfoAttribute : System.Attribute
    {
        /// <summary>
        /// The name, version and author arguments are dropped here, while MelonLoader keeps them on
        /// the attribute.
        /// </summary>
        public MelonInfoAttribute(System.Type type, string name, string version, string author) { Type = type; }

        public System.Type Type { get; }
    }

    public abstract class MelonMod
    {
        public readonly MelonLogger LoggerInstance = new MelonLogger();

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public class MelonLogger
    {
        public void Msg(string text) => System.Console.WriteLine(text);
        public void Warning(string text) => System.Console.WriteLine("[Warning] " + text);
    }

    public static class MelonPreferences
    {
        internal const string FilePath = "UserData/MelonPreferences.cfg";
        /// <summary>Each category's header and a function that gives its entries' lines as they are now.</summary>
        private static readonly Dictionary<string, List<System.Func<string>>> _categories = new Dictionary<string, List<System.Func<string>>>();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var category = new MelonPreferences_Category(identifier);
            _categories["[" + identifier + "]"] = category.Lines;
            return category;
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var c in _categories)
            {
                lines.Add(c.Key);
                foreach (var line in c.Value) lines.Add(line());
            }
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        internal readonly List<System.Func<string>> Lines = new List<System.Func<string>>();

        internal MelonPreferences_Category(string identifier) { _identifier = identifier; }

        /// <summary>The value comes from the cfg file when it holds one for this entry, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name,
            string description, ValueValidator validator = null)
        {
            var entry = new MelonPreferences_Entry<T> { Validator = validator, Value = default_value };
            string section = null;
            foreach (var line in File.Exists(MelonPreferences.FilePath) ? File.ReadAllLines(MelonPreferences.FilePath) : new string[0])
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == _identifier && line.Split('=', 2) is [var key, var value] && key.Trim() == identifier)
                    entry.Value = (T)System.Convert.ChangeType(value.Trim().Trim('"'), typeof(T), CultureInfo.InvariantCulture);
            }
            Lines.Add(() => "# " + description + "\n" + identifier + " = " + (entry.Value is string ? "\"" + entry.Value + "\""
                : System.Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant()));
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        internal ValueValidator Validator;
        private T _value;

        public T Value
        {
            get => _value;
            set => _value = Validator == null ? value : (T)Validator.EnsureValid(value);
        }
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }

    /// <summary>Clamps a value into [min, max].</summary>
    public class ValueRange<T> : ValueValidator where T : System.IComparable
    {
        private readonly T _min, _max;

        public ValueRange(T min, T max) { _min = min; _max = max; }

        public override object EnsureValid(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }
}
