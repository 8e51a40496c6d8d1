/*
 * Draws the mod's two IMGUI windows: an app window listing kerbals, their pals and the agencies,
 * and a small PAL window for the part under the mouse. Update toggles the app with a configured
 * key outside flight view, and OnGameStateChanged closes the app on entering flight or hides the
 * PAL window otherwise. OnPartUnderMouseChanged tracks the hovered part, and inspectTicks, counted
 * down by SlowUpdate, chooses what the PAL window shows. OnGUI must be called from Unity's GUI
 * pass for the windows to appear.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using KSP.Game;
using KSP.Messages;
using KSP.Sim.impl;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KSRe
{
    public class ReGUI
    {
        /// <summary>
        /// Cleared whenever the active vessel changes, so a stale part is never drawn.
        /// </summary>
        public PartComponent UIPart;
        /// <summary>
        /// -1 means no inspection. A positive value shows "Inspecting" and counts down once per
        /// SlowUpdate. At 0 the damage is shown for one slow tick before the count reaches -1
        /// again.
        /// </summary>
        public int inspectTicks = -1;
        public bool PALMiniActive { get; private set; }

        private bool appOpen;
        private bool kscReady;
        /// <summary>
        /// GUILayout.Window returns the dragged rectangle, and it is stored back so window
        /// positions persist between frames.
        /// </summary>
        private Rect appRect = new Rect(200, 120, 520, 300);
        private Rect palRect = new Rect(40, 120, 240, 100);

        public void UpdatePALMini(bool on) => PALMiniActive = on;

        public void UpdateGUIVessel()
        {
            UIPart = null;
            UpdatePALMini(RePlugin.activeVessel != null);
        }

        public void Update()
        {
            // Toggles only outside flight view. If the game state can't be read, the comparison is
            // not equal and the key still toggles.
            if (GameManager.Instance.Game.GlobalGameState?.GetGameState()?.GameState != GameState.FlightView && Keyboard.current[RePlugin.appKeyCode.Value].wasPressedThisFrame)
                appOpen = !appOpen;
        }

        public void OnGameStateChanged(GameStateChangedMessage message)
        {
            // A null message takes the else branch and hides the PAL window.
            if (message?.CurrentState == GameState.FlightView)
                appOpen = false;
            else
                UpdatePALMini(false);
        }

        // The space-centre setup turns the agencies panel on; it draws the campaign loaded now.
        public void ReKSC() => kscReady = true;

        public void SlowUpdate()
        {
            if (inspectTicks >= 0)
                inspectTicks--;
        }

        public void OnPartUnderMouseChanged(MessageCenterMessage message)
        {
            PartComponent part = (message as PartUnderMouseChanged)?.newPartUnderMouse?.SimObjectComponent;
            // Moving to a different part cancels any inspection count.
            if (part != UIPart)
                inspectTicks = -1;
            UIPart = part;
        }

        public void OnGUI()
        {
            // The two windows use distinct IDs, 5000 and 5001, so IMGUI keeps their state apart.
            if (appOpen)
                appRect = GUILayout.Window(5000, appRect, DrawApp, LocalizationManager.GetTranslation("KerbalLife/App/Title"));
            if (PALMiniActive && UIPart != null)
                palRect = GUILayout.Window(5001, palRect, DrawPALMini, LocalizationManager.GetTranslation("KerbalLife/App/PALMini"));
        }

        private void DrawApp(int id)
        {
            foreach (ReKerbal kerbal in RePlugin.Kerbals?.List ?? new List<ReKerbal>())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(kerbal.Name);
                // Status opens a colour tag without closing it.
                GUILayout.Label(kerbal.Status + "</color>");
                // Shows the kerbal's total damage across all keys, to one decimal.
                GUILayout.Label(LocalizationManager.GetTranslation("KerbalLife/App/Damage", kerbal.Damage.Values.Sum().ToString("0.#")));
                // Only pairs already holding records: KerPalsCollective.Get would create the rest.
                foreach (KerPals pals in RePlugin.KerPals.List.Where(p => p.Records.Count > 0 && (p.Kerbals.Item1 == kerbal || p.Kerbals.Item2 == kerbal)))
                {
                    // Takes whichever kerbal in the pair is not the current one.
                    ReKerbal pal = pals.Kerbals.Item1 == kerbal ? pals.Kerbals.Item2 : pals.Kerbals.Item1;
                    if (pal != null)
                        GUILayout.Label($"{pal.Name} {RePlugin.KerPals.GetPalStr((float)(RePlugin.KerPals.TryGetPals(kerbal.Name, pal.Name, null) / 100))}");
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Label(LocalizationManager.GetTranslation("KerbalLife/App/Agencies"));
            // The agency list stays empty until ReKSC has run.
            foreach (ReAgency agency in kscReady ? RePlugin.Agencies.List : new List<ReAgency>())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(agency.Name);
                GUILayout.Label(LocalizationManager.GetTranslation("KerbalLife/App/RocketScience", agency.RocketScienceTotal.ToString("0")));
                GUILayout.EndHorizontal();
            }
            // Lets the whole window be dragged.
            GUI.DragWindow();
        }

        private void DrawPALMini(int id)
        {
            // The part's title is used as a localization term.
            GUILayout.Label(LocalizationManager.GetTranslation(UIPart.PartData.Title));
            if (inspectTicks > 0)
                GUILayout.Label(LocalizationManager.GetTranslation("KerbalLife/App/Inspecting"));
            else if (inspectTicks == 0)
            {
                // Only an EVA kerbal starts an inspection; its state is its damage.
                VesselComponent vessel = UIPart.PartOwner?.SimulationObject?.Vessel;
                // Any part that isn't an EVA kerbal, or a kerbal the mod doesn't track, shows 0
                // damage and no rows.
                Dictionary<string, double> state = vessel?.IsKerbalEVA == true ? RePlugin.Kerbals?.Get(vessel.DisplayName)?.Damage : null;
                GUILayout.Label(LocalizationManager.GetTranslation("KerbalLife/App/Damage", (state?.Values.Sum() ?? 0).ToString("0.#")));
                foreach (KeyValuePair<string, double> record in state ?? new Dictionary<string, double>())
                    GUILayout.Label($"{record.Key}: {record.Value:0.#}");
            }
            GUI.DragWindow();
        }
    }
}
