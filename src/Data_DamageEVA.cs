/*
 * Serializable module data whose ModuleType override links it to Module_DamageEVA.
 */
using KSP.Sim.Definitions;

namespace KSRe
{
    [System.Serializable]
    public class Data_DamageEVA : ModuleData
    {
        public override System.Type ModuleType => typeof(Module_DamageEVA);
    }
}
