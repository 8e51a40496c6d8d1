// Plain stand-in for the game's science side (KSP.Game.Science), written from the mod's calls plus the few host
// helpers the example and tests need; not the game's real code.
using System.Collections.Generic;
using System.Linq;
using KSP.Messages;
using KSP.Sim.impl;

namespace KSP.Game.Science
{
    public enum ScienceSitutation { None, Landed, Splashed, Atmosphere, LowOrbit }

    public enum ScienceReportType { DataType, SampleType }

    public class ResearchLocation
    {
        public string BodyName { get; set; }
        public ScienceSitutation ScienceSituation { get; set; }
        public string ScienceRegion { get; set; }
    }

    public class VesselScienceRegionSituation
    {
        public ResearchLocation ResearchLocation { get; set; }
        public float SituationScalar { get; set; }
    }

    public class CompletedResearchReport
    {
        public CompletedResearchReport(string researchReportKey, ScienceReportType researchReportType, float finalScienceValue,
            string researchLocationId, string experimentId)
        {
            ResearchReportKey = researchReportKey;
            ResearchReportType = researchReportType;
            FinalScienceValue = finalScienceValue;
            ResearchLocationID = researchLocationId;
            ExperimentID = experimentId;
        }

        public string ResearchReportKey { get; }
        public ScienceReportType ResearchReportType { get; }
        public float FinalScienceValue { get; }
        public string ResearchLocationID { get; }
        public string ExperimentID { get; }
    }

    public class TechNodeData
    {
        public TechNodeData(string id, int requiredSciencePoints)
        {
            ID = id;
            RequiredSciencePoints = requiredSciencePoints;
        }

        public string ID { get; }
        public int RequiredSciencePoints { get; }
    }

    public class TechNodeDataStore
    {
        private readonly List<TechNodeData> _nodes = new List<TechNodeData>();

        public bool TryGetTechNodeDataCollection(out IEnumerable<TechNodeData> techNodeDataCollection)
        {
            techNodeDataCollection = _nodes.ToList();
            return true;
        }

        // Host: a node of the tech tree (replaces a node of the same ID).
        public void AddTechNodeData(TechNodeData node)
        {
            _nodes.RemoveAll(n => n.ID == node.ID);
            _nodes.Add(node);
        }
    }

    public class CelestialBodyScienceRegionsData { }

    public class ScienceRegionsDataProvider
    {
        private readonly Dictionary<string, CelestialBodyScienceRegionsData> _cbToScienceRegions =
            new Dictionary<string, CelestialBodyScienceRegionsData>();
    }

    public class ScienceManager
    {
        private readonly GameInstance _game;
        private readonly HashSet<string> _unlockedNodes = new HashSet<string>();
        private readonly List<CompletedResearchReport> _submittedReports = new List<CompletedResearchReport>();

        public ScienceManager(GameInstance game) { _game = game; }

        public TechNodeDataStore TechNodeDataStore { get; } = new TechNodeDataStore();
        public ScienceRegionsDataProvider ScienceRegionsDataProvider { get; } = new ScienceRegionsDataProvider();

        public bool IsNodeUnlocked(string nodeId) => _unlockedNodes.Contains(nodeId);

        public List<CompletedResearchReport> GetSubmittedResearchReports() => _submittedReports.ToList();

        // Host.
        public void UnlockNode(string nodeId) => _unlockedNodes.Add(nodeId);

        // Host: the report is scored and kept, then announced.
        public void SubmitResearchReport(CompletedResearchReport report)
        {
            _submittedReports.Add(report);
            _game.Messages.Publish(new ResearchReportScoredMessage { ResearchReportKey = report.ResearchReportKey });
        }

        // Host: a vessel's science situation changes (body from its mainBody); announced only when something changed.
        public void SetVesselScienceSituation(VesselComponent vessel, ScienceSitutation situation, string region, float scalar = 1f)
        {
            var old = vessel.VesselScienceRegionSituation ?? new VesselScienceRegionSituation();
            var oldLocation = old.ResearchLocation;
            vessel.SetSituation(situation, region, scalar);
            var now = vessel.VesselScienceRegionSituation;
            if (oldLocation != null && oldLocation.BodyName == now.ResearchLocation.BodyName &&
                oldLocation.ScienceSituation == situation && oldLocation.ScienceRegion == region)
                return;
            _game.Messages.Publish(new VesselScienceSituationChangedMessage { Vessel = vessel, OldSituation = old, NewSituation = now });
        }
    }
}
