/*
 * Drives a kerbal's EVA part. The helmet toggle shows or hides helmet meshes, and while the helmet
 * is off outside thick Kerbin or Laythe air, the kerbal found under the vessel's display name
 * takes space exposure damage every physics step. About once a second, a slower update tints the
 * kerbal's skin by its damage and re-arms the GUI inspect counter. At start, the helmet and
 * jetpack are removed when their resources are not full.
 */
using KSP.Sim.Definitions;
using KSP.Sim.impl;
using KSP.Sim.ResourceSystem;
using KSP.UI.Binding;
using UnityEngine;

namespace KSRe
{
    [DisallowMultipleComponent]
    public class Module_DamageEVA : PartBehaviourModule
    {
        [SerializeField]
        protected Data_DamageEVA dataDamageEVA;

        protected ModuleProperty<bool> toggleHelmet;

        public override System.Type PartComponentModuleType => typeof(PartComponentModule_DamageEVA);

        /// <summary>
        /// Universe time of the last slow update; the slow update is passed the universe-time gap
        /// since then, not the summed frame time.
        /// </summary>
        private double lastSlowUpdateUT;
        private float updateDeltaT;

        public virtual PartComponentModule_DamageEVA CompModuleDmg => ComponentModule as PartComponentModule_DamageEVA;

        protected override void AddDataModules() => DataModules.TryAddUnique(dataDamageEVA, ref dataDamageEVA);

        protected override void OnInitialize()
        {
            lastSlowUpdateUT = Game.UniverseModel.UniverseTime;
            // Starts the frame-time accumulator at the component module's per-part random
            // Modifier, so EVA parts do not all reach their slow update on the same frame; with
            // Modifier 0.4 the first one comes after about 0.6 s.
            updateDeltaT = (float)(CompModuleDmg?.Modifier);

            toggleHelmet = new(true);
            toggleHelmet.ContextKey = "PartModules/DamageEVA/ToggleHelmet";
            dataDamageEVA.AddProperty(toggleHelmet.ContextKey, toggleHelmet);
            dataDamageEVA.SetSortIndex(toggleHelmet, 3);
            toggleHelmet.OnChangedValue += OnToggleHelmet;
        }
        protected override void OnStart()
        {
            ResourceDefinitionID helmetRes = ReUtil.GetResID("HelmetBits");
            ResourceDefinitionID jetpackRes = ReUtil.GetResID("JetpackBits");
            // The helmet toggle is offered only while the helmet resource is at full capacity.
            dataDamageEVA.SetVisible(toggleHelmet, part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceStoredUnits(helmetRes) == part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceCapacityUnits(helmetRes));

            // After the delay, a jetpack resource below capacity hides the jetpack mesh, and a
            // helmet resource below capacity sets the helmet toggle off.
            StartCoroutine(CallbackUtil.DelayedCallback(5, () =>
            {
                if (part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceStoredUnits(jetpackRes) != part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceCapacityUnits(jetpackRes))
                {
                    OnToggleJetpack(false);
                }

                if (part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceStoredUnits(helmetRes) != part.SimObjectComponent.PartOwner.ContainerGroup.GetResourceCapacityUnits(helmetRes))
                {
                    toggleHelmet.SetValue(false);
                }
            }));
        }
        protected override void OnShutdown()
        {
            if (toggleHelmet != null)
            {
                toggleHelmet.OnChangedValue -= OnToggleHelmet;
            }
        }
        protected override void OnModuleUpdate(float deltaTime)
        {
            updateDeltaT += deltaTime;
            // Runs the slow update once more than one second of frame time has built up, then
            // resets the counter.
            if(updateDeltaT > 1)
            {
                OnModuleSlowUpdate(Game.UniverseModel.UniverseTime - lastSlowUpdateUT);
                lastSlowUpdateUT = Game.UniverseModel.UniverseTime;
                updateDeltaT = 0;
            }
        }
        protected override void OnModuleFixedUpdate(float fixedDeltaTime)
        {
            if (part?.IsSimObjectDestroyed() ?? true)
                return;

            if (toggleHelmet.GetValue())
                return;

            // Air on Kerbin or Laythe above 0.0617 atm counts as breathable, so no damage is dealt
            // there.
            if (part.SimObjectComponent.PartCelestialBody.Name == "Kerbin" || part.SimObjectComponent.PartCelestialBody.Name == "Laythe")
            {
                if (part.staticPressureAtm > 0.0617)
                    return;
            }

            // Damage grows at 5 per second of physics time; a 0.02 s step adds 0.1.
            RePlugin.Kerbals.Get(part.SimObjectComponent.PartOwner.SimulationObject.Vessel.DisplayName).AddDamage("Medicine_SpaceExposure", fixedDeltaTime * 5, false);
        }
        protected virtual void OnModuleSlowUpdate(double deltaT)
        {
            // Resets the GUI's inspectTicks to 7 only when this part is the one shown in the GUI
            // and the counter is at -1.
            if(RePlugin.gui.UIPart?.Guid == part.SimObjectComponent.Guid)
            {
                if (RePlugin.gui.inspectTicks == -1)
                    RePlugin.gui.inspectTicks = 7;
            }

            // Without a kerbal record under the vessel's display name there is no damage colour to
            // apply.
            if (RePlugin.Kerbals.Get(part.SimObjectComponent.PartOwner.SimulationObject.Vessel.DisplayName) == null)
                return;

            KSP.VarietyUtils.ApplyKerbalSkinColor(part.vessel.transform.parent.gameObject, RePlugin.Kerbals.Get(part.SimObjectComponent.PartOwner.SimulationObject.Vessel.DisplayName).GetDamageColor());
        }

        protected void OnToggleHelmet(bool toggleOn)
        {
            // Shows or hides the helmet bone and the suit hardware mesh under the vessel's parent
            // transform.
            part.vessel.transform.parent.FindChildRecursive("bone_kerbal_helmet").gameObject.SetActive(toggleOn);
            part.vessel.transform.parent.FindChildRecursive("mesh_spacesuit_01_hardware").gameObject.SetActive(toggleOn);

            if (toggleOn)
                return;

            // Removing the helmet in breathable air stays silent; anywhere else it pushes a Hurt
            // notification.
            if (part.SimObjectComponent.PartCelestialBody.Name == "Kerbin" || part.SimObjectComponent.PartCelestialBody.Name == "Laythe")
            {
                if (part.staticPressureAtm > 0.0617)
                    return;
            }

            ReUtil.PushNotify(part.SimObjectComponent.PartOwner.SimulationObject.Vessel.DisplayName, "Hurt", KSP.Game.NotificationImportance.Low);
        }
        protected void OnToggleJetpack(bool toggleOn)
            => part.vessel.transform.parent.FindChildRecursive("bone_kerbal_eva_ach").gameObject.SetActive(toggleOn);
    }
}
