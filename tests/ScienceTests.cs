/*
 * Checks how the mod turns research reports, recovered parts and control events into rocket
 * science per agency, and how it handles staging events, EVA resources, warp with crew outside,
 * the flea booster's scale and part records. Each test starts a new career, seeds earlier records
 * through Rs to set the bonus, then submits a report, publishes a message or calls an Agencies
 * method directly. Rs reads an agency's rocket science dictionary by index, and Added reads the
 * science points the session gives the player's agency. Dmg and Recover build a craft from damage
 * modules with preset records and publish its recovery, so recovery tests can assert the exact
 * dictionary the recovery writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.Definitions;
using KSP.Sim.impl;
using UnityEngine;
using Xunit;

namespace KSRe.Tests
{
    public class ScienceTests
    {
        /// <summary>
        /// Index 0 is the player's agency; other indexes are other agencies.
        /// </summary>
        static Dictionary<string, int> Rs(int agency) => RePlugin.Agencies.List[agency].RocketScience;

        /// <summary>
        /// The spendable points the session has granted the player's agency.
        /// </summary>
        static int Added => Host.Game.SessionManager.GetMyAgencyAdditionalSciencePoints();

        static void Submit(string key, ScienceReportType type, float value, string loc = "Kerbin_Landed", string exp = "none")
            => Host.Game.ScienceManager.SubmitResearchReport(new CompletedResearchReport(key, type, value, loc, exp));

        // A part whose damage module loads the records from its saved data.
        static void Dmg(VesselComponent v, string name, Type module, params (string k, double v)[] records)
            => v.AddPart(Host.Part(name), -1, new ModuleData[] { new Data_Damage { records = records.ToDictionary(r => r.k, r => r.v) } }, module);

        /// <summary>
        /// Publishing the recovered message is enough to trigger scoring; no flight is run.
        /// </summary>
        static void Recover(VesselComponent v) => Host.Game.Messages.Publish(new VesselRecoveredMessage { VesselID = v.GlobalId });

        [Fact]
        public void ScoredReportGivesScience()
        {
            Host.NewCareer();
            // 200 earlier Aeronautics points set the bonus for this branch.
            Rs(0)["Aeronautics_Old"] = 200;
            Submit("AtmosphereSurvey_Kerbin_Upper", ScienceReportType.DataType, 10, "Kerbin_Atmosphere", "atmosphere_survey");

            // Of the 10 submitted, 2 are spendable bonus, while 10 + 2 = 12 is recorded under the
            // branch key.
            Assert.Equal(2, Added);
            Assert.Equal(12, Rs(0)["Aeronautics_Data"]);
            Assert.Equal(625, Rs(1)["Kerbin_Atmosphere_DataType"]);
            // The location key goes to agency 1 and never to the player's agency.
            Assert.DoesNotContain("Kerbin_Atmosphere_DataType", Rs(0).Keys);
            Host.Frames(1);
            // The private static per-vessel science map is read by reflection after one frame; it
            // must hold just the branch key and its 12.
            var list = typeof(ReTravelEvents).GetField("vesselScience", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(new Dictionary<string, int> { ["Aeronautics_Data"] = 12 }, list);
        }

        [Theory]
        [InlineData("CrewObservation_Kerbin", ScienceReportType.DataType, "Psychology_CrewObservation")]
        [InlineData("SurfaceSurvey_Mun_Landed", ScienceReportType.SampleType, "ScienceSample_SurfaceSurvey")]
        [InlineData("AtmosphereSurvey_Kerbin", ScienceReportType.SampleType, "Aeronautics_Sample")]
        [InlineData("SubstanceSurvey_Duna", ScienceReportType.DataType, "Biology_Data")]
        [InlineData("visual_mapping_Mun", ScienceReportType.DataType, "ScienceData_VisualMapping")]
        [InlineData("biome_mapping_Mun", ScienceReportType.SampleType, "ScienceData_BiomeMapping")]
        public void ReportKey(string report, ScienceReportType type, string key)
        {
            Host.NewCareer();
            Submit(report, type, 10);
            // The whole dictionary is compared, so the report must write only its mapped key, and
            // with no earlier records it gets exactly the 10 submitted.
            Assert.Equal(new Dictionary<string, int> { [key] = 10 }, Rs(0));
            // Named by its term in the flight report.
            Assert.DoesNotContain("/", I2.Loc.LocalizationManager.GetTranslation(RePlugin.Agencies.GetSciLocKey(key)));
        }

        // Only the bonus share is spendable; base + bonus is recorded, and a share rounding to 0 adds nothing.
        [Theory]
        [InlineData(40, 0, 10)]
        public void ReportBonusSplit(int earlier, int added, int recorded)
        {
            Host.NewCareer();
            Rs(0)["Psychology_Old"] = earlier;
            Submit("CrewObservation_Kerbin", ScienceReportType.DataType, 10);
            Assert.Equal(added, Added);
            // With 40 earlier points the bonus share of 10 rounds to 0, so nothing is spendable
            // and only the base 10 is recorded.
            Assert.Equal(recorded, Rs(0)["Psychology_CrewObservation"]);
        }

        [Fact]
        public void RecoveryGivesScience()
        {
            Host.NewCareer();
            Rs(0)["Propulsion_Old"] = 200;
            // Doubles every recovery reward through the difficulty setting.
            Host.Game.SessionManager.DifficultyOptions["ScienceRewards"] = 2f;
            var craft = Host.Vessel("Craft", build: v =>
            {
                Dmg(v, "pod", typeof(PartComponentModule_DamageCrewed), ("Propulsion_RCS", 100));
                Dmg(v, "engine", typeof(PartComponentModule_DamageEngine), ("Propulsion_Ignition", 4), ("Propulsion_Burn", 300));
                Dmg(v, "chute", typeof(PartComponentModule_Damage), ("Aeronautics_Parachute", 3));
            });
            Recover(craft);

            // rate x (1 + bonus) x ScienceRewards, bonus 0.2 for Propulsion; Engineering_Age at least 1.
            var earned = new Dictionary<string, int> { ["Propulsion_Old"] = 200, ["Engineering_Age"] = 1, ["Propulsion_RCS"] = 5,
                ["Propulsion_Ignition"] = 5, ["Propulsion_Burn"] = 7, ["Aeronautics_Parachute"] = 6 };
            Assert.Equal(earned, Rs(0));
            // Only new entries count as spendable: 1 + 5 + 5 + 7 + 6 = 24; the existing
            // Propulsion_Old 200 is not added.
            Assert.Equal(24, Added);
            // Part records are keyed by part name; the engine's entry is 4, its Ignition value,
            // not Burn's 300.
            Assert.Equal(new Dictionary<string, double> { ["pod"] = 100, ["engine"] = 4, ["chute"] = 3 }, RePlugin.Agencies.List[0].PartRecords);
        }

        [Fact]
        public void RecoveryNotInSandbox()
        {
            // True starts a sandbox game, where recovery must record and grant nothing.
            Host.NewCareer(true);
            Recover(Host.Vessel("Craft", build: v => Dmg(v, "chute", typeof(PartComponentModule_Damage), ("Aeronautics_Parachute", 3))));
            Assert.Equal(0, Added);
            Assert.Empty(Rs(0));
        }

        // Keys with no configured rate earn at 0.05; every key at least 1.
        [Theory]
        [InlineData("Thermal_Heat", 40, 2)]
        public void RecoveryRate(string key, double value, int sci)
        {
            Host.NewCareer();
            Recover(Host.Vessel("Craft", build: v => Dmg(v, "part", typeof(PartComponentModule_Damage), (key, value))));
            // 40 x 0.05 = 2 rocket science for Thermal_Heat.
            Assert.Equal(sci, Rs(0)[key]);
            // Added is one more than the key's science because Engineering_Age adds at least 1.
            Assert.Equal(sci + 1, Added);
        }

        [Fact]
        public void StagingEvents()
        {
            Host.NewCareer();
            // Adds a named part to the given stage, optionally with a category and family.
            PartComponent Add(VesselComponent v, int stage, string name, PartCategories cat = PartCategories.None, string family = null)
                => v.AddPart(Host.Part(name, cat, family), stage);
            var craft = Host.Vessel("Craft", build: v =>
            {
                Add(v, 0, "chute", family: "0510-Parachute");
                Add(v, 0, "decoupler_0", PartCategories.Coupling);
                Add(v, 1, "decoupler_1", PartCategories.Coupling);
                Add(v, 1, "engine_1", PartCategories.Engine);
                Add(v, 2, "launchclamp_3v_ground");
                Add(v, 2, "engine_2", PartCategories.Engine);
            });
            // Each stage is activated and then removed, highest first, as a launch would run them.
            foreach (var stage in new[] { 2, 1, 0 })
            {
                Host.Game.Messages.Publish(new StageActivatedMessage());
                craft.SimulationObject.Staging.RemoveStage(stage);
            }

            var log = Host.Game.TravelLogManager.GetVesselTravelEvents(craft).Select(e => $"{e.EventKey} {string.Join(",", e.FlightReportArgs)}");
            // The event order must follow activation: clamps, then ignition, separation and
            // parachute.
            Assert.Equal(new[] { "stageLaunchClamps ", "stageIgnition 01", "stageSeparation 01", "stageParachute 02" }, log);
        }

        // Going on EVA takes the kerbal's fill of EVA resources from the pod (monopropellant only with the jetpack full);
        // boarding hands it all back.
        [Theory]
        [InlineData(10, 5)]
        [InlineData(1, 0)]
        public void EvaResources(double jetpack, double mono)
        {
            Host.NewCareer();
            var db = Host.Game.ResourceDefinitionDatabase;
            var (helm, jet, mp) = (db.GetResourceIDFromName("HelmetBits"), db.GetResourceIDFromName("JetpackBits"), db.GetResourceIDFromName("MonoPropellant"));
            var val = Host.Kerbal("Val");
            PartComponent pod = null, suit = null;
            Host.Vessel("Pod", new[] { val }, v =>
            {
                var c = (pod = v.AddPart(Host.Part("pod", PartCategories.Pods))).PartResourceContainer;
                c.SetResource(helm, 10, 10);
                // The pod's jetpack store is either full or below the suit's capacity of 3.
                c.SetResource(jet, jetpack, 10);
                c.SetResource(mp, 50, 50);
            });
            Host.Vessel("Val", new[] { val }, v =>
            {
                var c = (suit = v.AddPart(Host.Part("eva_kerbal"))).PartResourceContainer;
                c.SetResource(helm, 0, 2);
                c.SetResource(jet, 0, 3);
                c.SetResource(mp, 0, 5);
            }, eva: true);
            double[] Units(PartComponent p) => new[] { helm, jet, mp }.Select(p.PartResourceContainer.GetResourceStoredUnits).ToArray();

            // With 10 jetpack bits the suit fills to 2, 3 and 5, and mono is taken because the
            // jetpack is full; with 1 bit it takes 1 and no mono.
            Assert.Equal(new[] { 2, Math.Min(jetpack, 3), mono }, Units(suit));
            // The pod keeps what the suit took away: 8 helmet bits, the jetpack's remainder and 50
            // less the mono taken.
            Assert.Equal(new[] { 8, jetpack - Math.Min(jetpack, 3), 50 - mono }, Units(pod));
            // Moving Val back into the pod seat counts as boarding and returns everything the suit
            // held.
            Host.Roster.SetKerbalLocation(val, pod.GlobalId, 0);
            Assert.Equal(new[] { 10, jetpack, 50 }, Units(pod));
        }

        [Theory]
        [InlineData(6, true, true)]
        [InlineData(5, true, false)]
        [InlineData(10, false, false)]
        public void WarpWithCrewOut(float rate, bool seated, bool paused)
        {
            Host.NewCareer();
            var val = Host.Kerbal("Val");
            Host.Vessel("Pod", seated ? new[] { val } : null);
            // 110 frames pass before the warp request, so the pause is decided from state after
            // that time.
            Host.Frames(110);
            // Both a physics warp and a time warp request are sent at the same rate.
            Host.Game.Messages.Publish(new TimeZoomChangeActivatedMessage { rate = rate, physicsWarp = true });
            Host.Game.Messages.Publish(new TimeZoomChangeActivatedMessage { rate = rate });

            // Rate 6 with Val seated pauses, rate 5 does not, and rate 10 with no one seated does
            // not.
            Assert.Equal(paused, Host.Game.UniverseModel.IsPaused);
            // A pause must post exactly one fatigue hint warning; otherwise no notification is
            // posted.
            Assert.Equal(paused ? new[] { "Menu/VAB/Warning KerbalLife/Notifications/FatigueHint" } : new string[0],
                Host.Game.Notifications.Processed.Select(n => $"{n.AlertTitle.LocKey} {n.FirstLine.LocKey}"));
        }

        [Fact]
        public void FleaAtHalfWidth()
        {
            Host.NewCareer();
            PartComponent flea = null, pod = null;
            Host.Vessel("Flea", build: v => (pod, flea) = (v.AddPart(Host.Part("pod")), v.AddPart(Host.Part("booster_1v_solid_flea"))));
            // The flea booster is scaled to half in x and z only; other parts keep unit scale.
            var half = new Vector3(0.5f, 1f, 0.5f);
            Assert.Equal(half, flea.Behavior.transform.localScale);
            Assert.Equal(Vector3.one, pod.Behavior.transform.localScale);

            flea.Behavior.transform.localScale = Vector3.one;
            // After separation the half-width scale is applied again, even though it was reset by
            // hand just before.
            Host.Game.Messages.Publish(new PartSeparatedMessage { messagePart = flea.Behavior });
            Assert.Equal(half, flea.Behavior.transform.localScale);
        }

        [Theory]
        [InlineData(40, 30, 40)]
        [InlineData(40, 50, 50)]
        public void PartRecordKeepsHighest(double first, double second, double kept)
        {
            Host.NewCareer();
            RePlugin.Agencies.TryAddPartRecord("engine", first);
            RePlugin.Agencies.TryAddPartRecord("engine", second);
            // The second value replaces the first only when higher: 30 leaves 40, while 50
            // replaces it.
            Assert.Equal(kept, RePlugin.Agencies.List[0].PartRecords["engine"]);
        }

        // First 10 / repeat 2, x scalar x (1 + Control bonus, at most 0.5) x ScienceRewards.
        [Theory]
        [InlineData(true, 1.5, 200, null, 18)]
        [InlineData(false, 2, 0, 0.5f, 2)]
        [InlineData(true, 1, 2000, 1f, 15)]
        public void ControlScience(bool first, double scalar, int earlier, float? rewards, int sci)
        {
            Host.NewCareer();
            // Earlier Control points set the bonus: 200 earlier gives 0.2, 2000 reaches the 0.5
            // cap.
            Rs(0)["Control_Old"] = earlier;
            // With no override, rewards count as 1 in the first case: 10 x 1.5 x 1.2 = 18.
            if (rewards != null)
                Host.Game.SessionManager.DifficultyOptions["ScienceRewards"] = rewards;
            // A repeat gives 2 x 2 x 1 x 0.5 = 2, and a capped first gives 10 x 1 x 1.5 x 1 = 15;
            // the same value must be returned, granted and recorded.
            Assert.Equal(sci, RePlugin.Agencies.AddControlScience(scalar, "Control_Region", first));
            Assert.Equal(sci, Added);
            Assert.Equal(sci, Rs(0)["Control_Region"]);
        }
    }
}
