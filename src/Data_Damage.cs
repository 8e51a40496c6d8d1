using System.Collections.Generic;
using KSP.Sim.Definitions;

namespace KSRe
{
    [System.Serializable]
    public class Data_Damage : ModuleData
    {
        // Science-bearing records such as "Propulsion_RCS", saved with the part.
        [KSPState]
        public Dictionary<string, double> records = new Dictionary<string, double>();
    }
}
