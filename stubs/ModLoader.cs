// Plain stand-in for the game's mod loader (SpaceWarp2 / Redux), written for this build; not the loader's real code.
// The host loads a mod with SpaceWarp2.API.ModLoader.Load<T>() and drives saves through ModSaves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using KSP.Game;
using KSP.Messages;
using KSP.Sim.ResourceSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Redux.ExtraModTypes;
using Redux.Messages;
using ReduxLib.Configuration;
using UnityEngine;

namespace SpaceWarp2.API
{
    public static class ModLoader
    {
        private static MessageCenter subscribed;

        public static T Load<T>() where T : KerbalMod
        {
            if (GameManager.Instance == null)
            {
                throw new InvalidOperationException("ModLoader.Load needs the game: call GameManager.Create() first");
            }
            var assembly = typeof(T).Assembly;
            var name = assembly.GetName().Name;
            SubscribeStateChanges();

            var mod = new GameObject(name).AddComponent<T>();
            mod.SWMetadata = new SWMetadata(name, AssemblyVersion(assembly));
            mod.SWLogger = new SWLogger(name);
            mod.SWConfiguration = new SWConfiguration();

            var dir = Path.GetDirectoryName(assembly.Location);
            var csv = Path.Combine(dir ?? "", name + ".csv");
            if (File.Exists(csv))
            {
                I2.Loc.LocalizationManager.LoadCsv(csv);
            }
            // The mod's own resources, as the game registers a mod's resource definitions with its assets.
            var resources = Path.Combine(dir ?? "", name + ".resources.json");
            if (File.Exists(resources))
            {
                foreach (var definition in JsonConvert.DeserializeObject<List<ResourceDefinitionData>>(File.ReadAllText(resources)))
                {
                    GameManager.Instance.Game.ResourceDefinitionDatabase.AddDefinition(definition.name, definition.displayNameKey);
                }
            }

            // The loader calls Awake itself, only after the metadata, logger and configuration are
            // set. In Unity, AddComponent calls Awake on an active object at once, before any of
            // these could be assigned.
            Invoke(mod, "Awake");
            mod.OnPreInitialized();
            mod.OnInitialized();
            mod.OnPostInitialized();
            return mod;
        }

        private static string AssemblyVersion(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(info))
            {
                return info.Split('+')[0];
            }
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        private static void SubscribeStateChanges()
        {
            var messages = GameManager.Instance.Game.Messages;
            if (subscribed == messages)
            {
                return;
            }
            subscribed = messages;
            messages.PersistentSubscribe<GameStateEnteredMessage>(StateChanges.OnGameStateEntered);
        }

        // Unity calls magic methods whatever their access; so does the loader.
        private static void Invoke(object target, string method)
        {
            for (var type = target.GetType(); type != null && type != typeof(KerbalMod); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null)
                {
                    continue;
                }
                try
                {
                    m.Invoke(target, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }
}

namespace SpaceWarp2.API.Backend
{
    public static class SaveGameManager
    {
        public enum PersistenceKind
        {
            Tied
        }
    }
}

namespace SpaceWarp2.API.SaveGameManager
{
    // One JSON file per save: { "<mod guid>": <the mod's registered object>, ... }.
    public static class ModSaves
    {
        private class Registration
        {
            public string Guid;
            public Type Type;
            public object Data;
            public Action<object> OnSave;
            public Action<object> OnLoad;
            public Func<object, object> OnNew;
        }

        private static readonly List<Registration> registrations = new List<Registration>();

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        public static T RegisterSaveLoadGameData<T>(string guid, Action<T> onSave, Action<T> onLoad, Func<T, T> onNew, T data, Backend.SaveGameManager.PersistenceKind kind)
        {
            if (data == null)
            {
                data = (T)Activator.CreateInstance(typeof(T));
            }
            registrations.RemoveAll(r => r.Guid == guid);
            registrations.Add(new Registration
            {
                Guid = guid,
                Type = typeof(T),
                Data = data,
                OnSave = d => onSave?.Invoke((T)d),
                OnLoad = d => onLoad?.Invoke((T)d),
                OnNew = d => onNew != null ? onNew((T)d) : d
            });
            return data;
        }

        // Starts a new campaign: every registered object is reset to a fresh one's values and handed to its new-save callback.
        public static void NewGame()
        {
            foreach (var r in registrations)
            {
                NewData(r);
            }
        }

        public static void Save(string path)
        {
            var root = new JObject();
            var serializer = JsonSerializer.Create(settings);
            foreach (var r in registrations)
            {
                r.OnSave(r.Data);
                root[r.Guid] = JToken.FromObject(r.Data, serializer);
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        // Fills the very instances that Register returned (lists replaced, not appended), then calls each load callback.
        // A mod absent from the file (a save made before it was installed) is handed a fresh instance.
        public static void Load(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            foreach (var r in registrations)
            {
                if (root.TryGetValue(r.Guid, out var token) && token.Type == JTokenType.Object)
                {
                    Fill(r, token.ToString(Formatting.None));
                }
                else
                {
                    Reset(r);
                }
                r.OnLoad(r.Data);
            }
        }

        private static void NewData(Registration r)
        {
            Reset(r);
            var result = r.OnNew(r.Data);
            if (result != null && !ReferenceEquals(result, r.Data))
            {
                Fill(r, JsonConvert.SerializeObject(result, settings));
            }
        }

        private static void Fill(Registration r, string json)
        {
            Reset(r);
            JsonConvert.PopulateObject(json, r.Data, settings);
        }

        // Puts back a fresh object's values first, so members the JSON lacks don't keep the previous campaign's values.
        private static void Reset(Registration r)
        {
            var fresh = Activator.CreateInstance(r.Type);
            for (var type = r.Type; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly)
                    {
                        f.SetValue(r.Data, f.GetValue(fresh));
                    }
                }
            }
        }
    }
}

namespace SpaceWarp2.UI
{
    // Placeholder: the mod names this namespace but calls nothing in it.
    public static class UIPlaceholder { }
}

namespace SpaceWarp2.API.UI.Appbar
{
    // Placeholder: the mod names this namespace but calls nothing in it.
    public static class AppbarPlaceholder { }
}

namespace ReduxLib.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultBoxed { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T DefaultValue { get; }
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object DefaultBoxed => DefaultValue;

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public ConfigEntry(string section, string key, T defaultValue) : base(section, key)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }
    }

    public class ConfigValue<T>
    {
        public ConfigEntry<T> Entry { get; }

        public T Value
        {
            get => Entry.Value;
            set => Entry.Value = value;
        }

        public ConfigValue(ConfigEntry<T> entry)
        {
            Entry = entry;
        }
    }

    public class SWConfiguration
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public IReadOnlyList<ConfigEntryBase> Entries => entries;

        // Binding the same section and key again hands back the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = Find(section, key);
            if (existing != null)
            {
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"[{section}] {key} is bound as {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue);
            entries.Add(entry);
            return entry;
        }

        public ConfigEntryBase Find(string section, string key)
        {
            return entries.FirstOrDefault(e => e.Section == section && e.Key == key);
        }
    }
}

namespace Redux.ExtraModTypes
{
    public class SWInfo
    {
        public string Version { get; }

        public SWInfo(string version)
        {
            Version = version;
        }
    }

    public class SWMetadata
    {
        public string Guid { get; }
        public SWInfo SWInfo { get; }

        public SWMetadata(string guid, string version)
        {
            Guid = guid;
            SWInfo = new SWInfo(version);
        }
    }

    public class SWLogger
    {
        public string Source { get; }

        public SWLogger(string source)
        {
            Source = source;
        }

        public void LogMessage(object message)
        {
            Console.WriteLine($"[{Source}] {message?.ToString() ?? "null"}");
        }
    }

    public class KerbalMod : MonoBehaviour
    {
        public SWMetadata SWMetadata { get; internal set; }
        public SWLogger SWLogger { get; internal set; }
        public SWConfiguration SWConfiguration { get; internal set; }
        public GameInstance Game => GameManager.Instance?.Game;

        public virtual void OnPreInitialized() { }
        public virtual void OnInitialized() { }
        public virtual void OnPostInitialized() { }
    }

    public static class KerbalModExtensions
    {
        // Harmony's members are reached by reflection: a netstandard2.1 build can't bind calls into its netcoreapp3.1 assembly (CS1705).
        public static Harmony CreateHarmonyAndPatchAll(this KerbalMod mod)
        {
            var harmony = Activator.CreateInstance(typeof(Harmony), mod.SWMetadata.Guid);
            try
            {
                typeof(Harmony).GetMethod("PatchAll", new[] { typeof(Assembly) }).Invoke(harmony, new object[] { mod.GetType().Assembly });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return (Harmony)harmony;
        }
    }
}

namespace Redux.Messages
{
    public static class StateChanges
    {
        public static event Action<GameStateEnteredMessage> ResearchAndDevelopmentEntered;

        internal static void OnGameStateEntered(MessageCenterMessage message)
        {
            if (message is GameStateEnteredMessage entered && entered.StateBeingEntered == GameState.ResearchAndDevelopment)
            {
                ResearchAndDevelopmentEntered?.Invoke(entered);
            }
        }
    }
}
