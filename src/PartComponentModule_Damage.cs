/*
 * Part component module that, once started, finds the part's Data_Damage among its data modules
 * and exposes it through DataDmg; the engine and crewed subclasses add no behaviour of their own
 * and only give distinct types.
 */
using KSP.Sim.impl;

namespace KSRe
{
    public class PartComponentModule_Damage : PartComponentModule
    {
        private Data_Damage dataDmg;
        public Data_Damage DataDmg => dataDmg;

        /// <summary>
        /// DataDmg reads whatever this lookup stored, so it is unset before OnStart runs.
        /// </summary>
        public override void OnStart(double universalTime) => base.DataModules.TryGetByType(out dataDmg);
    }

    public class PartComponentModule_DamageEngine : PartComponentModule_Damage { }

    public class PartComponentModule_DamageCrewed : PartComponentModule_Damage { }
}
