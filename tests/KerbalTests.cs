/*
 * Exercises the kerbal side of the mod through the test host: roster and pal bookkeeping, career
 * events that must survive a save and reload, pal rank strings and gain factors, house similarity,
 * and fatigue healing by status. Each test starts from NewCareer so state from an earlier test
 * does not carry over. Tests then build kerbals and vessels with the host helpers and either call
 * RePlugin members directly or advance frames so per-frame updates run. Reload round-trips the mod
 * saves through a temporary file, so state can be compared before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.Game.Science;
using SpaceWarp2.API.SaveGameManager;
using Xunit;
using static KSRe.RePlugin;
using static KSRe.Tests.Host;

namespace KSRe.Tests;

public class KerbalTests
{
    /// <summary>
    /// Writes every mod save to one fixed temp file and reads it back, then runs a frame so the
    /// loaded data is applied before anything is asserted.
    /// </summary>
    static void Reload()
    {
        var path = Path.GetTempPath() + "ksre-kerbal.json";
        ModSaves.Save(path);
        ModSaves.Load(path);
        Frames(1);
    }

    [Fact]
    public void RosterAndCareer()
    {
        NewCareer();
        var v = Vessel("V", new[] { Kerbal("Jeb") });
        Kerbal("Bill");
        Kerbal("Val");
        // Creates a pal record between Jeb and Val, so removing Val must also drop that record for
        // the empty pal list below to hold.
        RePlugin.KerPals.Get("Jeb", "Val");
        Roster.RemoveKerbal("Val");
        // Order matters: the kerbal list must keep creation order, minus the removed kerbal.
        Assert.Equal(new[] { "Jeb", "Bill" }, Kerbals.List.Select(k => k.Name));
        Assert.Empty(RePlugin.KerPals.List);
        v.SetSituation(ScienceSitutation.Landed, "KerbinKSC");
        Game.TravelLogManager.OnVesselLaunched(v);
        // The launch event is checked only after the round trip, so a milestone that is logged but
        // not saved fails here.
        Reload();
        Assert.True(Kerbals.CareerEventExists("Launch", "milestone", "Kerbin"));
    }

    [Theory]
    [InlineData("EVAGround", "Mun", "Minmus")]
    public void CareerKeySurvivesSave(string key, params string[] context)
    {
        NewCareer();
        Kerbal("Jeb");
        // Flattens every field of the kerbal's career events into one string; Single throws unless
        // exactly one event exists, so a duplicate added on reload also fails.
        string S() => Kerbals.Get("Jeb").CareerEvents.Select(e => $"{e.Time} {e.EventType} {e.EventKey} {e.Title} {string.Join("|", e.Context)}").Single();
        Kerbals.Get("Jeb").AddCareerEvent(key, "milestone", 42, context);
        var saved = S();
        Reload();
        Assert.Equal(saved, S());
    }

    [Fact]
    public void CrewBecomePals()
    {
        NewCareer();
        Vessel("V", new[] { Kerbal("Jeb", bravery: 0.9f), Kerbal("Bill") });
        Kerbal("Val");
        Game.UniverseModel.TimeScale = 3600;
        Frames(120);
        // Only Jeb and Bill share the vessel, so after 120 frames at 3600x time scale exactly one
        // pal pair should exist and Val has none.
        var p = RePlugin.KerPals.List.Single();
        var r = p.Records["Mission"];
        Frames(120);
        // The Mission record must keep moving away from zero while the crew stays together; either
        // sign counts.
        Assert.True(Math.Abs(p.Records["Mission"]) > Math.Abs(r));
        p.AddPals("Party", 1);
        // Lookup is order-insensitive: Bill, Jeb finds the pair stored as Jeb, Bill, and naming a
        // type returns just that record, unaffected by the Party record just added.
        Assert.Equal(p.Records["Mission"], RePlugin.KerPals.TryGetPals("Bill", "Jeb", "Mission"));
        // A null type returns the sum of every record, here Mission plus Party.
        Assert.Equal(p.Records.Values.Sum(), RePlugin.KerPals.TryGetPals("Jeb", "Bill", null));
    }

    [Theory]
    [InlineData(0.06f, "788700>Level 4 Acquaintance")]
    [InlineData(1.5f, "00FF00>Level 8 Best Friend")]
    [InlineData(-0.1f, "8C7300>Level 3 Tension")]
    [InlineData(-0.3f, "A65900>Level 1 Rival")]
    [InlineData(-2f, "FF0000>Level 8 Rival")]
    public void PalRanks(float pct, string text)
    {
        NewCareer();
        // The expected string is the colour tag wrapped around the hex colour and level text, so
        // positive fractions give friendly ranks and negative ones tension or rival ranks.
        Assert.Equal($"<color=#{text}</color>", RePlugin.KerPals.GetPalStr(pct));
    }

    // Personality 0.5, houses 0.75.
    [Theory]
    [InlineData(40, 1, 0.4125)] // gains shrink with the total
    [InlineData(40, -1, 0.5875)] // a weak pairing loses
    public void PalGains(double total, int sign, double factor)
    {
        // The modifiers seed from string hashes, which change per process: Bill's trait is varied until a type gives the sign.
        KerPals p = null;
        string type = null;
        // Expected base gain for a type: the Proximity modifier's offset from 1 plus the type's
        // modifier, doubled.
        double M(string t) => (p.Modifier("Proximity") - 1 + p.Modifier(t)) * 2;
        // Bill's trait name changes with each pass until one of the types T0 to T98 gives a base
        // gain of the wanted sign.
        for (int n = 0; type == null; n++)
        {
            NewCareer();
            Kerbal("Jeb");
            Kerbal("Bill", "Trait" + n, bravery: 1, stupidity: 0);
            p = RePlugin.KerPals.Get("Jeb", "Bill");
            type = Enumerable.Range(0, 99).Select(i => "T" + i).FirstOrDefault(t => Math.Sign(M(t)) == sign);
        }
        // A prior record of 40 sets the pair's running total, which scales the next gain down.
        p.Records["Old"] = total;
        p.AddPals(type, 1);
        // Compared to six decimal places, since the factor multiplies doubles.
        Assert.Equal(M(type) * factor, p.Records[type], 6);
    }

    [Theory]
    [InlineData("Jeb", "Bob", 1)] // Plasma, Plasma
    [InlineData("Jeb", "Bill", 0.75)] // Plasma, Gas: opposed
    [InlineData("Val", "Gus", 0.5)] // Gas+Rock, Ice+Rock: mean of 4 pairs
    public void HouseSimilarity(string a, string b, float similarity)
    {
        NewCareer();
        Kerbal(a);
        Kerbal(b);
        // Exact float equality is asserted, so the mean of the house pairs must come out exact.
        Assert.Equal(similarity, RePlugin.KerPals.Get(a, b).HouseSimilarity);
    }

    [Theory]
    [InlineData(0, "CAPTAIN", 3, 1.5)] // 2 h: 2, less 1 a 6 h day
    [InlineData(2, "EVA", 6, 1)]
    public void StatusFatigueHealing(int seat, string status, double heal, double left)
    {
        NewCareer();
        var crew = new[] { Kerbal("Jeb"), Kerbal("Bill") };
        // Seat 0 puts both kerbals aboard, with Jeb as captain; seat 2 takes only Jeb and marks
        // the vessel as EVA.
        Vessel("V", crew.Take(3 - seat).ToArray(), eva: seat == 2);
        // 7200 seconds is two hours, which builds 2 fatigue.
        Kerbals.StatusUpdate(7200);
        // For the captain, 3 hours of healing is half of a 6 hour day, so 2 falls by 0.5 to 1.5;
        // on EVA, 6 hours takes off a full 1.
        Kerbals.DailyDamageUpdate(heal * 3600);
        var k = Kerbals.Get("Jeb");
        Assert.Equal(status, k.Status.Split('>')[1]);
        // The default of -1 makes a missing fatigue entry fail the comparison instead of throwing.
        Assert.Equal(left, k.Damage.GetValueOrDefault("Medicine_Fatigue", -1), 9);
    }
}
