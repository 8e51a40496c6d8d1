using System;
using System.Linq;
using System.Reflection;
using KSP.Game;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.impl;
using SpaceWarp2.API;
using SpaceWarp2.API.SaveGameManager;
using UnityEngine;
using Xunit;

// The mod keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KSRe.Tests
{
    // The host's part, shared by all tests: one game and one loaded mod for the whole run.
    public static class Host
    {
        public static readonly RePlugin Mod;

        const string SC = "KSC - Updated(Clone)/Space Center", Campus = "Campus/ksc_campus";
        const string Playable = Campus + "/buildings_playable/ksc_campus_";

        // The objects FacilityProgressionUpdate looks up, as "parent: child|child" under Space Center.
        static readonly string[] SpaceCenter =
        {
            ": LaunchPad 02|LaunchPad 03|LaunchPad 04|ksc_campus_dock|ksc_campus_dock_lower",
            "LaunchPad 01/ksc_launch: LaunchPad_spawn_01",
            "ksc_campus_dock_upper: ksc_campus_generic_warehouse02|ksc_campus_generic_warehouse02 (1)|ksc_vehicles_crane02|"
                + "ksc_campus_generic_small01 (1)|ksc_campus_generic_small01 (2)",
            Playable + "vab: model", Playable + "researchcenter: model|_1|_2|_3", Playable + "astronautcomplex: model",
            Playable + "trackingcenter: model|ksc_campus_trackingcenter_base|ksc_campus_trackingcenter_dish",
            Playable + "trainingcenter: model",
            Campus + ": ksc_campus_airtraffic|ksc_campus_roads_runway_A|ksc_campus_roads_runway_B|ksc_campus_roads_boarders|group1|"
                + "ksc_campus_generic_parking|ksc_campus_generic_parking02|ksc_campus_generic_tank|road_buildings"
                + string.Concat("01|01b|01 (2)|01 (3)|01 (4)|02|02b|02 (5)|02b (1)|02b (2)|02b (3)|03|03b|03 (1)".Split('|')
                    .Select(a => "|ksc_campus_generic_admin" + a))
                + string.Concat(Enumerable.Range(1, 7).Select(i => $"|ksc_campus_generic_tank ({i})")),
        };

        // Once per run: Awake patches the game, and the mod subscribes to this game's MessageCenter only (a second
        // GameManager.Create() would make a new game without them).
        static Host()
        {
            GameManager.Create();
            Mod = ModLoader.Load<RePlugin>();
            // Kept by GameObject.ClearScene, as the game keeps its mods.
            UnityEngine.Object.DontDestroyOnLoad(Mod);
            // The game's own resources; the mod's come with it.
            foreach (var name in new[] { "ElectricCharge", "MonoPropellant", "Hydrogen", "Methane", "Ablator" })
                Game.ResourceDefinitionDatabase.AddDefinition(name, "Resource/DisplayName/" + name);
        }

        public static GameInstance Game => GameManager.Instance.Game;
        public static KerbalRosterManager Roster => Game.SessionManager.KerbalRosterManager;

        // A fresh campaign in the same game, loaded into the space centre (built as named objects); returns Space Center.
        public static Transform NewCareer(bool sandbox = false)
        {
            // The last campaign's one-frame callbacks run out first.
            Frames(1);
            var game = Game;
            game.GlobalGameState.SetGameState(GameState.Loading);
            foreach (var vessel in game.UniverseModel.Vessels.ToList())
                vessel.Destroy();
            game.ViewController.SetActiveVehicle(null);
            game.Messages.Publish(new VesselChangedMessage());
            foreach (var kerbal in Roster.GetAllKerbals())
                Roster.RemoveKerbal(kerbal.NameKey);
            GameObject.ClearScene();
            foreach (var child in Enumerable.Range(0, GameManager.Instance.transform.childCount)
                .Select(GameManager.Instance.transform.GetChild).ToList())
                UnityEngine.Object.Destroy(child.gameObject);

            // The stand-in game keeps these across campaigns.
            Wipe(game.ScienceManager);
            Wipe(game.ScienceManager.TechNodeDataStore);
            game.SessionManager.DifficultyOptions.Clear();
            game.SessionManager.UpdateMyAgencyAdditionalSciencePoints(-game.SessionManager.GetMyAgencyAdditionalSciencePoints());
            game.UniverseModel.UniverseTime = 0;
            game.UniverseModel.TimeScale = 1;
            game.UniverseModel.SetTimePaused(false, false);
            game.Notifications.Processed.Clear();
            foreach (var entry in Mod.SWConfiguration.Entries)
                entry.BoxedValue = entry.DefaultBoxed;

            game.StartNewCampaign(sandbox);
            ModSaves.NewGame();
            var spaceCenter = BuildSpaceCenter();
            game.GlobalGameState.SetGameState(GameState.SpaceCenter);
            game.Messages.Publish(new GameLoadFinishedMessage());
            return spaceCenter;
        }

        static Transform BuildSpaceCenter()
        {
            foreach (var entry in SpaceCenter.Select(e => e.Split(": ")))
                foreach (var child in entry[1].Split('|'))
                    Tree($"{SC}/{entry[0]}/{child}".Replace("//", "/"));
            Tree($"{SC}/{Campus}/ksc_campus_grass", typeof(MeshRenderer)).GetComponent<MeshRenderer>().material = new Material("grass");
            foreach (var i in Enumerable.Range(0, 4))
                Tree($"{SC}/{Campus}/road_launch.00{i}");
            // Building roads 1 to 4 take the grass before trusses; road 3 in its second material slot.
            foreach (var i in Enumerable.Range(1, 8))
                Tree($"{SC}/{Campus}/road_buildings.00{i}", typeof(MeshRenderer)).GetComponent<MeshRenderer>().materials =
                    i == 3 ? new[] { new Material("road"), new Material("road_edge") } : new[] { new Material("road") };
            return GameObject.Find(SC).transform;
        }

        // The object at a path of names, made along the way where missing (roots too); the leaf gets the components.
        public static GameObject Tree(string path, params Type[] components)
        {
            var names = path.Split('/');
            var go = GameObject.Find("/" + names[0]) ?? new GameObject(names[0]);
            foreach (var name in names.Skip(1))
            {
                var parent = go.transform;
                go = parent.Find(name)?.gameObject ?? new GameObject(name);
                go.transform.SetParent(parent, false);
            }
            foreach (var type in components.Where(t => go.GetComponent(t) == null))
                go.AddComponent(type);
            return go;
        }

        public static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++)
                HostLoop.Frame(dt);
        }

        // A roster kerbal at the space centre (KerbalAddedToRoster is published).
        public static KerbalInfo Kerbal(string name, string trait = "Pilot", float bravery = 0.5f, float stupidity = 0.5f)
            => Roster.CreateKerbal(name, trait, bravery, stupidity);

        public static PartData Part(string name, PartCategories category = PartCategories.None, string family = null)
            => new PartData { partName = name, Title = name, category = category, family = family };

        // An active vessel: build adds the parts (else a pod, or "eva_kerbal" when eva), the crew are seated in the first
        // part (KerbalLocationChanged each), then the modules start and VesselChangedMessage is published.
        public static VesselComponent Vessel(string name, KerbalInfo[] crew = null, Action<VesselComponent> build = null,
            bool eva = false, string body = "Kerbin")
        {
            var vessel = Game.UniverseModel.CreateVessel(name, new CelestialBodyComponent(body), eva);
            build?.Invoke(vessel);
            if (vessel.SimulationObject.PartOwner.PartCount == 0)
                vessel.AddPart(eva ? Part("eva_kerbal") : Part("pod_1v_conical", PartCategories.Pods));
            var seat = vessel.SimulationObject.PartOwner.Parts.First().GlobalId;
            for (int i = 0; i < (crew?.Length ?? 0); i++)
                Roster.SetKerbalLocation(crew[i], seat, i);
            vessel.StartModules();
            Game.ViewController.SetActiveVehicle(vessel);
            Game.Messages.Publish(new VesselChangedMessage());
            return vessel;
        }

        // Empties the collections an object keeps in its private fields.
        static void Wipe(object target)
        {
            foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(target), null);
        }
    }
}
