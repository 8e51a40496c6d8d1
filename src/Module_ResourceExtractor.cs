/*
 * Flight behaviour of a resource extractor part. It registers enable, disable and toggle actions
 * for the shared on/off property, which the component module reads to decide whether to extract.
 * Each frame in flight it turns the resourceName written by the component module into localized
 * status text.
 */
using KSP.Sim.Definitions;
using I2.Loc;
using UnityEngine;

namespace KSRe
{
	[DisallowMultipleComponent]
	public class Module_ResourceExtractor : PartBehaviourModule
	{
		[SerializeField]
		protected Data_ResourceExtractor dataResourceExtractor;

		public override System.Type PartComponentModuleType => typeof(PartComponentModule_ResourceExtractor);

		protected override void AddDataModules() => DataModules.TryAddUnique(dataResourceExtractor, ref dataResourceExtractor);

		protected override void OnInitialize()
		{
			// The status line is shown only in flight, as OnModuleUpdate writes it only there.
			dataResourceExtractor.SetVisible(dataResourceExtractor.statusTxt, PartBackingMode == PartBackingModes.Flight);

			AddActionGroupAction(EnableExtractor, KSP.Sim.KSPActionGroup.None, LocalizationManager.GetTranslation("PartModules/ResourceIntake/EnableIntake"));
			AddActionGroupAction(DisableExtractor, KSP.Sim.KSPActionGroup.None, LocalizationManager.GetTranslation("PartModules/ResourceIntake/DisableIntake"));
			AddActionGroupAction(ToggleExtractor, KSP.Sim.KSPActionGroup.None, LocalizationManager.GetTranslation("PartModules/ResourceIntake/ToggleIntake"), dataResourceExtractor.toggleResourceExtractor);
		}
		protected override void OnModuleUpdate(float deltaTime)
		{
			if (PartBackingMode != PartBackingModes.Flight)
				return;

			if (dataResourceExtractor.toggleResourceExtractor.GetValue())
			{
				// A real resource name reports extraction of that resource. An empty name means
				// nothing can be extracted here, so the generic Resource name is used.
				// ElectricCharge means the power draw was short, so ElectricCharge is reported as
				// the missing resource.
				if (dataResourceExtractor.resourceName != "" && dataResourceExtractor.resourceName != "ElectricCharge")
				{
					dataResourceExtractor.statusTxt.SetValue(LocalizationManager.GetTranslation("PartModules/ResourceExtractor/Extracting", new object[] { LocalizationManager.GetTranslation(Game.ResourceDefinitionDatabase.GetDefinitionData(ReUtil.GetResID(dataResourceExtractor.resourceName)).displayNameKey) }));
				}
				else
				{
					dataResourceExtractor.statusTxt.SetValue(LocalizationManager.GetTranslation("PartModules/ResourceIntake/NoResourceAvailable", new object[] { dataResourceExtractor.resourceName == "" ? LocalizationManager.GetTranslation("Resource/DisplayName/Resource") : LocalizationManager.GetTranslation(Game.ResourceDefinitionDatabase.GetDefinitionData(ReUtil.GetResID(dataResourceExtractor.resourceName)).displayNameKey) }));
				}
			}
			else
			{
				dataResourceExtractor.statusTxt.SetValue(LocalizationManager.GetTranslation("Command/ControlStatus/Disabled"));
			}
		}
		private void EnableExtractor() => dataResourceExtractor.toggleResourceExtractor.SetValue(true);
		private void DisableExtractor() => dataResourceExtractor.toggleResourceExtractor.SetValue(false);
		private void ToggleExtractor(bool newState) => dataResourceExtractor.toggleResourceExtractor.SetValue(newState);
	}
}
