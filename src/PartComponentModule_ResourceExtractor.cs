/*
 * Simulates extraction each update while the toggle is on. It works out whether the vessel state
 * suits the extractor type, finds a ResMaps entry whose key begins with that type and whose value
 * matches the body or biome, draws power, and adds the resource. On any failing check it clears
 * resourceName, or sets it to ElectricCharge when power is short, which is what the behaviour
 * module shows as status.
 */
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.ResourceSystem;
using System.Linq;

namespace KSRe
{
	public class PartComponentModule_ResourceExtractor : PartComponentModule
	{
		private Data_ResourceExtractor dataResourceExtractor;
		public override System.Type PartBehaviourModuleType => typeof(Module_ResourceExtractor);

		public override void OnStart(double universalTime)
		{
			base.Part.RegisterModuleForUpdates(this);
			base.DataModules.TryGetByType(out dataResourceExtractor);
		}
		public override void OnShutdown() => base.Part.UnregisterModuleForUpdates(this);

		public override void OnUpdate(double universalTime, double deltaUniversalTime)
		{
			if (Part?.IsDestroyedOrBeingDestroyed ?? true)
				return;

			if (!dataResourceExtractor.toggleResourceExtractor.GetValue())
				return;

			// A null altitude makes the comparison false, so a missing owner counts as not below
			// sea level.
			bool belowSeaLevel = Part.PartOwner?.SimulationObject?.AltitudeFromSeaLevel < 0;

			double srfVel = (Part.PartOwner?.SimulationObject?.Vessel?.SrfSpeedMagnitude).GetValueOrDefault();

			var situation = Part.PartOwner?.SimulationObject?.Vessel?.VesselScienceRegionSituation.ResearchLocation;

			// Gas needs atmosphere above sea level, Liquid needs to be splashed below sea level,
			// and Solid needs to be landed and moving slower than 0.1.
			var validTypes = new System.Collections.Generic.Dictionary<string, bool>
			{
				{
					"Gas", (Part.PartOwner?.SimulationObject?.Vessel?.IsInAtmosphere).GetValueOrDefault() && !belowSeaLevel
				},
				{
					"Liquid", belowSeaLevel && situation.ScienceSituation == KSP.Game.Science.ScienceSitutation.Splashed
				},
				{
					"Solid", situation.ScienceSituation == KSP.Game.Science.ScienceSitutation.Landed && srfVel < 0.1
				}
			};
			// An extractor type other than Gas, Liquid or Solid can never extract.
			if(!validTypes.ContainsKey(dataResourceExtractor.extractorType))
			{
				dataResourceExtractor.resourceName = "";
				return;
			}

			if(!validTypes[dataResourceExtractor.extractorType])
			{
				dataResourceExtractor.resourceName = "";
				return;
			}

			// This returns only when no ResMaps key starts with the extractor type.
			if(ReUtil.Configs.ResMaps.Where(r => r.Key.StartsWith(dataResourceExtractor.extractorType)).All(r => !r.Key.StartsWith(dataResourceExtractor.extractorType)))
			{
				dataResourceExtractor.resourceName = "";
				return;
			}

			// Solid extractors match on the last underscore segment of the science region; the
			// others match on the celestial body name, or "-" without one.
			var situationSet = dataResourceExtractor.extractorType == "Solid" ? situation.ScienceRegion.Split('_').Last() : Part.PartCelestialBody?.Name ?? "-";
			if (ReUtil.Configs.ResMaps.Where(r => r.Key.StartsWith(dataResourceExtractor.extractorType)).All(r => !r.Value.Contains(situationSet) ))
			{
				dataResourceExtractor.resourceName = "";
				return;
			}

			// Extraction needs one unit of ElectricCharge per second of universe time.
			if(Part.PartOwner.ContainerGroup.RemoveResourceUnits(ReUtil.GetResID("ElectricCharge"), deltaUniversalTime) < deltaUniversalTime)
			{
				dataResourceExtractor.resourceName = "ElectricCharge";
				return;
			}

			// The first matching map entry wins, and the resource name is the last underscore
			// segment of its key.
			dataResourceExtractor.resourceName = ReUtil.Configs.ResMaps.Where(r => r.Key.StartsWith(dataResourceExtractor.extractorType)).Where(r => r.Value.Any(v => v.Contains(situationSet)) ).FirstOrDefault().Key.Split('_').Last();
			ResourceDefinitionID resourceID = ReUtil.GetResID(dataResourceExtractor.resourceName);

			if (dataResourceExtractor.extractorType != "Solid")
			{
				// Gas yield scales with static pressure and with one plus surface speed; rate
				// 0.001 at 1 atm and 9 m/s over 1 s gives 0.01 units. Liquid yields rate per
				// second, into the vessel's containers.
				Part.PartOwner.ContainerGroup.AddResourceUnits(resourceID, deltaUniversalTime * dataResourceExtractor.rate * (dataResourceExtractor.extractorType == "Gas" ? Part.StaticPressureAtm * (1 + (Part.PartOwner?.SimulationObject?.Vessel?.SrfSpeedMagnitude).GetValueOrDefault(1)) : 1));
			}
			else
			{
				// Solid output goes into this part's own container at rate per second.
				Part.PartResourceContainer.AddResourceUnits(resourceID, deltaUniversalTime * dataResourceExtractor.rate );
			}
		}
	}
}
