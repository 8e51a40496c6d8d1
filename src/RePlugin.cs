/*
 * Hosts the mod's entry point. It binds settings, registers save hooks and turns Unity's frame
 * loop into periodic simulation of kerbals and agencies. OnNewSaveData or OnLoadData builds the
 * agency, kerbal and KerPals collectives and raises a loading flag. OnGameLoadFinished then
 * completes their load, reads private game tables by reflection and lowers the flag. While in a
 * game and not loading, Update adds up real time and calls SlowUpdate about once a second, which
 * turns elapsed universe time into status, hourly and six-hour updates, sharing static vessel, GUI
 * and collective state with the message handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.UI.Flight;
using KSP.UI.Binding;
using ReduxLib.Configuration;
using Redux.ExtraModTypes;
using SpaceWarp2.API;
using SpaceWarp2.UI;
using KSP.Modules;
using KSP.UI;
using SpaceWarp2.API.Backend;
using SpaceWarp2.API.UI.Appbar;
using UnityEngine.InputSystem;
using UnityEngine;

namespace KSRe
{
    public class RePlugin : KerbalMod
    {
        /// <summary>
        /// Set in Awake; OnInitialized reads the mod metadata GUID through it, so Awake must run
        /// first.
        /// </summary>
        public static RePlugin Instance;

        /// <summary>
        /// Each value is assigned in AddSettingsMenu during OnPreInitialized and stays null before
        /// then.
        /// </summary>
        public static ConfigValue<bool> partDamage;                     // Whether parts can be destroyed based on yeet level
        public static ConfigValue<bool> kerbalDamage;                   // Whether kerbals can break bones or be killed
        public static ConfigValue<bool> engineIgnitionFailure;          // Whether engines can fail to ignite
        public static ConfigValue<bool> exploModeTechDiscovery;         // Whether tech tiers are locked in exploration mode
        public static ConfigValue<bool> exploModePALUpgrades;           // Whether PAL 5000 features must be researched in exploration mode
        public static ConfigValue<bool> fuelRatiosByVol;                // Whether engine fuel ratios are shown by volume
        public static ConfigValue<bool> jetPackMainThrot;               // Whether jetpack controlled by main throttle
        public static ConfigValue<Key> repairKeyCode;                   // Key to begin EVA part repairs
        public static ConfigValue<Key> appKeyCode;                      // Key to enable app bar button

        /// <summary>
        /// Each collective is replaced whenever a save is created or loaded and is null until the
        /// first of these.
        /// </summary>
        public static ReAgencyCollective Agencies { get; private set; }
        public static ReKerbalCollective Kerbals { get; private set; }
        public static KerPalsCollective KerPals { get; private set; }
        /// <summary>
        /// Created once in OnInitialized and emptied on every game state change.
        /// </summary>
        public static RepairerCollective Repairers { get; private set; }

        /// <summary>
        /// The object returned when the save hooks are registered; SlowUpdate reads and advances
        /// its lastDailyUpdateUT.
        /// </summary>
        private ReSaveData saveData;
        internal static ReGUI gui;

        /// <summary>
        /// Refreshed from the view controller on each vessel change and may be null.
        /// </summary>
        internal static VesselComponent activeVessel = null;
        internal static TravelFirsts travelFirsts = null;
        /// <summary>
        /// Filled by reflection on the first load finish; the null check keeps later loads from
        /// reading it again.
        /// </summary>
        internal static Dictionary<string, CelestialBodyScienceRegionsData> scienceRegions = null;

        /// <summary>
        /// Update runs only while inGame is true and loading is false; loadKSC defers the KSC GUI
        /// until the launch pad state arrives.
        /// </summary>
        private bool inGame = false;
        private bool loading = false;
        private bool loadKSC = false;

        /// <summary>
        /// Real seconds added up since the last slow update; a lastSlowUpdateUT of zero means no
        /// universe time baseline exists yet.
        /// </summary>
        private float slowUpdateDeltaT = 0;
        private double lastSlowUpdateUT = 0;
        private double lastHourlySlowUpdateUT = 0;
        
        /// <summary>
        /// Data stored with the game save; modVersion is stamped on new saves and on every save, so
        /// a null value marks data without a stamp.
        /// </summary>
        public class ReSaveData
        {
            public string modVersion;
            public double lastDailyUpdateUT;
            public List<ReAgencySaveData> agencies;
            public List<ReKerbalSaveData> kerbals;
            public List<KerPalsSaveData> kerpals;

            public ReSaveData() { }
        }

        public void Awake()                            {

            if (System.DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)                       { SWLogger.LogMessage("🖤"); }

            Instance = this;
            this.CreateHarmonyAndPatchAll();
            ReUtil.Log("Harmony ✅");
        }

        public            override void OnPreInitialized()
        {
            AddSettingsMenu();
        }

        public            override void OnInitialized()
        {
            ReUtil.InitCustomData();
            // The registered object replaces the field; OnSaveData, OnLoadData and OnNewSaveData
            // become its save, load and new-game callbacks.
            saveData = SpaceWarp2.API.SaveGameManager.ModSaves.RegisterSaveLoadGameData<ReSaveData>(Instance.SWMetadata.Guid, OnSaveData, OnLoadData, OnNewSaveData, saveData, SpaceWarp2.API.Backend.SaveGameManager.PersistenceKind.Tied);

            ReMessages.Subscribe();
            Repairers = new RepairerCollective();

            ReUtil.Log("Initialized ✅");
        }

        public            override void OnPostInitialized()
        {
            gui = new ReGUI();
        }

        public ReSaveData OnNewSaveData(ReSaveData data)
        {
            data.modVersion = this.SWMetadata.SWInfo.Version;
            Agencies = new ReAgencyCollective(null);
            Kerbals = new ReKerbalCollective(null);
            KerPals = new KerPalsCollective(null);
            // Keeps Update idle until OnGameLoadFinished clears the flag.
            loading = true;

            return data;
        }

        public void OnLoadData(ReSaveData data)
        {
            // The collectives are rebuilt only when ReUtil.Delay runs this callback, so until then
            // the earlier collectives stay in place and loading is not yet raised.
            ReUtil.Delay(1, () => {
                Agencies = new ReAgencyCollective(data.agencies);
                Kerbals = new ReKerbalCollective(data.kerbals);
                KerPals = new KerPalsCollective(data.kerpals);
                loading = true;
                ReUtil.Log("Preloaded ✅");
            });
        }

        /// <summary>
        /// Needs all three collectives to exist, because it calls AsSaveData on each without a null
        /// check.
        /// </summary>
        public void OnSaveData(ReSaveData data)
        {
            data.modVersion = this.SWMetadata.SWInfo.Version;
            data.agencies = Agencies.AsSaveData();
            data.kerbals = Kerbals.AsSaveData();
            data.kerpals = KerPals.AsSaveData();
            ReUtil.Log("Saved ✅");
        }

        private void SlowUpdate()
        {
            slowUpdateDeltaT = 0;

            // The first call after a load only records the current universe time as the baseline
            // for both the status and hourly clocks.
            if      (lastSlowUpdateUT == 0)                                                 { lastSlowUpdateUT = Game.UniverseModel.UniverseTime; lastHourlySlowUpdateUT = lastSlowUpdateUT; }
            else
            {
                // Passes the universe time elapsed since the last call. For example, a baseline of
                // 1000 and a current time of 1050 under time warp give a delta of 50.
                Kerbals?.StatusUpdate(Game.UniverseModel.UniverseTime - lastSlowUpdateUT);  lastSlowUpdateUT = Game.UniverseModel.UniverseTime;
            }

            // 60 * 60 is 3600 universe seconds. The delta passed is measured from the last daily
            // update, not from the last hourly one.
            if      (Game.UniverseModel.UniverseTime > lastHourlySlowUpdateUT + 60 * 60)    { HourlySlowUpdate(Game.UniverseModel.UniverseTime - saveData.lastDailyUpdateUT); lastHourlySlowUpdateUT = Game.UniverseModel.UniverseTime; }

            // 6 * 60 * 60 is 21600 seconds. If the last daily update was at 10000, this fires once
            // universe time exceeds 31600.
            if      (Game.UniverseModel.UniverseTime > saveData.lastDailyUpdateUT + 6 * 60 * 60)
            {
                // The delta is taken before the stamp moves. Rounding keeps the stored stamp a
                // whole number.
                DailySlowUpdate(Game.UniverseModel.UniverseTime - saveData.lastDailyUpdateUT); saveData.lastDailyUpdateUT = Math.Round(Game.UniverseModel.UniverseTime);
            }

            gui.SlowUpdate();
            ReKSC.TrackingStationSlowUpdateKerbalStatus();
        }

        private void HourlySlowUpdate(double deltaT)
        {

        }

        private void DailySlowUpdate(double deltaT)
        {
            Kerbals?.DailyDamageUpdate(deltaT);
            Agencies?.DailyScienceUpdate(deltaT);
        }

        internal void OnGameStateChanged(MessageCenterMessage message)
        {
            var gameMessage = (GameStateChangedMessage)message;

            ReUtil.Log($"{gameMessage?.PreviousState} ▶️ {gameMessage?.CurrentState}");
            // The seed is built from minute, second and millisecond digits joined as text. For
            // example, 3 min 7 s 45 ms gives "3745", seed 3745. The largest case, "5959999", fits
            // in an int.
            UnityEngine.Random.InitState(int.Parse($"{System.DateTime.Now.Minute}{System.DateTime.Now.Second}{System.DateTime.Now.Millisecond}"));
            // A message that is not a GameStateChangedMessage casts to null here, and that case
            // counts as in game.
            inGame = gameMessage != null ? gameMessage.CurrentState != GameState.MainMenu : true;

            Repairers.Clear();
            if (!loading)
            {
                // && binds tighter than ||, so this is true for a non-null message in either the
                // LaunchPad or SpaceCenter state.
                if (gameMessage != null && gameMessage.CurrentState == GameState.LaunchPad || gameMessage != null && gameMessage.CurrentState == GameState.SpaceCenter)
                {
                    ReKSC.FacilityProgressionUpdate(true);
                }
            }
            // Finishes the KSC GUI setup that OnGameLoadFinished deferred because the game was not
            // on the launch pad then.
            if (loadKSC && gameMessage != null && gameMessage.CurrentState == GameState.LaunchPad)
            {
                gui?.ReKSC();
                loadKSC = false;
            }

            gui?.OnGameStateChanged(gameMessage);
        }

        internal void OnGameLoadFinished(MessageCenterMessage message)
        {
            Agencies.DelayedLoad();
            Kerbals.DelayedLoad();
            KerPals.DelayedLoad();

            // A sandbox save whose data carries no mod version gets every roster kerbal registered
            // and the daily clock started now, so the first daily update does not cover all prior
            // game time.
            if (ReUtil.IsGameSandbox() && saveData.modVersion == null)
            {
                Game.SessionManager.KerbalRosterManager.GetAllKerbals().ForEach(k => Kerbals.Add(k.NameKey));
                saveData.lastDailyUpdateUT = Game.UniverseModel.UniverseTime;
            }

            // Reads a private field by reflection. If the field is missing, ?. yields null, and
            // the cast of null leaves travelFirsts null.
            travelFirsts = (TravelFirsts)typeof(KSP.Game.TravelLogManager).GetField("_firsts", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(KSP.Game.GameManager.Instance.Game.TravelLogManager);
            if (scienceRegions == null)
            {
                ReTravelEvents.LoadIcons();
                // The as cast yields null when the field is missing or of another type, so the
                // next load finish tries again.
                scienceRegions = typeof(KSP.Game.Science.ScienceRegionsDataProvider).GetField("_cbToScienceRegions", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(KSP.Game.GameManager.Instance.Game.ScienceManager.ScienceRegionsDataProvider) as Dictionary<string, CelestialBodyScienceRegionsData>;
            }

            loading = false;
            // The next slow update takes a new baseline rather than measuring from before the load.
            lastSlowUpdateUT = 0;
            ReUtil.Log("Loaded ✅");
            ReKSC.FacilityProgressionUpdate(false);

            // On the launch pad the KSC GUI is set up at once; otherwise OnGameStateChanged does
            // it on reaching LaunchPad.
            if (Game?.GlobalGameState?.GetGameState()?.GameState == GameState.LaunchPad)                              { gui?.ReKSC(); }
            else                                                                                                      { loadKSC = true; }

            ReUtil.Log(Kerbals?.List?.Count);
        }

        internal void OnVesselChanged(MessageCenterMessage message)
        {
            // The vessel is null when there is no view controller or no active vehicle;
            // UpdateGUIVessel runs either way.
            activeVessel = GameManager.Instance.Game.ViewController?.GetActiveVehicle(true)?.GetSimVessel(true);            gui.UpdateGUIVessel();
        }

        private void AddSettingsMenu()
        {
            partDamage = new ConfigValue<bool>(SWConfiguration.Bind("Difficulty", "Part Damage", true, "Whether parts can be destroyed by part damage sim"));
            kerbalDamage = new ConfigValue<bool>(SWConfiguration.Bind("Difficulty", "Kerbal Damage", true, "Whether Kerbals can go MIA from Kerbal damage sim"));
            engineIgnitionFailure = new ConfigValue<bool>(SWConfiguration.Bind("Difficulty", "Engine Ignition Failure", true, "Whether ignition can fail on bipropellant rocket engines"));
            exploModeTechDiscovery = new ConfigValue<bool>(SWConfiguration.Bind("Exploration Mode", "Tech Discovery", true, "Whether future tech tiers are gradually discovered"));
            exploModePALUpgrades = new ConfigValue<bool>(SWConfiguration.Bind("Exploration Mode", "PAL 5000 Upgrades", true, "Whether PAL 5000 features must be researched"));
            fuelRatiosByVol = new ConfigValue<bool>(SWConfiguration.Bind("General", "Show Fuel Ratios by Volume", true, "Whether to display engine fuel ratios by volume (instead of mass)"));
            jetPackMainThrot = new ConfigValue<bool>(SWConfiguration.Bind("General", "EVA Jetpack Main Throttle", false, "Whether to control EVA jetpack throttle with main throttle"));
            repairKeyCode = new ConfigValue<Key>(SWConfiguration.Bind("Input", "Repair Key", Key.G, "Key to begin EVA repairs on damaged parts"));
            appKeyCode = new ConfigValue<Key>(SWConfiguration.Bind("Input", "Kerbal Life Key", Key.G, "Key to toggle Kerbal Life App (outside flight view)"));
        }

        private void UpdateEVAJetpackThrot()
        {
            // Only acts for a kerbal on EVA with the setting on; the first part of the vessel is
            // taken as the kerbal.
            if ((activeVessel?.IsKerbalEVA ?? false) && jetPackMainThrot.Value == true)
            {
                activeVessel.SimulationObject.PartOwner.Parts.First().TryGetModuleData<PartComponentModule_Kerbal, Data_Kerbal>(out var kerbalComp);
                if (kerbalComp != null)
                    kerbalComp.JetpackThrustForcePercentage.SetValue(Mathf.Round(activeVessel.flightCtrlState.mainThrottle * 100.0f));
            }
        }

        public            void Update()
        {
            if (!inGame || loading)                                     { return; }
            slowUpdateDeltaT += Time.deltaTime;
            // About once a second of real time, no matter how many frames have passed; SlowUpdate
            // resets the counter.
            if (slowUpdateDeltaT > 1)                                   { SlowUpdate(); }
            UpdateEVAJetpackThrot();

            gui?.Update();
        }

        public            void OnGUI()
        {
            gui?.OnGUI();
        }
    }
}
