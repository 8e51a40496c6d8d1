/*
 * Runs the mod through whole campaigns on the stub host. It covers saving and reloading the mod's
 * JSON, timed fatigue and science, space-centre buildings that follow research, tracking-station
 * crew rows, the R&D tree, and repairers being cleared. Each test starts with NewCareer and builds
 * scene paths or game data through the host helpers. It then advances frames with Frames so that
 * the mod's updates, coroutines and delays run, and asserts on the mod's lists, its saved JSON or
 * objects in the scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using Newtonsoft.Json.Linq;
using SpaceWarp2.API.SaveGameManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static KSRe.RePlugin;
using static KSRe.Tests.Host;

namespace KSRe.Tests;

public class CampaignTests
{
    const string UI = "GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/";
    /// <summary>
    /// TC is the tech tree's content transform: RnD builds the nodes under it and an Edges child
    /// holding the edges.
    /// </summary>
    const string TC = UI + "RDCenterUI(Clone)/Container/TechTree/TreeContainer/TreeContent";

    /// <summary>
    /// Both save tests write and read this one file.
    /// </summary>
    static readonly string P = Path.GetTempPath() + "ksre-campaign.json";

    /// <summary>
    /// Writes every mod save to P and returns only this mod's section, found under its Space Warp
    /// GUID.
    /// </summary>
    static JToken Save()
    {
        ModSaves.Save(P);
        return JObject.Parse(File.ReadAllText(P))[Mod.SWMetadata.Guid];
    }

    [Fact]
    public void SaveAndLoad()
    {
        NewCareer();
        Assert.Equal(0, Agencies.List.Sum(a => a.RocketScience.Count) + Kerbals.List.Count + RePlugin.KerPals.List.Count);
        Kerbal("Jeb");
        Kerbal("Bill");
        Agencies.TryAddRocketScience("x", 12);
        RePlugin.KerPals.Get("Jeb", "Bill").AddPals("Mission", 1);
        Game.UniverseModel.TimeScale = 1e6;
        Frames(60); // a daily update ran
        Game.UniverseModel.TimeScale = 0;
        Frames(60); // a slow update with the time stopped: none after the load moves the daily timer
        var j = Save();
        var text = File.ReadAllText(P);
        // Checks the version, one agency's rocket science, the kerbals in creation order, pal
        // names joined with '|', the pair's record and that the daily timer passed 21600 s of game
        // time.
        Assert.Equal($"{Mod.SWMetadata.SWInfo.Version} 12 Jeb Bill Jeb|Bill {RePlugin.KerPals.List[0].Records["Mission"]} True",
            $"{j["modVersion"]} {j["agencies"][0]["rocketScience"]["x"]} {j["kerbals"][0]["name"]} {j["kerbals"][1]["name"]} "
            + $"{j["kerpals"][0]["names"]} {j["kerpals"][0]["records"]["Mission"]} {(double)j["lastDailyUpdateUT"] > 21600}");
        Kerbal("Val");
        ModSaves.Load(P);
        Assert.NotNull(Kerbals.Get("Val"));
        // Val was added after the save and is still there right after Load, but gone one frame
        // later: the loaded state is applied on the next frame and replaces what was added since.
        Frames(1);
        Assert.Null(Kerbals.Get("Val"));
        Save();
        // A save right after the load repeats the first file exactly, so a save and load round
        // trip changes nothing.
        Assert.Equal(text, File.ReadAllText(P));
    }

    [Fact]
    public void SandboxSaveWithoutVersion()
    {
        NewCareer(true);
        Kerbal("Jeb");
        File.WriteAllText(P, "{}"); // a save from before the mod
        ModSaves.Load(P);
        Frames(60);
        // With an empty save the kerbals stay empty through 60 frames, and Jeb returns only once
        // the game reports its load finished; the daily timer then starts at the current game
        // time.
        Assert.Empty(Kerbals.List);
        Game.Messages.Publish(new GameLoadFinishedMessage());
        Assert.NotNull(Kerbals.Get("Jeb"));
        Assert.Equal(Game.UniverseModel.UniverseTime, (double)Save()["lastDailyUpdateUT"]);
    }

    /// <summary>
    /// Names of all inactive descendants, each child's own descendants listed before the child
    /// itself; for example, "a_to_c" under Edges comes before the nodes.
    /// </summary>
    static IEnumerable<string> Hidden(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild)
        .SelectMany(c => Hidden(c).Concat(c.gameObject.activeSelf ? new string[0] : new[] { c.name }));

    // Frames until the value changes; the game time then.
    static double Until(Func<double> value)
    {
        var v = value();
        // Gives up after 999 frames and still returns the time then, so an unchanged value shows
        // up as a failed assertion rather than a hang.
        for (int i = 0; i < 999 && value() == v; i++)
            Frames(1);
        return Game.UniverseModel.UniverseTime;
    }

    [Fact]
    public void TimedUpdates()
    {
        NewCareer();
        Vessel("V", new[] { Kerbal("Jeb") });
        Agencies.TryAddRocketScience("x", 2160000, Agencies.List[1]); // 1 a second
        // At 3600 game seconds per real second, each frame covers many game seconds, so the timed
        // updates fire within a few frames.
        Game.UniverseModel.TimeScale = 3600;
        double F() => Kerbals.Get("Jeb").Damage.GetValueOrDefault("Medicine_Fatigue");
        double S() => Game.SessionManager.GetMyAgencyAdditionalSciencePoints();
        var t = Until(F);
        var f = F();
        // Fatigue grows by exactly one per 3600 s of game time between two of its steps.
        Assert.Equal((Until(F) - t) / 3600, F() - f, 9);
        t = Until(S);
        // The added science equals the rounded game time at the step, and the next step adds the
        // rounded time elapsed.
        Assert.Equal(Math.Round(t), S());
        var s = S();
        Assert.Equal(Math.Round(Until(S) - Math.Round(t)), S() - s);
        // A load finishing with the clock ahead: no fatigue for the gap; the six-hour timer heals.
        Game.UniverseModel.TimeScale = 0;
        Game.UniverseModel.UniverseTime += 1e6;
        Game.Messages.Publish(new GameLoadFinishedMessage());
        Frames(60);
        Assert.Equal(0, F());
    }

    [Fact]
    public void SpaceCentreFollowsResearch()
    {
        var sc = NewCareer();
        // Finds any descendant of the space centre by name, hidden or not.
        GameObject O(string n) => sc.FindChildRecursive(n).gameObject;
        Assert.False(O("ksc_campus_airtraffic").activeSelf);
        Assert.Equal("ksc_campus_generic_warehouse02 (1)", O("LaunchPad_spawn_01").transform.parent.name);
        Assert.Equal(new[] { "road", "grass" }, O("road_buildings.003").GetComponent<MeshRenderer>().materials.Select(m => m.name));
        // Unlocking these two nodes and entering the launch pad shows the tower and moves the
        // spawn point under ksc_launch; a sandbox hides nothing.
        Game.ScienceManager.UnlockNode("tNode_1v_aero_02");
        Game.ScienceManager.UnlockNode("tNode_1v_construction_01");
        Game.GlobalGameState.SetGameState(GameState.LaunchPad);
        Assert.True(O("ksc_campus_airtraffic").activeSelf);
        Assert.Equal("ksc_launch", O("LaunchPad_spawn_01").transform.parent.name);
        sc = NewCareer(true);
        Assert.Empty(Hidden(sc));
    }

    [Fact]
    public void TrackingStationCrew()
    {
        NewCareer();
        Kerbals.Get(Kerbal("Jeb").NameKey).AddDamage("x", 90, false);
        var list = UI + "MapView(Clone)/MapUI/GRP_InfoPanel/Container/PanelBase Scrollable/Viewport/Content/Crew/AccordianContent";
        Tree(list, typeof(RectTransform));
        var label = Tree(list + "/Row/CrewMemberName", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = "Jeb";
        var icon = Tree(list + "/Row/Icon", typeof(Image)).GetComponent<Image>();
        Game.GlobalGameState.SetGameState(GameState.TrackingStation);
        Frames(60);
        // With 90 damage, the name is padded by 25 spaces before READY and the icon turns red.
        Assert.Equal("Jeb" + new string(' ', 25) + "READY", label.text);
        Assert.Equal(Color.red, icon.color);
    }

    // R&D entered with these nodes and edges; its tree after the mod's delays.
    static Transform RnD(int science, (string id, int cost)[] nodes, params string[] edges)
    {
        Agencies.TryAddRocketScience("x", science);
        // The prepended empty edge builds Edges itself; TrimEnd drops its trailing '/'.
        foreach (var e in edges.Prepend("").Select(e => "/Edges/" + e))
            Tree(TC + e.TrimEnd('/'));
        foreach (var (id, cost) in nodes)
        {
            Tree(TC + "/" + id, typeof(RectTransform));
            Game.ScienceManager.TechNodeDataStore.AddTechNodeData(new TechNodeData(id, cost));
        }
        Game.GlobalGameState.SetGameState(GameState.ResearchAndDevelopment);
        // Two frames let the mod's delayed work on the tree run before it is read.
        Frames(2);
        return GameObject.Find(TC).transform;
    }

    [Fact]
    public void ResearchTree()
    {
        NewCareer();
        var tc = RnD(100, new[] { ("a", 5), ("pal5000_b", 5), ("c", 1000), ("d", 30) }, "a_to_c", "a_to_d");
        Assert.Equal(new Vector2(164, 76), tc.Find("a").GetComponent<RectTransform>().sizeDelta);
        // With 100 science, a and d (costs 5 and 30) stay shown, while c (cost 1000), pal5000_b
        // and the edge into c are hidden.
        Assert.Equal(new[] { "a_to_c", "pal5000_b", "c" }, Hidden(tc));
    }

    [Theory]
    [InlineData(9, 0, 0, true)] // under 10
    [InlineData(40, 101, 0, true)] // over 2.5x
    [InlineData(40, 60, 0, false)] // not over 1.5x
    [InlineData(40, 0, 1, true)] // its threshold in 1.5x-2.5x
    [InlineData(40, 0, -1, false)] // just under it
    public void TechDiscovery(int cost, int science, int band, bool shown)
    {
        NewCareer();
        // Recomputes the threshold from the same seed: with cost 40 and a value of 0.25, ceil(40 ×
        // 1.75) = 70; band 1 tries 70, which is shown, and band -1 tries 69, which is hidden.
        if (band != 0)
        {
            UnityEngine.Random.InitState((Game.SessionGuidString + cost).GetHashCode());
            science = (int)Math.Ceiling(cost * (1.5 + UnityEngine.Random.value)) + Math.Min(band, 0);
        }
        // A node counts as shown when nothing under the tree is hidden.
        Assert.NotEqual(shown, Hidden(RnD(science, new[] { ("n", cost) })).Any());
    }

    [Fact]
    public void StateChangeClearsRepairers()
    {
        NewCareer();
        // Entering any other game state empties the list of repairers.
        Repairers.Add("Jeb", "eva", "part");
        Game.GlobalGameState.SetGameState(GameState.FlightView);
        Assert.Empty(Repairers.List);
    }
}
