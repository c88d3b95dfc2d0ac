// Working replacement for ProperSave: a run save gathers every mod's data as JSON under its key,
// written to a file and read back when a save is loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;

namespace ProperSave
{
    [BepInPlugin("com.standin.ProperSave", "ProperSave", "2.9.0")]
    public sealed class ProperSavePlugin : BaseUnityPlugin { }

    public class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;
        public Dictionary<string, string> ModdedData { get; set; } = new Dictionary<string, string>();

        public T TryGetModdedData<T>(string key) =>
            ModdedData.TryGetValue(key, out string json) ? JsonSerializer.Deserialize<T>(json) : default;

        /// <summary>Asks every mod for its data and writes the save.</summary>
        public static SaveFile Save(string path)
        {
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            var file = new SaveFile { ModdedData = data.ToDictionary(p => p.Key, p => JsonSerializer.Serialize(p.Value, p.Value.GetType())) };
            File.WriteAllText(path, JsonSerializer.Serialize(file.ModdedData));
            return file;
        }
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;

        /// <summary>Reads a save and tells every mod that loading has ended.</summary>
        public static SaveFile Load(string path)
        {
            var file = new SaveFile { ModdedData = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) };
            OnLoadingEnded?.Invoke(file);
            return file;
        }
    }
}
