/*
 * Runs per update for an EVA part whose vessel is the active one, but only while the GUI's PALMini
 * is active. It drains 0.2 ElectricCharge per second of universe time and switches PALMini off
 * when less than 0.19 per second can be removed. At start it draws a per-part Modifier that the
 * behaviour module uses to offset its slow updates.
 */
using KSP.Sim;
using KSP.Sim.impl;

namespace KSRe
{
    public class PartComponentModule_DamageEVA : PartComponentModule
    {
        private Data_DamageEVA dataDamageEVA;
        internal double Modifier { get; private set; }
        public override System.Type PartBehaviourModuleType => typeof(Module_DamageEVA);

        public override void OnStart(double universalTime)
        {
            base.Part.RegisterModuleForUpdates(this);
            base.DataModules.TryGetByType(out dataDamageEVA);

            // Seeding from the part Guid's hash makes the same part always get the same Modifier
            // value, which lies between 0 and 1.
            UnityEngine.Random.InitState(Part.Guid.GetHashCode());
            Modifier = UnityEngine.Random.value;
        }
        public override void OnShutdown() => base.Part.UnregisterModuleForUpdates(this);

        public override void OnUpdate(double universalTime, double deltaUniversalTime)
        {
            if (Part?.IsDestroyedOrBeingDestroyed ?? true)
                return;

            if (!RePlugin.gui.PALMiniActive)
                return;

            if (Game.ViewController?.GetActiveVehicle()?.GetSimVessel()?.Guid == null || Part?.PartOwner?.Guid == null)
                return;

            if (Game.ViewController.GetActiveVehicle().GetSimVessel().Guid != Part.PartOwner.Guid)
                return;

            // For a 1 s step, 0.2 units are requested; a return below 0.19 turns PALMini off.
            if (Part.PartOwner.ContainerGroup.RemoveResourceUnits(ReUtil.GetResID("ElectricCharge"), deltaUniversalTime * 0.2) < deltaUniversalTime * 0.19)
                RePlugin.gui.UpdatePALMini(false);
        }
    }
}
