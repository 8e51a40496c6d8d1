/*
 * Routes message-center events to the mod's handlers, and reacts to research reports, vessel
 * recovery, staging, kerbal moves and time warp. Subscribe registers every handler once, and each
 * handler casts the generic MessageCenterMessage to its concrete type before reading it. The
 * report and recovery handlers turn game data into agency science through RePlugin.Agencies. They
 * also hand ReUtil.Delay callbacks that write to the shared ReTravelEvents.vesselScience
 * dictionary, and then clear that dictionary straight away. Other handlers shrink one part model,
 * record staging travel events, move resources when a kerbal changes sim object, or pause high
 * time warp.
 */
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.ResourceSystem;
using Redux.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSRe
{
    internal class ReMessages
    {
        /// <summary>
        /// Dereferences GameManager.Instance.Game and RePlugin.Instance directly, so it must run
        /// only after both exist. It also hooks the research and development entry event in the
        /// same pass.
        /// </summary>
        internal static void Subscribe()
        {
            MessageCenter Msg = GameManager.Instance.Game.Messages;
            // These three lambdas only log the revert steps and change no state.
            Msg.PersistentSubscribe<RevertToLaunchMessage>((MessageCenterMessage a) => { ReUtil.Log("🔄️ Reverting To Launch..."); });
            Msg.PersistentSubscribe<VehicleRevertCompleteMessage>((MessageCenterMessage a) => { ReUtil.Log("🔄️ Revert Complete"); });
            Msg.PersistentSubscribe<VehicleRevertedToOABMessage>((MessageCenterMessage a) => { ReUtil.Log("🔄️ Reverting To OAB..."); });
            Msg.PersistentSubscribe<GameStateChangedMessage>(RePlugin.Instance.OnGameStateChanged);
            Msg.PersistentSubscribe<GameLoadFinishedMessage>(RePlugin.Instance.OnGameLoadFinished);
            Msg.PersistentSubscribe<VesselChangedMessage>(RePlugin.Instance.OnVesselChanged);
            Msg.PersistentSubscribe<PartUnderMouseChanged>(MousePartChanged);
            Msg.PersistentSubscribe<PartSeparatedMessage>(SeparatedPart);
            Msg.PersistentSubscribe<PartBehaviourInitializedMessage>(PartBehaviourInitialized);
            Msg.PersistentSubscribe<ResearchReportScoredMessage>(ScoredResearchReport);
            Msg.PersistentSubscribe<VesselRecoveredMessage>(RecoveredVessel);
            Msg.PersistentSubscribe<TimeZoomChangeActivatedMessage>(ChangedTimeWarp);
            Msg.PersistentSubscribe<StageActivatedMessage>(OnStageActivated);
            Msg.PersistentSubscribe<KerbalAddedToRoster>(AddedKerbal);
            Msg.PersistentSubscribe<KerbalRemovedFromRoster>(RemovedKerbal);
            Msg.PersistentSubscribe<KerbalLocationChanged>(RelocatedKerbal);
            
            StateChanges.ResearchAndDevelopmentEntered += ReKSC.ResearchAndDevelopmentTreeUI;
        }

        
        private static void MousePartChanged(MessageCenterMessage message)
        {
            // The null-conditional makes this a no-op until RePlugin.gui has been set, and the two
            // roster handlers below behave the same way with RePlugin.Kerbals.
            RePlugin.gui?.OnPartUnderMouseChanged(message);
        }

        private static void AddedKerbal(MessageCenterMessage message)
        {
            RePlugin.Kerbals?.OnKerbalAddedToRoster(message);
        }

        private static void RemovedKerbal(MessageCenterMessage message)
        {
            RePlugin.Kerbals?.OnKerbalRemovedFromRoster(message);
        }

        private static void PartBehaviourInitialized(MessageCenterMessage message)
        {
            PartBehaviourInitializedMessage msg = (PartBehaviourInitializedMessage)message;
            // Runs for every initialized part. A null message makes the comparison null != name,
            // which is true, so it returns early. Only the named booster gets past this check.
            if (msg?.Part.SimObjectComponent.PartData.partName != "booster_1v_solid_flea") { return; }
            // Halves the width and depth but keeps the height.
            msg.Part.gameObject.transform.localScale = new Vector3(0.5f, 1f, 0.5f);
        }

        private static void SeparatedPart(MessageCenterMessage message)
        {
            PartSeparatedMessage msg = (PartSeparatedMessage)message;
            if (msg?.messagePart?.PartName != "booster_1v_solid_flea") { return; }
            // Applies the same half-width scale through the message part's transform, so a
            // separated booster keeps the reduced shape.
            msg.messagePart.PartTransform.localScale = new Vector3(0.5f, 1f, 0.5f);
        }

        
        private static void ScoredResearchReport(MessageCenterMessage message)
        {
            ResearchReportScoredMessage msg = (ResearchReportScoredMessage)message;
            // Looks up the submitted report whose key matches the scored message. All later lines
            // read from this report, not from the message itself.
            CompletedResearchReport r = GameManager.Instance.Game.ScienceManager.GetSubmittedResearchReports().FirstOrDefault((CompletedResearchReport r) => r.ResearchReportKey == msg?.ResearchReportKey);
            // Builds the key as a category, an underscore, and the report key's text before its
            // first underscore. Crew observation reports use Psychology as the category. Other
            // reports use Science plus the type name with Type removed, so a type named DataType
            // with key Mun_x gives ScienceData_Mun.
            string key = (r.ResearchReportKey.Contains("CrewObservation") ? "Psychology" : "Science" + r.ResearchReportType.ToString().Replace("Type", "")) + "_" + r.ResearchReportKey.Split('_')[0];
            // The survey and mapping checks replace that default key. They are tested in order,
            // and only the first match applies.
            if (r.ResearchReportKey.Contains("AtmosphereSurvey")) {
                key = "Aeronautics_" + r.ResearchReportType.ToString().Replace("Type", "");
            } else if (r.ResearchReportKey.Contains("SubstanceSurvey")) {
                key = "Biology_" + r.ResearchReportType.ToString().Replace("Type", "");
            } else if (r.ResearchReportKey.Contains("visual_mapping")) {
                key = "ScienceData_VisualMapping";
            } else if (r.ResearchReportKey.Contains("biome_mapping")) {
                key = "ScienceData_BiomeMapping";
            }
            // The category is the text before the first underscore, such as Aeronautics, and it
            // selects the agency science bonus.
            string category = key.Split('_')[0];
            // This grants only the bonus share. With FinalScienceValue 10 and bonus 0.2, bonusSci is
            // 2, and it is skipped when it rounds to 0.
            int bonusSci = (int)Math.Round(r.FinalScienceValue * RePlugin.Agencies.GetSciBonus(category));
            if (bonusSci > 0) {
                RePlugin.Agencies.AddScience(bonusSci);
            }
            // Includes the base value as well as the bonus: FinalScienceValue 10 with bonus 0.2
            // gives round(12) = 12.
            int totalSci = (int)Math.Round(r.FinalScienceValue * (RePlugin.Agencies.GetSciBonus(category) + 1f));
            RePlugin.Agencies.TryAddRocketScience(key, totalSci);
            // ReUtil.Delay receives this callback before the Clear that follows, so what the
            // dictionary holds afterwards depends on when Delay runs it.
            ReUtil.Delay(1, () => {
                if (ReTravelEvents.vesselScience.ContainsKey(key)) {
                    ReTravelEvents.vesselScience[key] += totalSci;
                } else {
                    ReTravelEvents.vesselScience[key] = totalSci;
                }
            });
            ReTravelEvents.vesselScience.Clear();
            // The location key joins the research location ID and the report type. When an agency
            // is matched to the experiment ID, it receives a fixed 625 under that key.
            string locKey = $"{r.ResearchLocationID}_{r.ResearchReportType}";
            ReAgency agency = RePlugin.Agencies.GetForExperiment(r.ExperimentID);
            if (agency != null) {
                RePlugin.Agencies.TryAddRocketScience(locKey, 625, agency);
            }
        }

        private static void RecoveredVessel(MessageCenterMessage message)
        {
            // Sandbox games earn no science from recovery.
            if (ReUtil.IsGameSandbox()) { return; }
            VesselRecoveredMessage msg = (VesselRecoveredMessage)message;
            VesselComponent vessel = GameManager.Instance.Game.UniverseModel.FindVesselComponent(msg.VesselID);
            // Returns when the vessel or its sim object is not found (null) or when it is a
            // kerbal, so only recovered craft continue.
            if (vessel?.SimulationObject?.IsKerbal != false) {
                return;
            }
            // The Engineering_Age seed makes sure at least one entry exists. With the Math.Max
            // floor below, totalAdded is then at least 1.
            Dictionary<string, double> scienceEarnings = new Dictionary<string, double> {{ "Engineering_Age", 0 }};
            // Each part is tested for an engine damage module first, then a crewed one, then the
            // generic one. Only the first module found is used for that part.
            foreach (PartComponent part in vessel.SimulationObject.PartOwner.Parts) {
                if (part.TryGetModule<PartComponentModule_DamageEngine>(out var engineDmg) && engineDmg != null) {
                    if (engineDmg.DataDmg.records.Any((KeyValuePair<string, double> r) => r.Key.StartsWith("Aeronautics") || r.Key.StartsWith("Propulsion"))) {
                        // Stores the value of the first Aeronautics or Propulsion record as this
                        // part's record.
                        RePlugin.Agencies.TryAddPartRecord(part.PartData.partName, engineDmg.DataDmg.records.FirstOrDefault((KeyValuePair<string, double> r) => r.Key.StartsWith("Aeronautics") || r.Key.StartsWith("Propulsion")).Value);
                    }
                    foreach (KeyValuePair<string, double> record in engineDmg.DataDmg.records) {
                        // Scales each damage record by its configured rate, or by 0.05 when the
                        // key has none: 40 with no configured rate gives 2. Matching keys from
                        // several parts add together.
                        double dataVal = record.Value * (ReUtil.Configs.DmgSciRates.ContainsKey(record.Key) ? ReUtil.Configs.DmgSciRates[record.Key] : 0.05);
                        if (scienceEarnings.ContainsKey(record.Key)) {
                            scienceEarnings[record.Key] += dataVal;
                        } else {
                            scienceEarnings[record.Key] = dataVal;
                        }
                    }
                } else if (part.TryGetModule<PartComponentModule_DamageCrewed>(out var crewedDmg) && crewedDmg != null) {
                    // Crewed parts add only their Propulsion_RCS record to the part records.
                    List<string> ids = new List<string> { "Propulsion_RCS" };
                    foreach (string id in ids) {
                        if (crewedDmg.DataDmg.records.TryGetValue(id, out var val)) {
                            RePlugin.Agencies.TryAddPartRecord(part.PartData.partName, val);
                        }
                    }
                    foreach (KeyValuePair<string, double> record in crewedDmg.DataDmg.records) {
                        double dataVal = record.Value * (ReUtil.Configs.DmgSciRates.ContainsKey(record.Key) ? ReUtil.Configs.DmgSciRates[record.Key] : 0.05);
                        if (scienceEarnings.ContainsKey(record.Key)) {
                            scienceEarnings[record.Key] += dataVal;
                        } else {
                            scienceEarnings[record.Key] = dataVal;
                        }
                    }
                } else if (part.TryGetModule<PartComponentModule_Damage>(out var partDmg) && partDmg != null) {
                    // Each of these four ids that is present makes its own TryAddPartRecord call,
                    // so one part can record several times.
                    List<string> ids = new List<string> { "Propulsion_RCS", "Electrical_Wheel", "Aeronautics_LandingGear", "Aeronautics_Parachute" };
                    foreach (string id in ids) {
                        if (partDmg.DataDmg.records.TryGetValue(id, out var val)) {
                            RePlugin.Agencies.TryAddPartRecord(part.PartData.partName, val);
                        }
                    }
                    foreach (KeyValuePair<string, double> record in partDmg.DataDmg.records) {
                        double dataVal = record.Value * (ReUtil.Configs.DmgSciRates.ContainsKey(record.Key) ? ReUtil.Configs.DmgSciRates[record.Key] : 0.05);
                        if (scienceEarnings.ContainsKey(record.Key)) {
                            scienceEarnings[record.Key] += dataVal;
                        } else {
                            scienceEarnings[record.Key] = dataVal;
                        }
                    }
                }
            }
            int totalAdded = 0;
            // When the ScienceRewards difficulty option cannot be read, the multiplier falls back
            // to 1.
            if (!GameManager.Instance.Game.SessionManager.TryGetDifficultyOptionState<float>("ScienceRewards", out var scienceRewards)) {
                scienceRewards = 1f;
            }
            foreach (KeyValuePair<string, double> pair in scienceEarnings) {
                // Every earned key gets at least 1 point. With a value of 10, bonus 0.5 and
                // rewards 1, the result is 15.
                int val = Math.Max(1, (int)Math.Round(pair.Value * (RePlugin.Agencies.GetSciBonus(pair.Key.Split('_')[0]) + 1f) * scienceRewards));
                RePlugin.Agencies.TryAddRocketScience(pair.Key, val);
                totalAdded += val;
                // pair and val are declared inside the loop, so each delayed callback captures its
                // own key and value.
                ReUtil.Delay(1, () => { ReTravelEvents.vesselScience.Add(pair.Key, val); });
            }
            ReTravelEvents.vesselScience.Clear();
            if (totalAdded == 0) { return; }
            // The summed science is granted in one call after every key has been added to the
            // agencies.
            RePlugin.Agencies.AddScience(totalAdded);
        }

        
        private static void OnStageActivated(MessageCenterMessage message)
        {
            // Returns when there is no active vessel, no staging component, or no stages.
            StagingComponent staging = RePlugin.activeVessel?.SimulationObject?.Staging;
            if (!(staging?.StageCount > 0)) { return; }
            // Reads the parts of the highest stage index, StageCount - 1, and clamps it at 0.
            List<PartComponent> parts = staging.GetPartsInStage(Math.Max(staging.StageCount - 1, 0));
            if (!(parts?.Count > 0)) { return; }
            // Counts the vessel's earlier stage separation events and adds 1. With two earlier
            // events this gives 3, written as 03 in the event text.
            int separated = GameManager.Instance.Game.TravelLogManager.GetVesselTravelEvents(RePlugin.activeVessel).Where((TravelObjectEvent e) => e.EventKey == ReTravelEvents.evStageSeparation.EventKey).Count() + 1;
            // The launch clamp event is checked on its own and can be added alongside one of the
            // events below. Parachute, coupling and engine are checked in that order, and at most
            // one of those is recorded.
            if (parts.Any((PartComponent p) => p.PartData.partName == "launchclamp_3v_ground")) {
                ReTravelEvents.AddTravelEvent(RePlugin.activeVessel, GameManager.Instance.Game.UniverseModel.UniverseTime, ReTravelEvents.evStageLaunchClamps);
            }
            if (parts.Any((PartComponent p) => p.PartData.family == "0510-Parachute")) {
                ReTravelEvents.AddTravelEvent(RePlugin.activeVessel, GameManager.Instance.Game.UniverseModel.UniverseTime, ReTravelEvents.evStageParachute, $"{separated:00}");
            } else if (parts.Any((PartComponent p) => p.PartData.category == PartCategories.Coupling)) {
                ReTravelEvents.AddTravelEvent(RePlugin.activeVessel, GameManager.Instance.Game.UniverseModel.UniverseTime, ReTravelEvents.evStageSeparation, $"{separated:00}");
            } else if (parts.Any((PartComponent p) => p.PartData.category == PartCategories.Engine)) {
                ReTravelEvents.AddTravelEvent(RePlugin.activeVessel, GameManager.Instance.Game.UniverseModel.UniverseTime, ReTravelEvents.evStageIgnition, $"{separated:00}");
            }
        }

        private static void RelocatedKerbal(MessageCenterMessage message)
        {
            KerbalLocationChanged msg = (KerbalLocationChanged)message;
            if (msg == null) { return; }
            // Looks up the sim objects for the kerbal's new and old locations. A missing new
            // location ends the handler.
            SimulationObjectModel to = GameManager.Instance.Game.ViewController.Universe.FindSimObject(msg.Kerbal.Location.SimObjectId);
            SimulationObjectModel from = GameManager.Instance.Game.ViewController.Universe.FindSimObject(msg.OldLocation.SimObjectId);
            if (to == null) { return; }
            // Resources move only when the old location was found and neither location is the KSC
            // roster location.
            if (from != null && msg.OldLocation.SimObjectId != GameManager.Instance.Game.SessionManager.KerbalRosterManager.KSCGuid) {
                if (msg.Kerbal.Location.SimObjectId != GameManager.Instance.Game.SessionManager.KerbalRosterManager.KSCGuid) {
                    ResourceDefinitionID mpRes = ReUtil.GetResID("MonoPropellant");
                    // Leaving a part for EVA: for each EVA resource, removes up to the EVA group's
                    // capacity from the old part's container and adds the removed amount to the
                    // EVA group.
                    if (to.Part?.PartName == "eva_kerbal") {
                        foreach (ResourceDefinitionID resID in ReUtil.Configs.ResMaps["EVA"].Select((String n) => ReUtil.GetResID(n))) {
                            to.Part.PartOwner.ContainerGroup.AddResourceUnits(resID, from.Part.PartResourceContainer.RemoveResourceUnits(resID, to.Part.PartOwner.ContainerGroup.GetResourceCapacityUnits(resID)));
                        }
                        ResourceDefinitionID jpRes = ReUtil.GetResID("JetpackBits");
                        // Monopropellant is drawn from the old vessel's whole container group, and
                        // only when JetpackBits is already at capacity.
                        if (to.Part.PartOwner.ContainerGroup.GetResourceStoredUnits(jpRes) == to.Part.PartOwner.ContainerGroup.GetResourceCapacityUnits(jpRes)) {
                            to.Part.PartOwner.ContainerGroup.AddResourceUnits(mpRes, from.Part.PartOwner.ContainerGroup.RemoveResourceUnits(mpRes, to.Part.PartOwner.ContainerGroup.GetResourceCapacityUnits(mpRes)));
                        }
                    } else {
                        // Moving onto a non-EVA part: adds the old group's full stored
                        // monopropellant to the new vessel group, and adds each stored EVA
                        // resource to the new part's own container.
                        to.Part.PartOwner.ContainerGroup.AddResourceUnits(mpRes, from.Part.PartOwner.ContainerGroup.GetResourceStoredUnits(mpRes));
                        foreach (ResourceDefinitionID resID in ReUtil.Configs.ResMaps["EVA"].Select((String n) => ReUtil.GetResID(n))) {
                            to.Part.PartResourceContainer.AddResourceUnits(resID, from.Part.PartOwner.ContainerGroup.GetResourceStoredUnits(resID));
                        }
                    }
                }
            }
        }

        private static void ChangedTimeWarp(MessageCenterMessage message)
        {
            TimeZoomChangeActivatedMessage msg = message as TimeZoomChangeActivatedMessage;
            // Ignores null messages and physics warp, so only non-physics warp at rate 6 or above
            // goes on to the kerbal check.
            if (msg == null || msg.physicsWarp) { return; }
            if (msg.rate < 6) { return; }
            // Returns when no listed kerbal has a status containing EVA or CAPTAIN. Otherwise it
            // pauses time and shows the fatigue hint alert.
            if (RePlugin.Kerbals.List.All((ReKerbal k) => !k.Status.Contains("EVA") && !k.Status.Contains("CAPTAIN"))) { return; }
            GameManager.Instance.Game.UniverseModel.SetTimePaused(true, true);
            NotificationData notification = new NotificationData() { Tier = NotificationTier.Alert, Importance = NotificationImportance.Low };
            notification.AlertTitle.LocKey = "Menu/VAB/Warning";
            notification.FirstLine.LocKey = "KerbalLife/Notifications/FatigueHint";
            GameManager.Instance.Game.Notifications.ProcessNotification(notification);
        }
    }
}
