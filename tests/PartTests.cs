/*
 * Drives the mod's part modules through the test host: the resource extractor, the EVA suit's
 * helmet, jetpack and damage, jetpack thrust tied to main throttle, and the Kerbal Life app
 * window. Helpers build single-part vessels with set resource levels and return the part or its
 * data module, so each test can set situation, pressure or speed, trigger an action and advance
 * frames. The extractor tests read the status text, the chosen resource and stored units after a
 * run of 50 frames. The EVA tests read helmet visibility, scene bones, damage records, skin colour
 * and the lines GUI.Drawn collects, which the app window test also matches against the whole drawn
 * layout.
 */
using System.Linq;
using KSP.Game;
using KSP.Messages;
using KSP.Modules;
using KSP.OAB;
using KSP.Sim.Definitions;
using KSP.Sim.impl;
using SpaceWarp2.API.SaveGameManager;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using S = KSP.Game.Science.ScienceSitutation;

namespace KSRe.Tests
{
    public class PartTests
    {
        /// <summary>
        /// Resource names the tests look up by string through ReUtil.GetResID.
        /// </summary>
        const string EC = "ElectricCharge";
        /// <summary>
        /// The three output tanks every extractor part gets, one per extractor type; summing them
        /// measures output whichever resource was picked.
        /// </summary>
        static readonly string[] Outs = { "Hydrogen", "Methane", "Ablator" };

        /// <summary>
        /// Sets stored units with a capacity of 10, so stores above 10 are never set up here.
        /// </summary>
        static void Res(PartComponent p, string name, double stored)
            => p.PartResourceContainer.SetResource(ReUtil.GetResID(name), stored, 10);

        static double Units(PartComponent p, string name) => p.PartResourceContainer.GetResourceStoredUnits(ReUtil.GetResID(name));

        /// <summary>
        /// Builds a vessel holding one extractor part with rate 0.002, empty output tanks and the
        /// given charge, and returns the part and its data module for assertions.
        /// </summary>
        static (PartComponent p, Data_ResourceExtractor d) Extractor(string type, double ec)
        {
            var d = new Data_ResourceExtractor { extractorType = type, rate = 0.002 };
            PartComponent p = null;
            Host.Vessel("E", build: v =>
            {
                // The part is captured from inside the build callback; it is only assigned once
                // Host.Vessel runs the callback.
                p = v.AddPart(Host.Part("ext"), -1, new ModuleData[] { d }, typeof(Module_ResourceExtractor));
                foreach (var r in Outs)
                    Res(p, r, 0);
                Res(p, EC, ec);
            });
            return (p, d);
        }

        /// <summary>
        /// Builds an EVA vessel for a kerbal of the same name; helmet and jetpack bits share one
        /// amount.
        /// </summary>
        static PartComponent Eva(string name, double helmet = 10, double ec = 1, string body = "Kerbin")
        {
            PartComponent p = null;
            Host.Vessel(name, new[] { Host.Kerbal(name) }, v =>
            {
                p = v.AddPart(Host.Part("eva_kerbal"), -1, null, typeof(Module_DamageEVA));
                Res(p, "HelmetBits", helmet);
                Res(p, "JetpackBits", helmet);
                Res(p, EC, ec);
            }, true, body);
            return p;
        }

        /// <summary>
        /// Returns the helmet toggle property and whether the module shows it, so tests can flip
        /// the helmet and check that the toggle is offered at all.
        /// </summary>
        static ModuleProperty<bool> Helmet(PartComponent p, out bool shown)
        {
            p.DataModules.TryGetByType(out Data_DamageEVA d);
            var h = (ModuleProperty<bool>)d.Properties["PartModules/DamageEVA/ToggleHelmet"];
            shown = d.IsVisible(h);
            return h;
        }

        /// <summary>
        /// Reads the helmet bone's active flag in the scene, so this checks what is drawn rather
        /// than the module's setting.
        /// </summary>
        static bool HelmetOn(PartComponent p) => p.Behavior.vessel.transform.parent.Find("bone_kerbal_helmet").gameObject.activeSelf;

        [Fact]
        public void ResourceExtractorPart()
        {
            Host.NewCareer();
            var (p, d) = Extractor("Gas", 10);
            p.PartOwner.SimulationObject.Vessel.IsInAtmosphere = true;
            p.StaticPressureAtm = 1;
            // TriggerAction returns whether the action was handled; enabling must succeed at 1 atm
            // inside an atmosphere.
            Assert.True(p.Behavior.TriggerAction("PartModules/ResourceIntake/EnableIntake"));
            Host.Frames(50);
            Assert.Equal("Extracting Resource/DisplayName/Hydrogen", d.statusTxt.GetValue());
            Assert.Equal(0.002, Units(p, "Hydrogen"), 6);
            // One unit of charge is spent for the second of extraction: 10 falls to 9.
            Assert.Equal(9, Units(p, EC), 5);
            p.Behavior.TriggerAction("PartModules/ResourceIntake/ToggleIntake");
            Host.Frames(5);
            Assert.Equal("Command/ControlStatus/Disabled", d.statusTxt.GetValue());
            // The hydrogen count is unchanged after toggling off, so nothing was extracted during
            // the extra frames.
            Assert.Equal(0.002, Units(p, "Hydrogen"), 6);
            Assert.Equal(new[] { "Resource Extractor: ", "  - Resource/DisplayName/Hydrogen" }, PartInfoPanel.Describe(d, null));
        }

        // One second; gas scales with pressure and 1 + surface speed.
        [Theory]
        [InlineData("Gas", S.Atmosphere, 0.5, 9, 10, "Hydrogen", 0.01)]
        [InlineData("Gas", S.LowOrbit, 0, 0, 10, "", 0)]
        [InlineData("Liquid", S.Splashed, 1, 9, 10, "Methane", 0.002)]
        [InlineData("Solid", S.Landed, 1, 0, 10, "Ablator", 0.002)]
        [InlineData("Solid", S.Landed, 1, 1, 10, "", 0)]
        [InlineData("Gas", S.Atmosphere, 1, 9, 0, EC, 0)]
        public void ExtractsBySituation(string type, S sit, double atm, double speed, double ec, string res, double got)
        {
            Host.NewCareer();
            var (p, d) = Extractor(type, ec);
            var v = p.PartOwner.SimulationObject.Vessel;
            v.SetSituation(sit, "Kerbin_Highlands");
            // Only the Atmosphere case counts as in atmosphere, and only Splashed sits below sea
            // level.
            v.IsInAtmosphere = sit == S.Atmosphere;
            v.SimulationObject.AltitudeFromSeaLevel = sit == S.Splashed ? -5 : 10;
            v.SrfSpeedMagnitude = speed;
            p.StaticPressureAtm = atm;
            p.Behavior.TriggerAction("PartModules/ResourceIntake/ToggleIntake");
            // For gas, 0.002 x 0.5 atm x (1 + 9 speed) gives 0.01 hydrogen; liquid and solid keep
            // the base 0.002, and a landed solid extractor moving at speed 1 gets nothing.
            Host.Frames(50);
            // With no charge the chosen resource name reads as ElectricCharge; in orbit it stays
            // empty.
            Assert.Equal(res, d.resourceName);
            Assert.Equal(got, Outs.Sum(r => Units(p, r)), 6);
            // One unit of charge is spent only when something was extracted; otherwise charge is
            // untouched.
            Assert.Equal(got > 0 ? ec - 1 : ec, Units(p, EC), 5);
        }

        [Fact]
        public void EvaKerbalPart()
        {
            Host.NewCareer();
            // Bob has only 5 helmet and jetpack bits, against Val's default 10.
            var bp = Eva("Bob", helmet: 5);
            var p = Eva("Val", ec: 0.1);
            var h = Helmet(p, out var shown);
            // Hovering Val's part is what makes the panel draw the PAL line checked below.
            Host.Game.Messages.Publish(new PartUnderMouseChanged { newPartUnderMouse = p.Behavior });
            Host.Frames(10);
            Assert.True(shown && HelmetOn(p));
            Helmet(bp, out shown); // short of Helmet/JetpackBits: no toggle, helmet off, jetpack hidden
            // With too few bits the toggle is hidden, the helmet bone is off and the jetpack bone
            // is inactive, and Bob takes exposure damage.
            Assert.False(shown || HelmetOn(bp) || bp.Behavior.vessel.transform.parent.Find("bone_kerbal_eva_ach").gameObject.activeSelf);
            Assert.True(RePlugin.Kerbals.Get("Bob").Damage.ContainsKey("Medicine_SpaceExposure"));
            Assert.Contains("[PAL 5000]", GUI.Drawn);
            // Val starts with 0.1 charge, so 0.04 is used over these ten frames with the helmet
            // on.
            Assert.Equal(0.06, Units(p, EC), 4);

            // With the helmet off for 50 frames, Val's exposure reaches 5 and the PAL line is no
            // longer drawn.
            h.SetValue(false);
            Host.Frames(50);
            var k = RePlugin.Kerbals.Get("Val");
            Assert.Equal(5, k.Damage["Medicine_SpaceExposure"], 4);
            Assert.DoesNotContain("[PAL 5000]", GUI.Drawn);

            h.SetValue(true);
            Host.Frames(60);
            Assert.True(KSP.VarietyUtils.TryGetKerbalSkinColor(p.Behavior.vessel.transform.parent.gameObject, out var c));
            // Only the blue channel is compared, to three places, between the skin colour and the
            // kerbal's damage colour.
            Assert.Equal(k.GetDamageColor().b, c.b, 3);
        }

        [Theory]
        [InlineData("Laythe", 0.07, false)]
        [InlineData("Kerbin", 0.0617, true)]
        [InlineData("Duna", 1, true)]
        public void HelmetOffHurtsOutsideBreathableAir(string body, double atm, bool hurt)
        {
            Host.NewCareer();
            var p = Eva("Val", body: body);
            p.StaticPressureAtm = atm;
            Helmet(p, out _).SetValue(false);
            Host.Frames(10);
            // Laythe at 0.07 atm does no harm, while Kerbin at the lower 0.0617 does and Duna
            // hurts even at 1 atm, so both the body and the pressure count.
            Assert.Equal(hurt, RePlugin.Kerbals.Get("Val").Damage.ContainsKey("Medicine_SpaceExposure"));
            // A hurt notification must be posted exactly when damage is recorded.
            Assert.Equal(hurt, Host.Game.Notifications.Processed.Any(n => n.FirstLine.LocKey.EndsWith("Hurt")));
        }

        [Fact]
        public void JetpackFollowsMainThrottle()
        {
            Host.NewCareer();
            var v = Host.Vessel("Val", build: v => v.AddPart(Host.Part("eva_kerbal"), -1, null, typeof(PartComponentModule_Kerbal)), eva: true);
            v.flightCtrlState.mainThrottle = 0.456f;
            v.SimulationObject.PartOwner.Parts.First().DataModules.TryGetByType(out Data_Kerbal k);
            // With the setting off the jetpack stays at full thrust whatever the throttle.
            Host.Frames(1); // the setting is off
            Assert.Equal(100f, k.JetpackThrustForcePercentage.GetValue());
            RePlugin.jetPackMainThrot.Value = true;
            Host.Frames(1);
            // Throttle 0.456 is shown as 46 percent once the setting is on.
            Assert.Equal(46f, k.JetpackThrustForcePercentage.GetValue());
        }

        [Fact]
        public void AppWindow()
        {
            Host.NewCareer();
            var v = Host.Vessel("X", new[] { Host.Kerbal("Val"), Host.Kerbal("Bob") });
            Host.Game.TravelLogManager.OnVesselLaunched(v);
            Host.Game.UniverseModel.TimeScale = 3600;
            // 120 frames at 3600x give Val enough time aboard to build more than 0.1 damage.
            Host.Frames(120);
            // The G key opens the window only out of flight, so the state is set to the launch pad
            // first.
            Host.Game.GlobalGameState.SetGameState(GameState.LaunchPad);
            Host.Game.Messages.Publish(new VesselChangedMessage());
            Host.Game.Messages.Publish(new PartUnderMouseChanged { newPartUnderMouse = v.SimulationObject.PartOwner.Parts.First().Behavior });
            Keyboard.current.Press(Key.G);
            Host.Frames(1);

            // Val's total damage is formatted with one optional decimal, matching the window's
            // Damage field.
            var dmg = RePlugin.Kerbals.Get("Val").Damage.Values.Sum();
            Assert.True(dmg > 0.1);
            // c matches any six-character colour tag; pal matches a colour tag around a one-digit
            // level and its rank words.
            const string c = @"<color=#\w{6}>", pal = c + @"Level \d [\w ]+</color>";
            Assert.Matches($@"^\[Kerbal Life]
  Val \| {c}CAPTAIN</color> \| Damage {dmg:0.#} \| Bob {pal}
  Bob \| {c}CREW</color> \| Damage 0 \| Val {pal}
  Agencies
  Kerbal Space Program \| 10 rocket science
(  [\w ]+ \| 0 rocket science\n){{2}}\[PAL 5000]
  pod_1v_conical$", string.Join("\n", GUI.Drawn));
            // A new campaign's agencies are drawn; the key does nothing in flight.
            ModSaves.NewGame();
            Host.Frames(1);
            Assert.Contains("  Kerbal Space Program | 0 rocket science", GUI.Drawn);
            Host.Game.Messages.Publish(new GameLoadFinishedMessage());
            Host.Game.GlobalGameState.SetGameState(GameState.FlightView);
            // In flight view the same key press must not open the window.
            Keyboard.current.Press(Key.G);
            Host.Frames(1);
            Assert.DoesNotContain("[Kerbal Life]", GUI.Drawn);
        }
    }
}
