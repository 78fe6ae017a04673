// Replacement of the maker's Crucible kit: registered data files, and the conversion assistant with config backups and
// atomic writes (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A product's data file that editors may read, check and replace through its owner.</summary>
    public sealed class DataFileRegistration
    {
        readonly Func<string> read;
        readonly Func<string, IReadOnlyList<string>> validate;
        readonly Func<string, string, bool> apply;

        public DataFileRegistration(string productId, string name, string path, Func<string> read,
            Func<string, IReadOnlyList<string>> validate, Func<string, string, bool> apply)
        {
            ProductId = productId;
            Name = name;
            Path = System.IO.Path.GetFullPath(path);
            this.read = read;
            this.validate = validate;
            this.apply = apply;
        }

        public string ProductId { get; }
        public string Name { get; }
        public string Path { get; }
        public string Read() => read();
        /// <summary>The problems found in a proposed text; none means it may be applied.</summary>
        public IReadOnlyList<string> Validate(string text) => validate(text);
        /// <summary>Replaces <paramref name="original"/> with <paramref name="replacement"/>; false when the owner refuses.</summary>
        public bool Apply(string original, string replacement) => apply(original, replacement);
    }

    public static class CyribexDataFiles
    {
        static readonly List<DataFileRegistration> registered = new List<DataFileRegistration>();

        public static IReadOnlyList<DataFileRegistration> Registered => registered.ToArray();

        public static IDisposable Register(DataFileRegistration file)
        {
            if (registered.Any(f => string.Equals(f.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(file.Path + " is already registered.");
            registered.Add(file);
            return new Removal(() => registered.Remove(file));
        }
    }

    /// <summary>A config file as the conversion assistant writes it: a backup first, then whole-file atomic writes.</summary>
    public interface IConversionTarget
    {
        string Path { get; }
        /// <summary>Copies the file to "&lt;file&gt;.yyyyMMdd-HHmmss.bak" beside it and returns the copy's path.</summary>
        string Backup();
        /// <summary>Sets entries named "Section.Key" and replaces the file in one step.</summary>
        void WriteAtomic(IReadOnlyDictionary<string, object?> values);
    }

    /// <summary>An offer to carry another tool's settings over: the assistant previews, then applies.</summary>
    public sealed class ConversionRegistration
    {
        readonly Func<bool> available;
        readonly Func<object> preview;
        readonly Func<object, IReadOnlyDictionary<string, string>, bool, object> apply;

        public ConversionRegistration(string id, string productId, string sourceGuid, string sourceName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id;
            ProductId = productId;
            SourceName = sourceName;
            this.available = available;
            this.preview = preview;
            this.apply = apply;
        }

        public string Id { get; }
        public string ProductId { get; }
        public string SourceName { get; }
        public bool Available => available();
        public object Preview() => preview();
        public object Apply(object document, IReadOnlyDictionary<string, string> resolutions, bool backup) => apply(document, resolutions, backup);
    }

    public static class CyribexConversion
    {
        static readonly List<ConversionRegistration> registered = new List<ConversionRegistration>();

        /// <summary>The offers the assistant lists now.</summary>
        public static IReadOnlyList<ConversionRegistration> Offers => registered.Where(r => r.Available).ToArray();

        public static IDisposable Register(ConversionRegistration conversion)
        {
            if (registered.Any(r => r.Id == conversion.Id)) throw new InvalidOperationException(conversion.Id + " is already registered.");
            registered.Add(conversion);
            return new Removal(() => registered.Remove(conversion));
        }

        public static IConversionTarget Target(ConfigFile file) => new ConfigTarget(file);

        static readonly HashSet<string> offered = new HashSet<string>();

        /// <summary>The assistant: once per offer, a window with its preview and an Import button (always with a backup).</summary>
        internal static void Assist()
        {
            if (!CyribexHeadless.AllowsUi) return;
            foreach (ConversionRegistration offer in Offers.Where(o => offered.Add(o.Id)))
            {
                object preview = offer.Preview();
                KitWindow window = KitWindow.Create("Conversion assistant", new Vector2(600, 220))!;
                TMP_Text status = KitAlmanacDialog.Label(window.Panel, "Offer", offer.SourceName + " is installed: import its settings into "
                    + (Plugin.Services.Find(offer.ProductId)?.Metadata.Name ?? offer.ProductId) + "?",
                    new Vector2(20, -20), new Vector2(560, 100), 16);
                KitButton.Create(window.Panel, "Import", "Import", () => status.text = offer.Apply(preview, new Dictionary<string, string>(), true)?.ToString() ?? "",
                    new Vector2(20, -140), new Vector2(200, 40));
                KitButton.Create(window.Panel, "Close", "Close", window.Close, new Vector2(380, -140), new Vector2(200, 40));
                window.Open();
            }
        }

        sealed class ConfigTarget : IConversionTarget
        {
            readonly ConfigFile file;

            internal ConfigTarget(ConfigFile file) => this.file = file;

            public string Path => file.ConfigFilePath;

            public string Backup()
            {
                if (!File.Exists(Path)) file.Save();
                string copy = Path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".bak";
                for (int n = 2; File.Exists(copy); n++) copy = Path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + n + ".bak";
                File.Copy(Path, copy, false);
                return copy;
            }

            public void WriteAtomic(IReadOnlyDictionary<string, object?> values)
            {
                var targets = values.Select(pair => (Entry: file.FirstOrDefault(e => e.Key.ToString() == pair.Key).Value
                        ?? throw new KeyNotFoundException(pair.Key + " is not bound in " + Path), pair.Value)).ToArray();
                bool save = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try
                {
                    foreach (var (entry, value) in targets)
                    {
                        if (value is string text && entry.SettingType != typeof(string)) entry.SetSerializedValue(text);
                        else entry.BoxedValue = value;
                    }
                }
                finally { file.SaveOnConfigSet = save; }
                string temporary = Path + ".tmp";
                File.WriteAllText(temporary, file.Render(), new UTF8Encoding(false));
                if (File.Exists(Path)) File.Replace(temporary, Path, null);
                else File.Move(temporary, Path);
            }
        }
    }
}
