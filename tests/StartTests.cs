/*
 * Checks that loading the mod hooks it into the game. It checks which game methods carry the mod's
 * Harmony patches and whether each is a prefix or a postfix. It checks that a new career already
 * holds the mod's milestone definitions, and it reads the default settings, the agency data, the
 * message handlers and the GUI instance. Private fields are read through reflection with the
 * Hidden flags, and unordered results go through Sorted before they are compared.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSP.Game;
using KSP.Messages;
using Redux.Messages;
using Xunit;

namespace KSRe.Tests
{
    public class StartTests
    {
        /// <summary>
        /// One flag set covers private instance and static fields, so it serves the instance
        /// _subscribers table and the static gui and ResearchAndDevelopmentEntered fields.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Ordinal ordering puts both sides of an Assert.Equal in the same culture-independent
        /// order, so collections that come back in patch or hash order compare as sets. Duplicates
        /// are kept, so a handler registered twice still shows up as an extra entry.
        /// </summary>
        static string[] Sorted(params string[] items) => items.OrderBy(s => s, StringComparer.Ordinal).ToArray();

        [Fact]
        public void LoaderStartsTheMod()
        {
            var mod = Host.Mod;
            // The mod's GUID is the Harmony owner id, which is used to pick out this mod's patches
            // from every patched method in the process.
            var id = mod.SWMetadata.Guid;

            // Harmony patches sit on the game's methods, and run: a new campaign's definitions include the mod's.
            var patched = Harmony.GetAllPatchedMethods().Select(m => (m, info: Harmony.GetPatchInfo(m)))
                .Where(p => p.info.Owners.Contains(id))
                .Select(p => $"{p.m.DeclaringType.Name}.{p.m.Name} {(p.info.Prefixes.Any(x => x.owner == id) ? "prefix" : "postfix")}");
            // A method is labelled "prefix" if any of its prefixes is owned by the mod, and
            // "postfix" otherwise. A method patched both ways would appear once, as a prefix.
            Assert.Equal(Sorted("TravelLogManager.BuildEventDefinitionsList postfix", "TravelLogManager.AddVesselEvent prefix",
                "TravelLogManager.OnVesselScienceSituationChanged prefix", "TravelFirsts.AddDiscoverableReached postfix",
                "FlightReportUIManager.OnVesselRecovered postfix", "FlightReportUIManager.UpdateLogData postfix",
                "FlightReportUIManager.OnEventAdded postfix", "FlightReportUIManager.UpdateCrewItems postfix",
                "FlightReportUIManager.ResetProperties postfix", "FlightReportLogItem.Initialize postfix",
                "FlightReportResearchItem.Initialize postfix"), Sorted(patched.ToArray()));
            Host.NewCareer();
            // A false return for "milestoneLaunch" shows that the definition was already present
            // once NewCareer had built the event definitions.
            Assert.False(Host.Game.TravelLogManager.TryAddEventDefinition(new TravelEventDefinition("milestoneLaunch", null)));

            // The 9 settings with their defaults.
            Assert.Equal(new[] { "Difficulty/Part Damage=True", "Difficulty/Kerbal Damage=True", "Difficulty/Engine Ignition Failure=True",
                "Exploration Mode/Tech Discovery=True", "Exploration Mode/PAL 5000 Upgrades=True",
                "General/Show Fuel Ratios by Volume=True", "General/EVA Jetpack Main Throttle=False", "Input/Repair Key=G",
                "Input/Kerbal Life Key=G" }, mod.SWConfiguration.Entries.Select(e => $"{e.Section}/{e.Key}={e.DefaultBoxed}"));

            // The data file.
            Assert.Equal(new[] { "Kerbal Space Program", "Atmospheric Research Institute", "Orbital Mapping Office" },
                ReUtil.Configs.Agencies.Keys);

            // Each message once to the mod, and R&D entry (the stand-in MessageCenter can't be asked: its table is read).
            var table = (IDictionary)typeof(MessageCenter).GetField("_subscribers", Hidden).GetValue(Host.Game.Messages);
            // ResearchAndDevelopmentEntered is a static delegate field, not a MessageCenter
            // message type, so it is read on its own and appended under its own name.
            var research = (Delegate)typeof(StateChanges).GetField(nameof(StateChanges.ResearchAndDevelopmentEntered), Hidden)
                .GetValue(null);
            // Each delegate's invocation list is flattened and filtered to methods declared in
            // RePlugin's assembly, so each mod handler yields one name. The expected list
            // therefore requires exactly one handler per message.
            var subscribed = table.Keys.Cast<Type>()
                .SelectMany(t => ((IEnumerable)table[t]).Cast<Delegate>().Select(d => (name: t.Name, d)))
                .Append((name: "ResearchAndDevelopmentEntered", d: research))
                .SelectMany(s => s.d.GetInvocationList().Where(d => d.Method.DeclaringType.Assembly == typeof(RePlugin).Assembly)
                    .Select(_ => s.name));
            Assert.Equal(Sorted("RevertToLaunchMessage", "VehicleRevertCompleteMessage", "VehicleRevertedToOABMessage",
                "GameStateChangedMessage", "GameLoadFinishedMessage", "VesselChangedMessage", "PartUnderMouseChanged",
                "PartSeparatedMessage", "PartBehaviourInitializedMessage", "ResearchReportScoredMessage", "VesselRecoveredMessage",
                "TimeZoomChangeActivatedMessage", "StageActivatedMessage", "KerbalAddedToRoster", "KerbalRemovedFromRoster",
                "KerbalLocationChanged", "ResearchAndDevelopmentEntered"), Sorted(subscribed.ToArray()));

            // The GUI.
            Assert.IsType<ReGUI>(typeof(RePlugin).GetField("gui", Hidden).GetValue(null));
        }
    }
}
