// The host's part of a run: the stand-in game loads the mod, starts a career, lands in the space centre, flies a crewed
// vessel to orbit and back, saves and loads, then prints what the mod did.
using System;
using System.IO;
using System.Linq;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.Definitions;
using KSP.Sim.impl;
using KSRe;
using SpaceWarp2.API;
using SpaceWarp2.API.SaveGameManager;
using UnityEngine;
using UnityEngine.InputSystem;

var game = GameManager.Create().Game;
var universe = game.UniverseModel;
var roster = game.SessionManager.KerbalRosterManager;

// The game's own resources; the mod's own come with it (KSRe.resources.json).
foreach (var name in new[] { "ElectricCharge", "MonoPropellant", "Hydrogen", "Methane", "Ablator" })
{
    game.ResourceDefinitionDatabase.AddDefinition(name, "Resource/DisplayName/" + name);
}
var podData = new PartData { partName = "pod_1v_conical_crew", Title = "Mk1 Command Pod", family = "0020-Pod", category = PartCategories.Pods };
var engineData = new PartData { partName = "engine_1v_methalox_swivel", Title = "LV-45 Swivel", family = "0060-Methalox", category = PartCategories.Engine };
game.Parts.Add(podData);
game.Parts.Add(engineData);

ModLoader.Load<RePlugin>();

game.StartNewCampaign(false);
ModSaves.NewGame();

// The space centre objects that the mod shows, hides and moves as research goes.
var ksc = new GameObject("KSC - Updated(Clone)").transform;
const string campus = "Space Center/Campus/ksc_campus/";
var names = new[] { "LaunchPad 01/ksc_launch", "LaunchPad 02", "LaunchPad 03", "LaunchPad 04", "LaunchPad_spawn_01", "ksc_campus_dock", "ksc_campus_dock_lower" }
    .Select(n => "Space Center/" + n)
    .Concat(new[] { "generic_warehouse02", "generic_warehouse02 (1)", "generic_small01 (1)", "generic_small01 (2)" }
        .Select(n => "Space Center/ksc_campus_dock_upper/ksc_campus_" + n))
    .Append("Space Center/ksc_campus_dock_upper/ksc_vehicles_crane02")
    .Concat(new[] { "vab/model", "researchcenter/model", "researchcenter/_1", "researchcenter/_2", "researchcenter/_3", "trackingcenter/model",
            "trackingcenter/ksc_campus_trackingcenter_base", "trackingcenter/ksc_campus_trackingcenter_dish", "astronautcomplex/model", "trainingcenter/model" }
        .Select(n => campus + "buildings_playable/ksc_campus_" + n))
    .Concat(new[] { "01", "01b", "01 (2)", "01 (3)", "01 (4)", "02", "02b", "02b (1)", "02b (2)", "02b (3)", "02 (5)", "03", "03b", "03 (1)" }
        .Select(n => campus + "ksc_campus_generic_admin" + n))
    .Concat(new[] { "ksc_campus_airtraffic", "ksc_campus_roads_runway_A", "ksc_campus_roads_runway_B", "ksc_campus_roads_boarders", "group1",
        "ksc_campus_generic_parking", "ksc_campus_generic_parking02", "ksc_campus_generic_tank", "ksc_campus_grass", "road_buildings" }.Select(n => campus + n))
    .Concat(Enumerable.Range(1, 7).Select(i => $"{campus}ksc_campus_generic_tank ({i})"))
    .Concat(Enumerable.Range(1, 8).Select(i => $"{campus}road_buildings.00{i}"))
    .Concat(Enumerable.Range(0, 4).Select(i => $"{campus}road_launch.00{i}"));
foreach (var path in names)
{
    Node(path);
}
Node(campus + "ksc_campus_grass").gameObject.AddComponent<MeshRenderer>().material = new Material("ksc_grass");
for (int i = 1; i <= 4; i++)
{
    // Road 3 has a second material slot, the one the mod paints.
    Node($"{campus}road_buildings.00{i}").gameObject.AddComponent<MeshRenderer>().materials =
        i == 3 ? new[] { new Material("road_asphalt"), new Material("road_lines") } : new[] { new Material("road_asphalt") };
}

game.GlobalGameState.SetGameState(GameState.SpaceCenter);
game.Messages.Publish(new GameLoadFinishedMessage());

var crew = new[]
{
    roster.CreateKerbal("Valentina Kerman", "Pilot", 0.9f, 0.1f),
    roster.CreateKerbal("Bill Kerman", "Engineer", 0.4f, 0.6f)
};
Frames(100);

// A crewed pod on an engine in stage 0, both kerbals seated, on the pad of the space centre.
var vessel = universe.CreateVessel("Kerbal X", new CelestialBodyComponent("Kerbin"));
// The pod's damage record, as a save would hold it, turns into science on recovery.
var pod = vessel.AddPart(podData, -1, new ModuleData[] { new Data_Damage { records = { ["Propulsion_RCS"] = 40 } } }, typeof(PartComponentModule_DamageCrewed));
vessel.AddPart(engineData, 0, new ModuleData[] { new Data_Damage() }, typeof(PartComponentModule_DamageEngine));
vessel.StartModules();
for (int seat = 0; seat < crew.Length; seat++)
{
    roster.SetKerbalLocation(crew[seat], pod.GlobalId, seat);
}
game.GlobalGameState.SetGameState(GameState.LaunchPad);
game.GlobalGameState.SetGameState(GameState.FlightView);
game.ViewController.SetActiveVehicle(vessel);
game.Messages.Publish(new VesselChangedMessage());
Situation(ScienceSitutation.Landed, "KerbinKSC");
Frames(100);

// Ignition and lift-off, up to orbit.
game.Messages.Publish(new StageActivatedMessage());
vessel.SimulationObject.Staging.RemoveStage(0);
game.TravelLogManager.OnVesselLaunched(vessel);
Situation(ScienceSitutation.Atmosphere);
Frames(100);
Situation(ScienceSitutation.LowOrbit);

// More than six hours in orbit under time warp.
universe.TimeScale = 1000;
double until = universe.UniverseTime + 6.5 * 3600;
while (universe.UniverseTime < until)
{
    UnityEngine.HostLoop.Frame();
}
universe.TimeScale = 1;

// Back down, a first landing, recovery.
Situation(ScienceSitutation.Atmosphere);
Frames(100);
Situation(ScienceSitutation.Landed, "KerbinShores");
game.TravelLogManager.OnVesselLanded(vessel);
Frames(100);
game.TravelLogManager.OnVesselRecovered(vessel);
game.Messages.Publish(new VesselRecoveredMessage { VesselID = vessel.GlobalId });
for (int seat = 0; seat < crew.Length; seat++)
{
    roster.SetKerbalLocation(crew[seat], roster.KSCGuid, seat);
}
vessel.Destroy();
game.ViewController.SetActiveVehicle(null);
game.Messages.Publish(new VesselChangedMessage());
game.GlobalGameState.SetGameState(GameState.SpaceCenter);
Frames(100);

// Save, then load the save back into the running game.
var saveDir = Directory.CreateTempSubdirectory("ksre-example-").FullName;
var savePath = Path.Combine(saveDir, "career.json");
ModSaves.Save(savePath);
ModSaves.Load(savePath);
Frames(3);
game.Messages.Publish(new GameLoadFinishedMessage());
Frames(100);

// The app window, opened with its key in the space centre.
Keyboard.current.Press(RePlugin.appKeyCode.Value);
UnityEngine.HostLoop.Frame();
var window = GUI.Drawn.ToList();

Print("Kerbals", RePlugin.Kerbals.List.Select(k =>
    $"{k.Name}: {k.Status} | damage {k.Damage.Values.Sum():0.##} ({string.Join(", ", k.Damage.Select(d => $"{d.Key} {d.Value:0.##}"))})"));
Print("Science added", new[] { game.SessionManager.GetMyAgencyAdditionalSciencePoints().ToString() });
Print($"Travel events of {vessel.DisplayName}", game.TravelLogManager.GetVesselTravelEvents(vessel)
    .Select(e => $"UT {e.UT,8:0} {e.EventKey} [{string.Join(", ", e.FlightReportArgs)}]"));
Print("App window", window);
Print("Save file", new[] { File.ReadAllText(savePath) });
Directory.Delete(saveDir, true);

// The object at a path of names under the space centre root, made when missing.
Transform Node(string path)
{
    var t = ksc;
    foreach (var name in path.Split('/'))
    {
        var child = t.Find(name);
        if (child == null)
        {
            child = new GameObject(name).transform;
            child.SetParent(t, false);
        }
        t = child;
    }
    return t;
}

void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        UnityEngine.HostLoop.Frame();
    }
}

void Situation(ScienceSitutation situation, string region = null)
    => game.ScienceManager.SetVesselScienceSituation(vessel, situation, region);

void Print(string title, System.Collections.Generic.IEnumerable<string> lines)
{
    Console.WriteLine($"== {title} ==");
    foreach (var line in lines)
    {
        Console.WriteLine(line);
    }
    Console.WriteLine();
}
