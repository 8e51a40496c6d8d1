/*
 * Drives TravelLogManager through vessel situation changes and through its launch and recovery
 * handlers. It checks the events logged per vessel, the crew career events in RePlugin.Kerbals,
 * the processed notifications, the extra agency science and the flight report UI. Each test first
 * calls Host.NewCareer, in career or sandbox mode.
 */
using System.Linq;
using KSP.Game;
using KSP.Messages;
using KSP.Sim.impl;
using KSP.UI.Flight;
using UnityEngine;
using Xunit;
using S = KSP.Game.Science.ScienceSitutation;

namespace KSRe.Tests
{
    public class TravelTests
    {
        /// <summary>
        /// This is a property, so each use reads Host.Game again rather than holding one manager
        /// across NewCareer calls.
        /// </summary>
        static TravelLogManager Log => Host.Game.TravelLogManager;

        /// <summary>
        /// Each event becomes its EventKey followed by its FlightReportArgs joined by commas, and
        /// events are joined by "|", for example "milestoneLaunch Kerbin,10|vesselRegion Space,2".
        /// </summary>
        static string Events(VesselComponent v)
            => string.Join("|", Log.GetVesselTravelEvents(v).Select(e => e.EventKey + " " + string.Join(",", e.FlightReportArgs)));

        /// <summary>
        /// The region stays null for situations given without one, such as Atmosphere and LowOrbit
        /// here.
        /// </summary>
        static void Sit(VesselComponent v, S s, string region = null)
            => Host.Game.ScienceManager.SetVesselScienceSituation(v, s, region);

        [Fact]
        public void MilestonesReplaceFirsts()
        {
            Host.NewCareer();
            var val = Host.Kerbal("Val");
            var v = Host.Vessel("X", new[] { val });
            Sit(v, S.Landed, "KerbinKSC");
            Log.OnVesselLaunched(v);
            Sit(v, S.Atmosphere);
            Sit(v, S.LowOrbit);
            // The loop re-enters Atmosphere and LowOrbit twice more, yet the expected log holds
            // only one vesselRegion entry for each, so a repeat counts only in a region new to the
            // vessel.
            for (int i = 0; i < 2; i++) { Sit(v, S.Atmosphere); Sit(v, S.LowOrbit); } // one re-entry event
            // The EVA vessel carries the same kerbal, so its milestones add to Val's career
            // events.
            var eva = Host.Vessel("Val", new[] { val }, eva: true);
            Sit(eva, S.Landed, "KerbinShores");

            Assert.Equal("vesselAssembly X,1|milestoneLaunch Kerbin,10|milestoneSOI Space,10"
                + "|vesselRegion CelestialBody/Kerbin Science/Situations/Atmosphere,2|vesselRegion Space,2", Events(v));
            Assert.Equal("milestoneEVAGround Kerbin,10|milestoneRegion Science/Regions/KerbinShores,10", Events(eva));
            // Only Launch and EVAGround reach the crew; the SOI and Region milestones add no
            // career event.
            Assert.Equal(new[] { "Launch Kerbin", "EVAGround Kerbin" },
                RePlugin.Kerbals.Get("Val").CareerEvents.Select(e => $"{e.EventKey} {e.Context[0]}"));
            Assert.Equal(new[] { "Launch", "EVAGround", "Region" }, Host.Game.Notifications.Processed
                .Select(n => n.FirstLine.LocKey.Split("Milestone")[1]));
            // 45 is the sum of the last arguments of both logs: 1 + 10 + 10 + 2 + 2 from X plus 10
            // + 10 from the EVA.
            Assert.Equal(45, Host.Game.SessionManager.GetMyAgencyAdditionalSciencePoints());
        }

        // A body's first is a milestone, a repeat counts in a region new to the vessel; sandbox: stock events.
        [Theory]
        [InlineData("Landed", false, 1, "milestoneLanded Kerbin,10")]
        [InlineData("Launched", false, 3, "milestoneLaunch Kerbin,10|vesselLaunched Science/Regions/KerbinShores,2|vesselLaunched Kerbin")]
        [InlineData("SOIEntered", true, 2, "vesselSOIEntered Kerbin|vesselSOIEntered Kerbin")]
        public void FirstPerBodyOrNewRegion(string handler, bool sandbox, int times, string log)
        {
            Host.NewCareer(sandbox);
            var v = Host.Vessel("X", new[] { Host.Kerbal("Val") });
            v.SetSituation(S.Landed, "KerbinShores");
            for (int i = 0; i < times; i++)
                typeof(TravelLogManager).GetMethod("OnVessel" + handler).Invoke(Log, new object[] { v });
            Assert.Equal(log, Events(v));
            // In career mode there is exactly one notification, however many times the handler
            // runs.
            Assert.Equal(sandbox ? 0 : 1, Host.Game.Notifications.Processed.Count);
            // A repeat in a new region gives the crew the career event again.
            Assert.Equal(sandbox ? 0 : times == 1 ? 1 : 2, RePlugin.Kerbals.Get("Val").CareerEvents.Count);
        }

        [Fact]
        public void FlightReport()
        {
            Host.NewCareer();
            // The vessel holds two parts and no kerbals, so the report's crew rows show part
            // names.
            var v = Host.Vessel("X", build: v => { v.AddPart(Host.Part("pod")); v.AddPart(Host.Part("tank")); });
            var ui = FlightReportUIManager.Create();
            Log.OnVesselLaunched(v);
            Log.OnVesselRecovered(v);
            Host.Game.Messages.Publish(new VesselRecoveredMessage { VesselID = v.GlobalId });
            Host.Frames(3);
            ui.Hide();

            // The research rows are the launch milestone at 10 and a "Vessel Age" item at 1.
            Assert.Equal(new[] { "Launch 10", "Vessel Age 1" }, ui.ResearchItems.Select(i => $"{i.Title} {i.Science}"));
            Assert.Equal(new[] { "pod", "tank" }, ui.CrewItems.Select(i => i.Name));
            Assert.False(ui.transform.Find("Tutorials Section/AccordianContent/Novel Content").gameObject.activeSelf);
            Assert.Equal("X", ui.FlightStatusText);
            // The first log row, the milestone, is tinted light sky blue, and the later row is
            // white.
            Assert.Equal(new[] { Color.lightSkyBlue, Color.white }, ui.LogItems.Select(i => i.TextColor));
            // Sandbox: no research section.
            Host.NewCareer(true);
            ui = FlightReportUIManager.Create();
            // In sandbox, ResetProperties leaves the research section hidden.
            ui.ResetProperties();
            Assert.False(ui.ResearchSectionShown);
            ui.UpdateCrewItems(); // no active vessel: no part rows
            Assert.Empty(ui.CrewItems);
        }
    }
}
