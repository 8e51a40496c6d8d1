/*
 * Holds the extractor part's data: an on/off toggle saved and copied to symmetric parts, a runtime
 * status string and resource name that are not saved, and the extractor type and rate from the
 * part definition. The component module writes resourceName each update, the behaviour module
 * turns it into statusTxt, and the part info lists the resources the type can yield.
 */
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.Definitions;
using KSRe;
using KSP.Sim.ResourceSystem;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using I2.Loc;
using UnityEngine;

namespace KSRe
{
	[System.Serializable]
	public class Data_ResourceExtractor : ModuleData
	{
		public override System.Type ModuleType => typeof(Module_ResourceExtractor);

		[LocalizedField("PartModules/ResourceExtractor/Name")]
		[PAMDisplayControl(SortIndex = 1)]
		[KSPState(CopyToSymmetrySet = true)]
		[HideInInspector]
		public ModuleProperty<bool> toggleResourceExtractor = new(false);

		[LocalizedField("PartModules/ResourceIntake/Status")]
		[PAMDisplayControl(SortIndex = 3)]
		[JsonIgnore]
		[HideInInspector]
		public ModuleProperty<string> statusTxt = new("", true);
		[JsonIgnore]
		public string resourceName = "";
		[KSPDefinition]
		public string extractorType = "-";
		[KSPDefinition]
		public double rate = 0.001;

		public string GetEmptyOABStat(OABPartData.OABSituationStats OABSituationStats) => string.Empty;

		public List<OABPartData.PartInfoModuleSubEntry> GetResourceList(OABPartData.OABSituationStats OABSituationStats)
		{
			// Each ResMaps key starting with the type plus an underscore adds the translated
			// display name of its second underscore segment, so key Solid_Name with type Solid
			// lists Name.
			return ReUtil.Configs.ResMaps.Keys.Where(r => r.StartsWith(extractorType + "_")).Select(r =>
			{
				return new OABPartData.PartInfoModuleSubEntry(LocalizationManager.GetTranslation(Game.ResourceDefinitionDatabase.GetDefinitionData(ReUtil.GetResID(r.Split('_')[1])).displayNameKey));
			}).ToList();
		}

		protected override void RegisterPartInfoEntries() => AddPartInfoEntry("PartModules/ResourceExtractor/Name", GetEmptyOABStat, GetResourceList);
	}
}
