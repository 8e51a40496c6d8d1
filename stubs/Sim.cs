// Plain stand-in for the game's simulation (KSP.Sim and its parts), written for this build from the mod's calls.
// It is not the game's code: vessels, parts and resource containers as plain objects, no physics. The host builds
// vessels with UniverseModel.CreateVessel / VesselComponent.AddPart / StartModules.
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim.Definitions;
using KSP.Sim.ResourceSystem;
using UnityEngine;

namespace KSP.Sim
{
    [Serializable]
    public struct IGGuid : IEquatable<IGGuid>
    {
        public readonly System.Guid Guid;

        public IGGuid(System.Guid guid) { Guid = guid; }

        public static IGGuid NewGuid() => new IGGuid(System.Guid.NewGuid());

        public bool Equals(IGGuid other) => Guid == other.Guid;
        public override bool Equals(object obj) => obj is IGGuid other && Equals(other);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(IGGuid a, IGGuid b) => a.Guid == b.Guid;
        public static bool operator !=(IGGuid a, IGGuid b) => a.Guid != b.Guid;
        public override string ToString() => Guid.ToString();
    }

    public enum KSPActionGroup { None }

    public enum PartCategories { None, Pods, Engine, Coupling }

    public class PartData
    {
        public string partName;
        public string Title;
        public string family;
        public PartCategories category;
    }

    public class FlightCtrlState
    {
        public float mainThrottle;
    }
}

namespace KSP.Sim.impl
{
    public class UniverseModel
    {
        private readonly Dictionary<IGGuid, SimulationObjectModel> simObjects = new Dictionary<IGGuid, SimulationObjectModel>();
        private readonly List<VesselComponent> vessels = new List<VesselComponent>();

        public double UniverseTime { get; set; }
        public double TimeScale { get; set; } = 1;
        public bool IsPaused { get; private set; }
        public IReadOnlyList<VesselComponent> Vessels => vessels;

        public void SetTimePaused(bool paused, bool fromUser) => IsPaused = paused;

        public SimulationObjectModel FindSimObject(IGGuid id) => simObjects.TryGetValue(id, out var so) ? so : null;

        public VesselComponent FindVesselComponent(IGGuid id) => FindSimObject(id)?.Vessel;

        // Host: a vessel with its GameObjects (a root holding the kerbal model bones when isKerbal, then the vessel
        // object under it, the parts under that), registered here.
        public VesselComponent CreateVessel(string name, CelestialBodyComponent body, bool isKerbal = false)
        {
            var so = new SimulationObjectModel(IGGuid.NewGuid()) { IsKerbal = isKerbal };
            var root = new GameObject(name);
            if (isKerbal)
                foreach (var bone in new[] { "bone_kerbal_helmet", "mesh_spacesuit_01_hardware", "bone_kerbal_eva_ach" })
                    new GameObject(bone).transform.SetParent(root.transform, false);
            var vesselObject = new GameObject(name + " vessel");
            vesselObject.transform.SetParent(root.transform, false);
            var vessel = new VesselComponent(this, so, name, body, vesselObject.AddComponent<VesselBehavior>());
            so.Vessel = vessel;
            so.PartOwner = new PartOwnerComponent(so);
            so.Staging = new StagingComponent();
            Register(so);
            vessels.Add(vessel);
            return vessel;
        }

        public void UpdateModules(double ut, double dt)
        {
            foreach (var vessel in vessels.ToList())
                foreach (var part in vessel.SimulationObject.PartOwner.Parts.ToList())
                    foreach (var module in part.UpdateModules.ToList())
                        module.OnUpdate(ut, dt);
        }

        internal void Register(SimulationObjectModel so) => simObjects[so.GlobalId] = so;

        internal void Remove(VesselComponent vessel)
        {
            vessels.Remove(vessel);
            simObjects.Remove(vessel.GlobalId);
            foreach (var part in vessel.SimulationObject.PartOwner.Parts)
                simObjects.Remove(part.GlobalId);
        }
    }

    public class ViewController
    {
        private VesselVehicle active;

        public ViewController(UniverseModel universe) { Universe = universe; }

        public UniverseModel Universe { get; }

        public VesselVehicle GetActiveVehicle(bool includeDestroyed = false)
            => active != null && (includeDestroyed || !active.GetSimVessel(true).IsDestroyed) ? active : null;

        // Host: publishes nothing (the host publishes VesselChangedMessage).
        public void SetActiveVehicle(VesselComponent vessel) => active = vessel == null ? null : new VesselVehicle(vessel);
    }

    public class VesselVehicle
    {
        private readonly VesselComponent vessel;

        public VesselVehicle(VesselComponent vessel) { this.vessel = vessel; }

        public VesselComponent GetSimVessel(bool includeDestroyed = false) => includeDestroyed || !vessel.IsDestroyed ? vessel : null;
    }

    public class CelestialBodyComponent
    {
        public CelestialBodyComponent(string name) { Name = name; }

        public string Name { get; }
        public string bodyName => Name;
    }

    public class SimulationObjectModel
    {
        public SimulationObjectModel(IGGuid id) { GlobalId = id; }

        public IGGuid GlobalId { get; }
        public bool IsKerbal { get; set; }
        public VesselComponent Vessel { get; internal set; }
        public PartOwnerComponent PartOwner { get; internal set; }
        public PartComponent Part { get; internal set; }
        public StagingComponent Staging { get; internal set; }
        public double AltitudeFromSeaLevel { get; set; }
    }

    public class VesselComponent
    {
        private readonly UniverseModel universe;

        internal VesselComponent(UniverseModel universe, SimulationObjectModel so, string name, CelestialBodyComponent body, VesselBehavior behavior)
        {
            this.universe = universe;
            SimulationObject = so;
            DisplayName = name;
            mainBody = body;
            Behavior = behavior;
            VesselScienceRegionSituation = new VesselScienceRegionSituation { ResearchLocation = new ResearchLocation { BodyName = body?.Name }, SituationScalar = 1f };
        }

        public SimulationObjectModel SimulationObject { get; }
        public IGGuid GlobalId => SimulationObject.GlobalId;
        public string Guid => GlobalId.ToString();
        public System.Guid TravelObjectId => GlobalId.Guid;
        public string DisplayName { get; set; }
        public CelestialBodyComponent mainBody { get; set; }
        public VesselScienceRegionSituation VesselScienceRegionSituation { get; set; }
        public bool IsKerbalEVA => SimulationObject.IsKerbal;
        // Nothing in this host breaks off as debris.
        public bool IsDebris() => false;
        public double SrfSpeedMagnitude { get; set; }
        public bool IsInAtmosphere { get; set; }
        public FlightCtrlState flightCtrlState { get; } = new FlightCtrlState();
        public VesselBehavior Behavior { get; }
        public bool IsDestroyed { get; private set; }

        // Host: sets the science situation (body from mainBody).
        public void SetSituation(ScienceSitutation situation, string region, float scalar = 1f)
            => VesselScienceRegionSituation = new VesselScienceRegionSituation
            {
                ResearchLocation = new ResearchLocation { BodyName = mainBody?.Name, ScienceSituation = situation, ScienceRegion = region },
                SituationScalar = scalar
            };

        // Host: a part as a save would have it. dataModules are its saved data; modules are behaviour module types
        // (each brings its PartComponentModuleType) or component-only module types. A stage < 0 means unstaged.
        public PartComponent AddPart(PartData data, int stage = -1, ModuleData[] dataModules = null, params Type[] modules)
        {
            var owner = SimulationObject.PartOwner;
            var part = new PartComponent(data, owner);
            owner.Add(part);
            universe.Register(part.SimulationObject);
            part.SimulationObject.IsKerbal = SimulationObject.IsKerbal;
            if (stage >= 0)
                SimulationObject.Staging.SetPartStage(part, stage);
            foreach (var d in dataModules ?? Array.Empty<ModuleData>())
                part.DataModules.Add(d);

            var go = new GameObject(data.partName);
            go.transform.SetParent(Behavior.transform, false);
            var pb = go.AddComponent<PartBehavior>();
            pb.SimObjectComponent = part;
            pb.vessel = Behavior;
            part.Behavior = pb;
            foreach (var type in modules)
            {
                if (typeof(PartBehaviourModule).IsAssignableFrom(type))
                {
                    var m = (PartBehaviourModule)go.AddComponent(type);
                    m.part = pb;
                    pb.modules.Add(m);
                    m.RunAddDataModules();
                    if (m.PartComponentModuleType != null)
                        m.ComponentModule = part.AddModule(m.PartComponentModuleType);
                }
                else if (typeof(PartComponentModule).IsAssignableFrom(type))
                    part.AddModule(type);
                else
                    throw new ArgumentException($"{type} is neither a part behaviour module nor a part component module");
            }
            return part;
        }

        // Host: runs the lifecycle of parts not started yet, as when the vessel loads: component modules OnStart(ut),
        // then behaviour modules OnInitialize and OnStart; PartBehaviourInitializedMessage per part.
        public void StartModules()
        {
            var parts = SimulationObject.PartOwner.Parts.Where(p => !p.Started).ToList();
            foreach (var part in parts)
            {
                part.Started = true;
                foreach (var module in part.Modules.ToList())
                    module.OnStart(universe.UniverseTime);
            }
            foreach (var pb in parts.Select(p => p.Behavior))
            {
                pb.modules.ForEach(m => m.RunInitialize());
                pb.modules.ForEach(m => m.RunStart());
                pb.started = true;
                global::KSP.Game.GameManager.Instance?.Game?.Messages?.Publish(new PartBehaviourInitializedMessage { Part = pb });
            }
        }

        // Host: shuts the modules down and removes the vessel from the universe and the scene.
        public void Destroy()
        {
            if (IsDestroyed)
                return;
            IsDestroyed = true;
            foreach (var part in SimulationObject.PartOwner.Parts)
            {
                part.IsDestroyedOrBeingDestroyed = true;
                part.Behavior.modules.ForEach(m => m.RunShutdown());
                foreach (var module in part.Modules.ToList())
                    module.OnShutdown();
            }
            universe.Remove(this);
            UnityEngine.Object.Destroy(Behavior.transform.parent.gameObject);
        }
    }

    public class PartOwnerComponent
    {
        private readonly List<PartComponent> parts = new List<PartComponent>();

        internal PartOwnerComponent(SimulationObjectModel so)
        {
            SimulationObject = so;
            ContainerGroup = new ResourceContainerGroup(() => parts.Select(p => p.PartResourceContainer));
        }

        public SimulationObjectModel SimulationObject { get; }
        public string Guid => SimulationObject.GlobalId.ToString();
        public IEnumerable<PartComponent> Parts => parts;
        public int PartCount => parts.Count;
        public ResourceContainerGroup ContainerGroup { get; }

        internal void Add(PartComponent part) => parts.Add(part);
    }

    public class StagingComponent
    {
        private readonly Dictionary<int, List<PartComponent>> stages = new Dictionary<int, List<PartComponent>>();

        public int StageCount => stages.Count == 0 ? 0 : stages.Keys.Max() + 1;

        public List<PartComponent> GetPartsInStage(int stage) => stages.TryGetValue(stage, out var parts) ? parts.ToList() : new List<PartComponent>();

        // Host: puts a part in a stage (out of any other).
        public void SetPartStage(PartComponent part, int stage)
        {
            foreach (var list in stages.Values)
                list.Remove(part);
            if (!stages.TryGetValue(stage, out var parts))
                stages[stage] = parts = new List<PartComponent>();
            parts.Add(part);
        }

        // Host: drops a stage once it has fired.
        public void RemoveStage(int stage) => stages.Remove(stage);
    }

    public class PartComponent
    {
        internal readonly List<PartComponentModule> UpdateModules = new List<PartComponentModule>();
        private readonly List<PartComponentModule> modules = new List<PartComponentModule>();

        internal PartComponent(PartData data, PartOwnerComponent owner)
        {
            PartData = data;
            PartOwner = owner;
            SimulationObject = new SimulationObjectModel(IGGuid.NewGuid()) { Part = this };
        }

        public SimulationObjectModel SimulationObject { get; }
        public IGGuid GlobalId => SimulationObject.GlobalId;
        public string Guid => GlobalId.ToString();
        public PartData PartData { get; }
        public string PartName => PartData.partName;
        public PartOwnerComponent PartOwner { get; }
        public ResourceContainer PartResourceContainer { get; } = new ResourceContainer();
        public CelestialBodyComponent PartCelestialBody => PartOwner.SimulationObject.Vessel?.mainBody;
        public double StaticPressureAtm { get; set; }
        public bool IsDestroyedOrBeingDestroyed { get; set; }
        public DataModuleList DataModules { get; } = new DataModuleList();
        public IReadOnlyList<PartComponentModule> Modules => modules;
        public PartBehavior Behavior { get; internal set; }
        internal bool Started;

        public bool TryGetModule<T>(out T module) where T : PartComponentModule
        {
            module = modules.OfType<T>().FirstOrDefault();
            return module != null;
        }

        public bool TryGetModuleData<TModule, TData>(out TData data) where TModule : PartComponentModule where TData : ModuleData
        {
            data = null;
            return TryGetModule<TModule>(out _) && DataModules.TryGetByType(out data);
        }

        public void RegisterModuleForUpdates(PartComponentModule module)
        {
            if (!UpdateModules.Contains(module))
                UpdateModules.Add(module);
        }

        public void UnregisterModuleForUpdates(PartComponentModule module) => UpdateModules.Remove(module);

        internal PartComponentModule AddModule(Type type)
        {
            var module = (PartComponentModule)Activator.CreateInstance(type);
            module.Part = this;
            modules.Add(module);
            return module;
        }
    }

    public class PartComponentModule
    {
        public PartComponent Part { get; internal set; }
        public global::KSP.Game.GameInstance Game => global::KSP.Game.GameManager.Instance?.Game;
        public DataModuleList DataModules => Part?.DataModules;
        public virtual Type PartBehaviourModuleType => null;

        public virtual void OnStart(double universalTime) { }
        public virtual void OnUpdate(double universalTime, double deltaUniversalTime) { }
        public virtual void OnShutdown() { }
    }
}

namespace KSP.Sim.ResourceSystem
{
    [Serializable]
    public struct ResourceDefinitionID : IEquatable<ResourceDefinitionID>
    {
        public readonly ushort Value;

        public ResourceDefinitionID(ushort value) { Value = value; }

        public bool Equals(ResourceDefinitionID other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ResourceDefinitionID other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public class ResourceDefinitionData
    {
        public string name;
        public string displayNameKey;
    }

    public class ResourceDefinitionDatabase
    {
        private readonly List<ResourceDefinitionData> definitions = new List<ResourceDefinitionData>();

        // Host: registers a resource (ids start at 1; 0 is no resource).
        public ResourceDefinitionID AddDefinition(string name, string displayNameKey)
        {
            var id = GetResourceIDFromName(name);
            if (id.Value != 0)
                return id;
            definitions.Add(new ResourceDefinitionData { name = name, displayNameKey = displayNameKey });
            return new ResourceDefinitionID((ushort)definitions.Count);
        }

        // An unknown name gives id 0.
        public ResourceDefinitionID GetResourceIDFromName(string name)
            => new ResourceDefinitionID((ushort)(definitions.FindIndex(d => d.name == name) + 1));

        public ResourceDefinitionData GetDefinitionData(ResourceDefinitionID id)
            => id.Value >= 1 && id.Value <= definitions.Count ? definitions[id.Value - 1] : null;
    }

    // One part's resources: stored and capacity units per resource.
    public class ResourceContainer
    {
        private readonly Dictionary<ResourceDefinitionID, double> stored = new Dictionary<ResourceDefinitionID, double>();
        private readonly Dictionary<ResourceDefinitionID, double> capacity = new Dictionary<ResourceDefinitionID, double>();

        public double GetResourceStoredUnits(ResourceDefinitionID id) => stored.TryGetValue(id, out var u) ? u : 0;
        public double GetResourceCapacityUnits(ResourceDefinitionID id) => capacity.TryGetValue(id, out var u) ? u : 0;

        // Host: sets a resource's capacity and stored units (stored kept within 0..capacity).
        public void SetResource(ResourceDefinitionID id, double storedUnits, double capacityUnits)
        {
            capacity[id] = Math.Max(0, capacityUnits);
            stored[id] = Math.Min(Math.Max(0, storedUnits), capacity[id]);
        }

        // Both return the units that really moved.
        public double AddResourceUnits(ResourceDefinitionID id, double units)
        {
            double space = GetResourceCapacityUnits(id) - GetResourceStoredUnits(id);
            if (!(units > 0) || space <= 0)
                return 0;
            double moved = Math.Min(units, space);
            stored[id] = units >= space ? capacity[id] : stored[id] + moved;
            return moved;
        }

        public double RemoveResourceUnits(ResourceDefinitionID id, double units)
        {
            double have = GetResourceStoredUnits(id);
            if (!(units > 0) || have <= 0)
                return 0;
            double moved = Math.Min(units, have);
            stored[id] = units >= have ? 0 : have - moved;
            return moved;
        }
    }

    // A vessel's resources: the containers of its parts, filled and drained in part order.
    public class ResourceContainerGroup
    {
        private readonly Func<IEnumerable<ResourceContainer>> containers;

        public ResourceContainerGroup(Func<IEnumerable<ResourceContainer>> containers) { this.containers = containers; }

        public double GetResourceStoredUnits(ResourceDefinitionID id) => containers().Sum(c => c.GetResourceStoredUnits(id));
        public double GetResourceCapacityUnits(ResourceDefinitionID id) => containers().Sum(c => c.GetResourceCapacityUnits(id));

        public double AddResourceUnits(ResourceDefinitionID id, double units) => Move(units, (c, u) => c.AddResourceUnits(id, u));

        public double RemoveResourceUnits(ResourceDefinitionID id, double units) => Move(units, (c, u) => c.RemoveResourceUnits(id, u));

        // A request met in full returns exactly the units asked for.
        private double Move(double units, Func<ResourceContainer, double, double> move)
        {
            if (!(units > 0))
                return 0;
            double left = units;
            foreach (var c in containers())
            {
                double moved = move(c, left);
                if (moved >= left)
                    return units;
                left -= moved;
            }
            return units - left;
        }
    }
}

namespace KSP
{
    public static class VarietyUtils
    {
        private static readonly Dictionary<GameObject, Color> skinColors = new Dictionary<GameObject, Color>();

        public static void ApplyKerbalSkinColor(GameObject kerbal, Color color) => skinColors[kerbal] = color;

        // Host: the colour last applied to the kerbal's GameObject.
        public static bool TryGetKerbalSkinColor(GameObject kerbal, out Color color) => skinColors.TryGetValue(kerbal, out color);
    }
}
