// Plain stand-in for the game's part module framework (KSP.Sim.Definitions, KSP.OAB, KSP.Modules), written for this
// build from the mod's calls. It is not the game's code: behaviour modules, data modules and their properties as plain
// objects. Parts are built and started by the host through KSP.Sim.impl.VesselComponent.AddPart / StartModules.
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using KSP.Sim.Definitions;
using KSP.Sim.impl;
using Newtonsoft.Json;
using UnityEngine;

namespace KSP.Sim.Definitions
{
    public enum PartBackingModes { Flight }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class KSPStateAttribute : Attribute
    {
        public bool CopyToSymmetrySet { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class KSPDefinitionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class PAMDisplayControlAttribute : Attribute
    {
        public int SortIndex { get; set; }
    }

    public interface IModuleProperty { }

    [Serializable]
    public class ModuleProperty<T> : IModuleProperty
    {
        [JsonProperty]
        private T value;

        public ModuleProperty(T value, bool readOnly = false)
        {
            this.value = value;
        }

        [JsonIgnore] public string ContextKey { get; set; }

        public event Action<T> OnChangedValue;

        public T GetValue() => value;

        public void SetValue(T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(value, newValue))
                return;
            value = newValue;
            OnChangedValue?.Invoke(newValue);
        }

        public override string ToString() => value?.ToString() ?? "";
    }

    public static class OABPartData
    {
        // What the OAB knows of the craft's situation; nothing the mod reads.
        public class OABSituationStats { }

        public class PartInfoModuleSubEntry
        {
            public PartInfoModuleSubEntry(string text) { Text = text; }

            public string Text { get; }
        }

        public class PartInfoModuleEntry
        {
            private readonly Func<OABSituationStats, string> value;
            private readonly Func<OABSituationStats, List<PartInfoModuleSubEntry>> subEntries;

            public PartInfoModuleEntry(string name, Func<OABSituationStats, string> value, Func<OABSituationStats, List<PartInfoModuleSubEntry>> subEntries = null)
            {
                Name = name;
                this.value = value;
                this.subEntries = subEntries;
            }

            public string Name { get; }
            public string GetValue(OABSituationStats stats) => value?.Invoke(stats) ?? "";
            public List<PartInfoModuleSubEntry> GetSubEntries(OABSituationStats stats) => subEntries?.Invoke(stats) ?? new List<PartInfoModuleSubEntry>();
        }
    }

    [Serializable]
    public class ModuleData
    {
        private readonly Dictionary<string, IModuleProperty> properties = new Dictionary<string, IModuleProperty>();
        private readonly Dictionary<IModuleProperty, bool> visible = new Dictionary<IModuleProperty, bool>();
        private List<OABPartData.PartInfoModuleEntry> partInfoEntries;

        public virtual Type ModuleType => null;

        [JsonIgnore] public global::KSP.Game.GameInstance Game => global::KSP.Game.GameManager.Instance?.Game;

        // Properties added at run time, by context key.
        [JsonIgnore] public IReadOnlyDictionary<string, IModuleProperty> Properties => properties;

        public void AddProperty<T>(string contextKey, ModuleProperty<T> property) => properties[contextKey] = property;

        /// <summary>
        /// This stub ignores both arguments, so a property keeps no sort index here; in the game
        /// the index sets where the property appears among the part's displayed properties.
        /// </summary>
        public void SetSortIndex(IModuleProperty property, int index) { }

        public void SetVisible(IModuleProperty property, bool isVisible) => visible[property] = isVisible;

        // Host: shown unless hidden with SetVisible.
        public bool IsVisible(IModuleProperty property) => !visible.TryGetValue(property, out var v) || v;

        // The OAB's part-info hook: the entries the data module registers in RegisterPartInfoEntries.
        public List<OABPartData.PartInfoModuleEntry> GetPartInfoEntries()
        {
            if (partInfoEntries == null)
            {
                partInfoEntries = new List<OABPartData.PartInfoModuleEntry>();
                RegisterPartInfoEntries();
            }
            return partInfoEntries.ToList();
        }

        protected virtual void RegisterPartInfoEntries() { }

        protected void AddPartInfoEntry(string name, Func<OABPartData.OABSituationStats, string> value, Func<OABPartData.OABSituationStats, List<OABPartData.PartInfoModuleSubEntry>> subEntries = null)
            => (partInfoEntries ??= new List<OABPartData.PartInfoModuleEntry>()).Add(new OABPartData.PartInfoModuleEntry(name, value, subEntries));
    }

    // The data modules of one part, shared by its behaviour and component modules.
    public class DataModuleList
    {
        private readonly List<ModuleData> modules = new List<ModuleData>();

        // Host: adds a data module (as loaded from a save).
        public void Add(ModuleData data) => modules.Add(data);

        // Keeps the one already there of that type (result set to it, false), else adds data (or a new one).
        public bool TryAddUnique<T>(T data, ref T result) where T : ModuleData
        {
            var existing = modules.FirstOrDefault(m => m.GetType() == typeof(T));
            if (existing != null)
            {
                result = (T)existing;
                return false;
            }
            result = data ?? (T)Activator.CreateInstance(typeof(T));
            modules.Add(result);
            return true;
        }

        public bool TryGetByType<T>(out T data) where T : ModuleData
        {
            data = modules.OfType<T>().FirstOrDefault();
            return data != null;
        }
    }

    public class ModuleAction
    {
        public string Name;
        public Action Action;
        public Action<bool> Toggle;
        public ModuleProperty<bool> State;
    }

    public class PartBehaviourModule : MonoBehaviour
    {
        private readonly List<ModuleAction> actions = new List<ModuleAction>();

        public PartBehavior part { get; internal set; }
        public global::KSP.Game.GameInstance Game => global::KSP.Game.GameManager.Instance?.Game;
        public DataModuleList DataModules => part?.SimObjectComponent?.DataModules;
        public PartBackingModes PartBackingMode { get; set; } = PartBackingModes.Flight;
        public PartComponentModule ComponentModule { get; internal set; }
        public virtual Type PartComponentModuleType => null;

        /// <summary>
        /// The action group argument is ignored here: the action is only stored under its name and
        /// runs through TriggerAction. In the game the action is bound to that action group.
        /// </summary>
        protected void AddActionGroupAction(Action action, KSPActionGroup group, string name)
            => actions.Add(new ModuleAction { Name = name, Action = action });

        protected void AddActionGroupAction(Action<bool> action, KSPActionGroup group, string name, ModuleProperty<bool> state)
            => actions.Add(new ModuleAction { Name = name, Toggle = action, State = state });

        // Host: runs the action of that name (a toggle gets the opposite of its property); false when none.
        public bool TriggerAction(string name)
        {
            var a = actions.FirstOrDefault(x => x.Name == name);
            if (a == null)
                return false;
            if (a.Toggle != null)
                a.Toggle(!(a.State?.GetValue() ?? false));
            else
                a.Action?.Invoke();
            return true;
        }

        protected virtual void AddDataModules() { }
        protected virtual void OnInitialize() { }
        protected virtual void OnStart() { }
        protected virtual void OnShutdown() { }
        protected virtual void OnModuleUpdate(float deltaTime) { }
        protected virtual void OnModuleFixedUpdate(float fixedDeltaTime) { }

        internal void RunAddDataModules() => AddDataModules();
        internal void RunInitialize() => OnInitialize();
        internal void RunStart() => OnStart();
        internal void RunShutdown() => OnShutdown();
        internal void RunUpdate(float deltaTime) => OnModuleUpdate(deltaTime);
        internal void RunFixedUpdate(float fixedDeltaTime) => OnModuleFixedUpdate(fixedDeltaTime);
    }

    // A part in the scene: runs its behaviour modules each frame once started.
    public class PartBehavior : MonoBehaviour
    {
        internal readonly List<PartBehaviourModule> modules = new List<PartBehaviourModule>();
        internal bool started;

        public PartComponent SimObjectComponent { get; internal set; }
        public VesselBehavior vessel { get; internal set; }
        public double staticPressureAtm => SimObjectComponent?.StaticPressureAtm ?? 0;
        public string PartName => SimObjectComponent?.PartName;
        public Transform PartTransform => transform;

        public bool IsSimObjectDestroyed() => SimObjectComponent == null || SimObjectComponent.IsDestroyedOrBeingDestroyed;

        // Host: runs the named action of any of the part's modules.
        public bool TriggerAction(string name) => modules.Any(m => m.TriggerAction(name));

        private void FixedUpdate()
        {
            if (started)
                foreach (var m in modules.ToList())
                    if (m.enabled)
                        m.RunFixedUpdate(Time.fixedDeltaTime);
        }

        private void Update()
        {
            if (started)
                foreach (var m in modules.ToList())
                    if (m.enabled)
                        m.RunUpdate(Time.deltaTime);
        }
    }

    public class VesselBehavior : MonoBehaviour { }
}

namespace KSP.OAB
{
    // The OAB's part-info panel as text lines: "<entry name>: <value>", then "  - <sub-entry>".
    public static class PartInfoPanel
    {
        public static List<string> Describe(ModuleData data, OABPartData.OABSituationStats stats)
        {
            var lines = new List<string>();
            foreach (var entry in data.GetPartInfoEntries())
            {
                lines.Add($"{LocalizationManager.GetTranslation(entry.Name)}: {entry.GetValue(stats)}");
                lines.AddRange(entry.GetSubEntries(stats).Select(s => "  - " + s.Text));
            }
            return lines;
        }
    }
}

namespace KSP.Modules
{
    [Serializable]
    public class Data_Kerbal : ModuleData
    {
        public ModuleProperty<float> JetpackThrustForcePercentage = new ModuleProperty<float>(100f);
    }

    public class PartComponentModule_Kerbal : PartComponentModule
    {
        private Data_Kerbal dataKerbal;

        public override void OnStart(double universalTime) => DataModules.TryAddUnique(dataKerbal, ref dataKerbal);
    }
}
