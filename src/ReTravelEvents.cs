/*
 * Extends the game's travel log and flight report with Harmony patches. It registers extra travel
 * event definitions, rewrites vessel events as they are logged, adds its own events on science
 * situation changes and region discoveries, and feeds the results into the flight report panel.
 * Most awarded events carry a display label in flight report argument 0 and a science amount, as a
 * numeric string, in argument 1. The report's research section is built by grouping events by key
 * and summing that second argument. Custom events go through AddTravelEvent, which calls the
 * game's private AddVesselEvent, so they also pass through the ReEvents prefix.
 * IsTravelEventNewForVessel is the shared once-per-vessel guard, and partIcons must be filled by
 * LoadIcons before the part list can show icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using I2.Loc;
using KSP.Api.CoreTypes;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using KSP.OAB;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.UI.Flight;
using KSP.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace KSRe;

[HarmonyPatch]
public class ReTravelEvents
{
    /// <summary>
    /// Each definition pairs an event key with a report style and a localization template. The
    /// template doubles as the notification text key and, for milestones, as the source of the
    /// Control_ science key built in ReEvents.
    /// </summary>
    internal static readonly TravelEventDefinition evPartFault = new("partFault",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/PartFault"));

    internal static readonly TravelEventDefinition evPartDamageMedium = new("partDamageMedium",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/PartDamageMedium"));

    internal static readonly TravelEventDefinition evPartDamageHeavy = new("partDamageHeavy",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/PartDamageHeavy"));

    internal static readonly TravelEventDefinition evPartDamageHeat = new("partDamageHeat",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/PartDamageHeat"));

    internal static readonly TravelEventDefinition evPartRepaired = new("partRepaired", new TravelEventFlightReportData(
        FlightReportStyle.Simple,
        "Flight/FlightReport/Log/PartRepaired"));

    internal static readonly TravelEventDefinition evEngineFailed = new("engineFailed",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/EngineFailed"));

    internal static readonly TravelEventDefinition evStageLaunchClamps = new("stageLaunchClamps",
        new TravelEventFlightReportData(FlightReportStyle.Simple,
            "Flight/FlightReport/Log/StageLaunchClamps"));

    internal static readonly TravelEventDefinition evStageIgnition = new("stageIgnition",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/StageIgnition"));

    internal static readonly TravelEventDefinition evStageSeparation = new("stageSeparation",
        new TravelEventFlightReportData(FlightReportStyle.Simple,
            "Flight/FlightReport/Log/StageSeparation"));

    internal static readonly TravelEventDefinition evStageParachute = new("stageParachute",
        new TravelEventFlightReportData(FlightReportStyle.Text, "Flight/FlightReport/Log/StageParachute"));

    /// <summary>
    /// Being private, these definitions can only be used inside this class. The milestone ones are
    /// what ReEvents swaps in for a body's first launch, landing or SOI entry.
    /// </summary>
    private static readonly TravelEventDefinition evVesselAssembly = new("vesselAssembly",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/VesselAssembly"));

    private static readonly TravelEventDefinition evVesselRegion = new("vesselRegion",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/VesselRegion"));

    private static readonly TravelEventDefinition evKerbalGroundRegion = new("kerbalGroundRegion",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/KerbalGroundRegion"));

    private static readonly TravelEventDefinition evMilestoneLaunch = new("milestoneLaunch",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/MilestoneLaunch"));

    private static readonly TravelEventDefinition evMilestoneSOI = new("milestoneSOI",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/MilestoneSOI"));

    private static readonly TravelEventDefinition evMilestoneLanded = new("milestoneLanded",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/MilestoneLanded"));

    private static readonly TravelEventDefinition evMilestoneRegion = new("milestoneRegion",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/MilestoneRegion"));

    private static readonly TravelEventDefinition evMilestoneEVAGround = new("milestoneEVAGround",
        new TravelEventFlightReportData(FlightReportStyle.Simple, "Flight/FlightReport/Log/MilestoneEVAGround"));

    /// <summary>
    /// Science totals read when a vessel is recovered. Each key is turned into a title through
    /// Agencies.GetSciLocKey, and each value is shown as that item's amount.
    /// </summary>
    internal static Dictionary<string, int> vesselScience = new();
    /// <summary>
    /// Maps a part name to its icon sprite and is filled asynchronously by LoadIcons. A part whose
    /// icon has not arrived yet gets a null sprite in AddPartsList through GetValueOrDefault.
    /// </summary>
    private static Dictionary<string, Sprite> partIcons = new();

    /// <summary>
    /// Requests the icon of every known part. The map fills only as each asset load calls back, so
    /// it stays incomplete until all loads finish. Calling this again overwrites entries by part
    /// name rather than duplicating them.
    /// </summary>
    internal static void LoadIcons()
    {
        foreach (var part in GameManager.Instance.Game.Parts.AllParts())
            GameManager.Instance.Assets.Load<Sprite>(Utils.GetPartIconNameFromPartName(part.data.partName),
                s => { partIcons[part.data.partName] = s; });
    }


    /// <summary>
    /// Runs after the game builds its own definition list and registers all eighteen definitions
    /// declared above, so the travel log manager holds them alongside its own.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TravelLogManager), nameof(TravelLogManager.BuildEventDefinitionsList))]
    public static void AddEventDefs(TravelLogManager __instance)
    {
        __instance.TryAddEventDefinition(evPartFault);
        __instance.TryAddEventDefinition(evPartDamageMedium);
        __instance.TryAddEventDefinition(evPartDamageHeavy);
        __instance.TryAddEventDefinition(evPartDamageHeat);
        __instance.TryAddEventDefinition(evPartRepaired);
        __instance.TryAddEventDefinition(evEngineFailed);
        __instance.TryAddEventDefinition(evStageLaunchClamps);
        __instance.TryAddEventDefinition(evStageIgnition);
        __instance.TryAddEventDefinition(evStageSeparation);
        __instance.TryAddEventDefinition(evStageParachute);
        __instance.TryAddEventDefinition(evVesselAssembly);
        __instance.TryAddEventDefinition(evVesselRegion);
        __instance.TryAddEventDefinition(evKerbalGroundRegion);
        __instance.TryAddEventDefinition(evMilestoneLaunch);
        __instance.TryAddEventDefinition(evMilestoneSOI);
        __instance.TryAddEventDefinition(evMilestoneRegion);
        __instance.TryAddEventDefinition(evMilestoneLanded);
        __instance.TryAddEventDefinition(evMilestoneEVAGround);
    }


    /// <summary>
    /// Prefix on the game's AddVesselEvent. Because eventDef and flightReportArgs are ref,
    /// replacing them changes what the original logs, and the four-underscore parameters are the
    /// manager's private fields injected by Harmony. Custom events added through AddTravelEvent
    /// come through here too, but they drop out at the sandbox check or the ContainsKey check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TravelLogManager), nameof(TravelLogManager.AddVesselEvent))]
    public static void ReEvents(
        VesselComponent vessel,
        ref TravelEventDefinition eventDef,
        List<TravelObjectEvent> ____objectEvents,
        ref string[] flightReportArgs,
        double ut,
        TravelEventDefinition ____eventVesselLaunched,
        TravelEventDefinition ____eventVesselLanded,
        TravelEventDefinition ____eventVesselSOIEntered,
        TravelEventDefinition ____eventVesselDestroyed,
        TravelEventDefinition ____eventVesselRecovered,
        TravelFirsts ____firsts)
    {
        // Destroyed and recovered entries are relabelled with the vessel's display name and
        // nothing else changes. This happens in sandbox games as well, because this check comes
        // before the sandbox return.
        if (eventDef.EventKey == ____eventVesselDestroyed.EventKey ||
            eventDef.EventKey == ____eventVesselRecovered.EventKey)
        {
            flightReportArgs = new[] { vessel.DisplayName };
            return;
        }

        // Sandbox games stop here, so they get no milestone swap and no science.
        if (ReUtil.IsGameSandbox()) return;

        // Maps each vanilla launch, landed and SOI definition to its milestone replacement and to
        // the firsts collection whose keys are the body names already reached that way.
        var milestones = new Dictionary<TravelEventDefinition, Tuple<TravelEventDefinition, DictionaryValueList<string, TravelSimObjectFirst>>>
        {
            [____eventVesselLaunched] = Tuple.Create(evMilestoneLaunch, ____firsts.CBLaunched),
            [____eventVesselLanded] = Tuple.Create(evMilestoneLanded, ____firsts.CBLanded),
            [____eventVesselSOIEntered] = Tuple.Create(evMilestoneSOI, ____firsts.SOIReached)
        };

        if (!milestones.ContainsKey(eventDef)) return;

        // True when the vessel's main body is not yet a key in that firsts collection, which makes
        // this the first event of its kind on that body. For example, a first landing on a body
        // with no landed entry gives true.
        var mbFirst = !milestones[eventDef].Item2.ContainsKey(vessel.mainBody.Name);
        // Science region id of the vessel's current location. It is localized below and used both
        // as the uniqueness label and as the logged argument.
        var region = vessel.VesselScienceRegionSituation.ResearchLocation.ScienceRegion;

        // There are three outcomes. A body first becomes a milestone, and a new region for this
        // vessel becomes a labelled repeat. Anything else returns before science is added, so the
        // original logs the event with its args unchanged.
        if (mbFirst)
        {
            // Swapping the ref definition makes the original log the milestone instead of the
            // vanilla event. Crew career events use the key with "milestone" stripped, so
            // milestoneLanded records "Landed" against the body name, with ut rounded to an
            // integer.
            eventDef = milestones[eventDef].Item1;
            var crew = GameManager.Instance.Game.SessionManager.KerbalRosterManager.GetAllKerbalsInVessel(
                vessel.GlobalId);
            if (crew.Count > 0)
                foreach (var kerbal in crew.Select(k => RePlugin.Kerbals.Get(k.NameKey)))
                    kerbal.AddCareerEvent(eventDef.EventKey.Replace("milestone", ""), "milestone",
                        (int)Math.Round(ut), vessel.mainBody.bodyName);

            // The notification text comes from the milestone's report template, with the body name
            // as its argument.
            ReUtil.PushNotify("Career/Notifications/NewMilestone", eventDef.ReportData.MessageTemplate,
                NotificationImportance.High,
                false, vessel.mainBody.bodyName);
        }
        else if (IsTravelEventNewForVessel(vessel, eventDef, LocalizationManager.GetTranslation($"Science/Regions/{region}")))
        {
            // Reached when the body already has this first but the vessel has no event of this
            // vanilla key labelled with the localized region. Overwriting argument 0 with that
            // label is what lets the same check reject a repeat in the same region later. This
            // assumes the incoming args have at least one element.
            flightReportArgs[0] = LocalizationManager.GetTranslation($"Science/Regions/{region}");

            // Crew get the milestone career event for the body only if some career event with that
            // key, type and body is already recorded in RePlugin.Kerbals.
            if (RePlugin.Kerbals.CareerEventExists(milestones[eventDef].Item1.EventKey.Replace("milestone", ""), "milestone",
                    vessel.mainBody.bodyName))
            {
                var crew = GameManager.Instance.Game.SessionManager.KerbalRosterManager.GetAllKerbalsInVessel(
                    vessel.GlobalId);
                if (crew.Count > 0)
                    foreach (var kerbal in crew.Select(k => RePlugin.Kerbals.Get(k.NameKey)))
                        kerbal.AddCareerEvent(milestones[eventDef].Item1.EventKey.Replace("milestone", ""), "milestone",
                            (int)Math.Round(ut), vessel.mainBody.bodyName);
            }
        }
        else return;

        // Control keys come from the milestone template suffix, e.g.
        // "Flight/FlightReport/Log/MilestoneLanded" gives "Control_Landed"; for a non-first the
        // original definition was never swapped, so the lookup goes through milestones to reach the
        // milestone template.
        var newSci =
            RePlugin.Agencies.AddControlScience(vessel.VesselScienceRegionSituation.SituationScalar,
                $"Control_{(!mbFirst ? milestones[eventDef].Item1 : eventDef).ReportData.MessageTemplate.Replace("Flight/FlightReport/Log/Milestone", "")}",
                mbFirst);
        // The final args are the label plus the awarded science as a string, the shape the
        // research section sums by event key. A first keeps the milestone key, while a repeat
        // keeps the vanilla key.
        flightReportArgs = new[] { flightReportArgs[0], newSci.ToString() };
    }

    /// <summary>
    /// Prefix on the manager's science situation handler. It logs space and atmosphere region
    /// events when a vessel moves between atmosphere and low orbit.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TravelLogManager), nameof(TravelLogManager.OnVesselScienceSituationChanged))]
    public static void MiniMilestones(MessageCenterMessage msg, TravelFirsts ____firsts)
    {
        // Messages of any other type are ignored.
        if (msg is not VesselScienceSituationChangedMessage vMsg) return;

        var newSit = vMsg.NewSituation.ResearchLocation;
        // OldSituation's location may be null, which makes oldSit null. A null never equals
        // Atmosphere or LowOrbit, so such messages log nothing.
        var oldSit = vMsg.OldSituation.ResearchLocation?.ScienceSituation;
        var ut = GameManager.Instance.Game.UniverseModel.UniverseTime;
        var newSci = 0;
        // Localized label shared by the SOI milestone and the space region event, so both are
        // checked for repeats against the same text.
        var space = LocalizationManager.GetTranslation("Flight/FlightReport/Space");

        // Applies only to Kerbin, going from atmosphere to low orbit. When AddSOIReached returns
        // true outside sandbox this is the SOI milestone; otherwise each vessel gets at most one
        // space region event.
        if (newSit.ScienceSituation == ScienceSitutation.LowOrbit && oldSit == ScienceSitutation.Atmosphere &&
            newSit.BodyName == "Kerbin")
        {
            // AddSOIReached runs before the sandbox test. In sandbox, the first is still recorded
            // in firsts, and control then falls through to the region branch.
            if (____firsts.AddSOIReached(vMsg.Vessel, ut) && !ReUtil.IsGameSandbox())
            {
                newSci = RePlugin.Agencies.AddControlScience(vMsg.Vessel.VesselScienceRegionSituation.SituationScalar,
                    "Control_SOI");
                AddTravelEvent(vMsg.Vessel, ut, evMilestoneSOI, space, newSci.ToString());
            }
            else if (IsTravelEventNewForVessel(vMsg.Vessel, evVesselRegion, space))
            {
                // Sandbox logs the same region without a science argument, so the event adds
                // nothing to the research section.
                if (!ReUtil.IsGameSandbox())
                {
                    newSci = RePlugin.Agencies.AddControlScience(vMsg.Vessel.VesselScienceRegionSituation.SituationScalar,
                        "Control_Region", false);
                    AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, space, newSci.ToString());
                }
                else AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, space);
            }
        }
        else if (newSit.ScienceSituation == ScienceSitutation.Atmosphere &&
                 oldSit == ScienceSitutation.LowOrbit)
        {
            // The label is the localized body name plus the localized atmosphere word, so each
            // body's atmosphere is a separate once-per-vessel region.
            var region =
                LocalizationManager.GetTranslation($"CelestialBody/{newSit.BodyName}") + " " +
                LocalizationManager.GetTranslation("Science/Situations/Atmosphere");

            if (newSit.BodyName == "Kerbin")
            {
                // Returning to Kerbin's atmosphere counts once, and only for a vessel that has already
                // been logged in space, either as a region or as the SOI milestone.
                if (IsTravelEventNewForVessel(vMsg.Vessel, evVesselRegion, region) &&
                    (!IsTravelEventNewForVessel(vMsg.Vessel, evVesselRegion, space) ||
                    !IsTravelEventNewForVessel(vMsg.Vessel, evMilestoneSOI, space)))
                {
                    if (!ReUtil.IsGameSandbox())
                    {
                        newSci = RePlugin.Agencies.AddControlScience(vMsg.Vessel.VesselScienceRegionSituation.SituationScalar,
                            "Control_Region", false);
                        AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, region, newSci.ToString());
                    }
                    else AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, region);
                }
            }
            else if (IsTravelEventNewForVessel(vMsg.Vessel, evVesselRegion, region))
            {
                // For bodies other than Kerbin, the first atmosphere entry from low orbit is
                // logged once per vessel, with no space precondition.
                if (!ReUtil.IsGameSandbox())
                {
                    newSci = RePlugin.Agencies.AddControlScience(vMsg.Vessel.VesselScienceRegionSituation.SituationScalar,
                        "Control_Region", false);
                    AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, region, newSci.ToString());
                }
                else AddTravelEvent(vMsg.Vessel, ut, evVesselRegion, region);
            }
        }
    }

    /// <summary>
    /// Postfix on TravelFirsts.AddDiscoverableReached. __result is the original's return value:
    /// true leads to the region milestone, and false leads to the per-vessel region event.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TravelFirsts), nameof(TravelFirsts.AddDiscoverableReached))]
    public static void MilestoneRegion(VesselComponent vessel, double ut, bool __result, string bodyName,
        string regionId, TravelFirsts __instance)
    {
        // Null vessels and debris log nothing; the ?? true covers the null case.
        if (vessel?.IsDebris() ?? true) return;

        var newSci = 0;
        string region;

        // Assembly award: a non-EVA vessel reaching KerbinKSC whose display name has no assembly
        // event yet. Once that event exists, a non-EVA KSC reach returns early while the vessel
        // has no region event labelled with the raw id KerbinKSC.
        if (!vessel.IsKerbalEVA && regionId == "KerbinKSC" &&
            IsTravelEventNewForVessel(vessel, evVesselAssembly, vessel.DisplayName))
        {
            if (!ReUtil.IsGameSandbox())
            {
                // The difficulty multiplier defaults to 1 when the option is absent.
                if (!GameManager.Instance.Game.SessionManager.TryGetDifficultyOptionState("ScienceRewards",
                        out float scienceRewards))
                    scienceRewards = 1.0F;

                // Science scales with part count: 1.5 per 100 parts, capped at 3 and rounded up,
                // then multiplied by the Engineering bonus plus one and by the rewards option. For
                // example, 40 parts gives 0.6, which rounds up to 1, and 150 parts gives 2.25,
                // which rounds up to 3. At 300 parts the cap of 3 applies. No part owner counts as
                // 0 parts and earns 0.
                newSci = (int)Math.Round(
                    Math.Ceiling(Math.Min((vessel.SimulationObject?.PartOwner?.PartCount ?? 0) * 1.5 / 100, 3)) *
                    (RePlugin.Agencies.GetSciBonus("Engineering") + 1) * scienceRewards);
                // The same amount is added to general science and then offered as
                // Engineering_Assembly rocket science.
                RePlugin.Agencies.AddScience(newSci);
                RePlugin.Agencies.TryAddRocketScience("Engineering_Assembly", newSci);
                // Logged at ut - 1, so its time is earlier than any event logged at ut in this
                // reach. The display-name label is also the uniqueness key checked above.
                AddTravelEvent(vessel, ut - 1, evVesselAssembly, vessel.DisplayName, newSci.ToString());
            }
            else AddTravelEvent(vessel, ut - 1, evVesselAssembly, vessel.DisplayName);
        }
        else if (!vessel.IsKerbalEVA && regionId == "KerbinKSC" &&
                 IsTravelEventNewForVessel(vessel, evVesselRegion, "KerbinKSC")) return;
        else if (!ReUtil.IsGameSandbox())
        {
            // This branch runs only in career games, so sandbox logs nothing here beyond the
            // assembly case.
            region = LocalizationManager.GetTranslation($"Science/Regions/{regionId}");

            // A non-EVA vessel entering a region that was already discovered before gets a
            // once-per-vessel region event with science.
            if (!vessel.IsKerbalEVA && !__result &&
                IsTravelEventNewForVessel(vessel, evVesselRegion, region))
            {
                newSci = RePlugin.Agencies.AddControlScience(vessel.VesselScienceRegionSituation.SituationScalar,
                    "Control_Region", false);
                AddTravelEvent(vessel, ut, evVesselRegion, region, newSci.ToString());
            }

            // An EVA kerbal landed on a body not yet in WalkedOn gets a milestone. The entry is
            // added directly, and the kerbal is looked up by the EVA vessel's display name; ?.
            // skips a kerbal that is not found.
            if (vessel.IsKerbalEVA && vessel.VesselScienceRegionSituation.ResearchLocation.ScienceSituation ==
                ScienceSitutation.Landed && !__instance.WalkedOn.ContainsKey(bodyName))
            {
                var walkedOn = new TravelSimObjectFirst
                {
                    ObjectKey = bodyName, UT = ut,
                    TravelObjectId = new IGGuid(vessel.TravelObjectId)
                };
                __instance.WalkedOn.Add(bodyName, walkedOn);
                RePlugin.Kerbals.Get(vessel.DisplayName)?.AddCareerEvent("EVAGround", "milestone", (int)Math.Round(ut),
                    bodyName);
                newSci = RePlugin.Agencies.AddControlScience(vessel.VesselScienceRegionSituation.SituationScalar,
                    "Control_EVAGround");
                AddTravelEvent(vessel, ut, evMilestoneEVAGround, bodyName, newSci.ToString());
                ReUtil.PushNotify("Career/Notifications/NewMilestone", evMilestoneEVAGround.ReportData.MessageTemplate,
                    NotificationImportance.High, false, bodyName);
            }

            // Only a first discovery continues to the region milestone. An EVA milestone may
            // already have been logged above, so one reach can produce both.
            if (!__result) return;

            newSci = RePlugin.Agencies.AddControlScience(vessel.VesselScienceRegionSituation.SituationScalar,
                "Control_Region");
            AddTravelEvent(vessel, ut, evMilestoneRegion, region, newSci.ToString());
            ReUtil.PushNotify("Career/Notifications/NewMilestone", evMilestoneRegion.ReportData.MessageTemplate, 
                NotificationImportance.High, false, region);
        }
    }

    /// <summary>
    /// After recovery, waits through ReUtil.Delay(2) and then adds one research item per
    /// vesselScience entry, each using the debug icon. The entries read are whatever the dictionary
    /// holds when the delay fires.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportUIManager), nameof(FlightReportUIManager.OnVesselRecovered))]
    public static void AddRecoveredResearchItems(GameObjectPool<FlightReportResearchItem> ____researchItemPool,
        RectTransform ____researchParentTransform, List<FlightReportResearchItem> ____researchItems,
        Sprite ____debugResearchItemIcon)
    {
        ReUtil.Delay(2, () =>
        {
            foreach (var (k, v) in vesselScience)
                AddResearchItem(____researchItemPool, ____researchParentTransform, ____researchItems,
                    ____debugResearchItemIcon,
                    LocalizationManager.GetTranslation(RePlugin.Agencies.GetSciLocKey(k)), v);
        });
    }

    /// <summary>
    /// Postfix on the log refresh that adds research items built from the active vessel's events.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportUIManager), nameof(FlightReportUIManager.UpdateLogData))]
    public static void AddFlightResearchItems(GameObjectPool<FlightReportResearchItem> ____researchItemPool,
        RectTransform ____researchParentTransform, List<FlightReportResearchItem> ____researchItems,
        Sprite ____debugResearchItemIcon, IGGuid ____activeVesselGuid, bool updateWhenHidden,
        FlightReportUIManager __instance)
    {
        // Skipped while the panel is hidden, unless the caller asked for an update anyway.
        if (!__instance.IsVisible && !updateWhenHidden) return;

        var vessel = __instance.Game.UniverseModel.FindVesselComponent(____activeVesselGuid);
        if (vessel == null) return;

        var travelEvents = __instance.Game.TravelLogManager.GetVesselTravelEvents(vessel);
        if (travelEvents.Count == 0) return;

        // Only events whose second argument parses as an integer count; they are grouped by event
        // key and summed. For example, two vesselRegion events with 3 and 5 become one item of 8,
        // titled through GetResearchItemLocKey.
        var newItems = travelEvents?
            .Where(e => e.FlightReportArgs.Length > 1)
            .Where(e => int.TryParse(e.FlightReportArgs[1], out _))
            .GroupBy(e => e.EventKey)
            .ToDictionary(g => g.Key, g => g.Sum(e => int.Parse(e.FlightReportArgs[1])));
        if (newItems == null) return;

        foreach (var (key, value) in newItems)
        {
            AddResearchItem(____researchItemPool, ____researchParentTransform, ____researchItems,
                ____debugResearchItemIcon,
                LocalizationManager.GetTranslation(GetResearchItemLocKey(key)), value);
        }
    }

    /// <summary>
    /// Postfix on each newly added log event that rebuilds the research section for the active
    /// vessel from scratch.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportUIManager), nameof(FlightReportUIManager.OnEventAdded))]
    public static void UpdateFlightResearchItems(GameObjectPool<FlightReportResearchItem> ____researchItemPool,
        RectTransform ____researchParentTransform, List<FlightReportResearchItem> ____researchItems,
        Sprite ____debugResearchItemIcon, IGGuid ____activeVesselGuid, MessageCenterMessage msg,
        FlightReportUIManager __instance)
    {
        if (!__instance.IsVisible) return;
        // Events that do not involve the active vessel leave the section untouched.
        if (!((TravelLogEventAdded)msg).Event.TravelObjectIds.Contains(____activeVesselGuid)) return;
            
        var vessel = __instance.Game.UniverseModel.FindVesselComponent(____activeVesselGuid);
        if (vessel == null) return;

        // Every current item goes back to the pool before the rebuild, so totals are not shown
        // twice after several events.
        foreach (var item in ____researchItems)
            ____researchItemPool.ReleaseInstance(item);
        ____researchItems.Clear();

        var travelEvents = __instance.Game.TravelLogManager.GetVesselTravelEvents(vessel);
        if (travelEvents.Count == 0) return;

        var newItems = travelEvents?
            .Where(e => e.FlightReportArgs.Length > 1)
            .Where(e => int.TryParse(e.FlightReportArgs[1], out _))
            .GroupBy(e => e.EventKey)
            .ToDictionary(g => g.Key, g => g.Sum(e => int.Parse(e.FlightReportArgs[1])));
        if (newItems == null) return;

        foreach (var (key, value) in newItems)
            AddResearchItem(____researchItemPool, ____researchParentTransform, ____researchItems,
                ____debugResearchItemIcon, LocalizationManager.GetTranslation(GetResearchItemLocKey(key)), value);
    }

    /// <summary>
    /// Postfix on the crew item refresh. It reuses the crew item pool to list the active vessel's
    /// parts inside the report's tutorials accordion.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportUIManager), nameof(FlightReportUIManager.UpdateCrewItems))]
    public static void AddPartsList(GameObjectPool<FlightReportCrewItem> ____crewItemPool,
        RectTransform ____crewParentTransform, List<FlightReportCrewItem> ____crewItems)
    {
        // The path is relative to the crew parent: two levels up, then the accordion content. If
        // any link is missing, content is null and nothing is added.
        var content = ____crewParentTransform?.parent?.parent?.Find("Tutorials Section/AccordianContent");
        // The section's own content and button are hidden, so only the part entries show.
        content?.Find("Novel Content")?.gameObject?.SetActive(false);
        content?.Find("BTN-Simple-A")?.gameObject?.SetActive(false);
        if (content == null) return;
            
        // With no active vessel or part owner, the sequence is empty and no items are added.
        foreach (var p in RePlugin.activeVessel?.SimulationObject?.PartOwner?.Parts ?? Enumerable.Empty<PartComponent>())
        {
            var item = ____crewItemPool.FetchInstance();
            item.transform.SetParent(content, true);
            // The icon is null for any part whose sprite LoadIcons has not delivered yet.
            item.Initialize(partIcons.GetValueOrDefault(p.PartData.partName), p.PartData.Title, p.GlobalId);
            item.GetComponent<RectTransform>().localScale = Vector3.one;
            // Added to the manager's crew item list, so these part entries are tracked together
            // with the crew entries.
            ____crewItems.Add(item);
        }
    }

    /// <summary>
    /// The research section is shown only outside sandbox. The status text becomes the active
    /// vessel's name after a delay of one, and is left alone if no vessel is active when the delay
    /// fires.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportUIManager), nameof(FlightReportUIManager.ResetProperties))]
    public static void UpdateFlightReportUI(
        Property<bool> ____shouldDisplayResearchSection,
        Property<string> ____flightStatusText)
    {
        ____shouldDisplayResearchSection.SetValue(!ReUtil.IsGameSandbox());
        ReUtil.Delay(1, () =>
        {
            if (RePlugin.activeVessel != null)
                ____flightStatusText.SetValue(RePlugin.activeVessel.DisplayName);
        });
    }

    /// <summary>
    /// Milestone log entries are recoloured by key prefix, which matches every milestone definition
    /// declared above.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportLogItem), nameof(FlightReportLogItem.Initialize))]
    public static void ChangeMilestoneLogItemColor(TravelObjectEvent newEvent, Image ____icon,
        TMPro.TextMeshProUGUI ____eventText)
    {
        if (!newEvent.EventKey.StartsWith("milestone")) return;
        ____icon.color = Color.lightSkyBlue;
        ____eventText.color = Color.lightSkyBlue;
    }

    /// <summary>
    /// Every research item gets the same colour as the milestone log entries.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FlightReportResearchItem), nameof(FlightReportResearchItem.Initialize))]
    public static void FixScienceItemColor(Image ____researchIcon, TMPro.TextMeshProUGUI ____researchTitle)
    {
        ____researchIcon.color = Color.lightSkyBlue;
        ____researchTitle.color = Color.lightSkyBlue;
    }

    /// <summary>
    /// Shared item builder for both research item patches and for recovery. SetParent with
    /// worldPositionStays true keeps the world transform, so the local scale is reset to one
    /// afterwards to undo any scale change from the new parent.
    /// </summary>
    private static void AddResearchItem(GameObjectPool<FlightReportResearchItem> researchItemPool,
        RectTransform researchParentTransform,
        List<FlightReportResearchItem> researchItems,
        Sprite icon, string title, int science)
    {
        var item = researchItemPool.FetchInstance();
        item.transform.SetParent(researchParentTransform, true);
        item.Initialize(icon, title, science);
        item.GetComponent<RectTransform>().localScale = Vector3.one;
        researchItems.Add(item);
    }

    /// <summary>
    /// Calls the manager's non-public AddVesselEvent through reflection, so the event also runs
    /// through the ReEvents prefix. If the method lookup fails, ?.Invoke does nothing and no event
    /// is logged.
    /// </summary>
    public static void AddTravelEvent(VesselComponent vessel, double ut, TravelEventDefinition eventDef,
        params string[] flightReportArgs)
    {
        typeof(TravelLogManager)
            .GetMethod("AddVesselEvent", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.Invoke(GameManager.Instance.Game.TravelLogManager, new object[]
                { vessel, ut, eventDef, flightReportArgs });
    }

    /// <summary>
    /// True when the vessel has no event with this key whose first argument equals the first given
    /// argument; any further arguments are ignored. The caller must pass at least one argument.
    /// </summary>
    public static bool IsTravelEventNewForVessel(VesselComponent vessel, TravelEventDefinition eventDef,
        params string[] flightReportArgs)
    {
        var events = GameManager.Instance.Game.TravelLogManager.GetVesselTravelEvents(vessel);
        return events.Count == 0 || events.Count(e =>
            e.EventKey == eventDef.EventKey && e.FlightReportArgs[0] == flightReportArgs[0]) == 0;
    }

    /// <summary>
    /// Maps an event key to the localization key of its research item title. For example,
    /// milestoneLanded gives Career/Control/Landed, vesselLaunched gives Career/Control/Launch, and
    /// vesselSOIEntered gives Career/Control/SOI.
    /// </summary>
    private static string GetResearchItemLocKey(string eventKey)
    {
        if (eventKey.StartsWith("milestone")) return eventKey.Replace("milestone", "Career/Control/");

        if (eventKey.StartsWith("vessel") && eventKey != "vesselAssembly")
            return eventKey.Replace("vessel", "Career/Control/").Replace("Launched", "Launch")
                .Replace("Entered", "");

        // Keys that need a fixed lookup. vesselAssembly is excluded from the vessel rule above so
        // that it lands here. Any other key is returned unchanged and passed to the translator as
        // is.
        var translations = new Dictionary<string, string>
        {
            ["partRepaired"] = "Career/Engineering/Repairs",
            ["vesselAssembly"] = "Career/Engineering/Assembly"
        };
        return translations.ContainsKey(eventKey) ? translations[eventKey] : eventKey;
    }
}
