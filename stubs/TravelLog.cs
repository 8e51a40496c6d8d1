// Plain stand-in for the game's travel log (KSP.Game), written from the mod's calls and Harmony patches plus the
// handlers the host calls as the game would; not the game's real code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Utilities;

namespace KSP.Game
{
    public enum FlightReportStyle { Simple, Text }

    public class TravelEventFlightReportData
    {
        /// <summary>
        /// The style argument is dropped in this stub, which keeps only the template, whereas the
        /// game's report data also keeps the style it is given.
        /// </summary>
        public TravelEventFlightReportData(FlightReportStyle style, string messageTemplate)
        {
            MessageTemplate = messageTemplate;
        }

        public string MessageTemplate { get; }
    }

    public class TravelEventDefinition
    {
        public TravelEventDefinition(string eventKey, TravelEventFlightReportData reportData)
        {
            EventKey = eventKey;
            ReportData = reportData;
        }

        public string EventKey { get; }
        public TravelEventFlightReportData ReportData { get; }
    }

    public class TravelObjectEvent
    {
        public TravelObjectEvent(string eventKey, double ut, string[] flightReportArgs, params IGGuid[] travelObjectIds)
        {
            EventKey = eventKey;
            UT = ut;
            FlightReportArgs = flightReportArgs;
            TravelObjectIds = travelObjectIds.ToList();
        }

        public string EventKey { get; }
        public double UT { get; }
        public string[] FlightReportArgs { get; }
        public List<IGGuid> TravelObjectIds { get; }
    }

    public class TravelSimObjectFirst
    {
        public string ObjectKey { get; set; }
        public double UT { get; set; }
        public IGGuid TravelObjectId { get; set; }
    }

    // Firsts per body (launch, landing, SOI, walk) and per science region; each Add is true only the first time.
    public class TravelFirsts
    {
        public DictionaryValueList<string, TravelSimObjectFirst> CBLaunched { get; } = new DictionaryValueList<string, TravelSimObjectFirst>();
        public DictionaryValueList<string, TravelSimObjectFirst> CBLanded { get; } = new DictionaryValueList<string, TravelSimObjectFirst>();
        public DictionaryValueList<string, TravelSimObjectFirst> SOIReached { get; } = new DictionaryValueList<string, TravelSimObjectFirst>();
        public DictionaryValueList<string, TravelSimObjectFirst> WalkedOn { get; } = new DictionaryValueList<string, TravelSimObjectFirst>();
        public DictionaryValueList<string, TravelSimObjectFirst> DiscoverablesReached { get; } = new DictionaryValueList<string, TravelSimObjectFirst>();

        public bool AddCBLaunched(VesselComponent vessel, double ut) => TryAdd(CBLaunched, vessel?.mainBody?.Name, vessel, ut);

        public bool AddCBLanded(VesselComponent vessel, double ut) => TryAdd(CBLanded, vessel?.mainBody?.Name, vessel, ut);

        public bool AddSOIReached(VesselComponent vessel, double ut) => TryAdd(SOIReached, vessel?.mainBody?.Name, vessel, ut);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddDiscoverableReached(VesselComponent vessel, double ut, string bodyName, string regionId)
            => TryAdd(DiscoverablesReached, regionId, vessel, ut);

        private static bool TryAdd(DictionaryValueList<string, TravelSimObjectFirst> table, string key, VesselComponent vessel, double ut)
        {
            if (vessel == null || string.IsNullOrEmpty(key) || table.ContainsKey(key))
                return false;
            table.Add(key, new TravelSimObjectFirst { ObjectKey = key, UT = ut, TravelObjectId = vessel.GlobalId });
            return true;
        }
    }

    public class TravelLogManager
    {
        private readonly GameInstance _game;
        private readonly Dictionary<string, TravelEventDefinition> _eventDefinitions = new Dictionary<string, TravelEventDefinition>();
        private readonly List<TravelObjectEvent> _objectEvents = new List<TravelObjectEvent>();
        private TravelEventDefinition _eventVesselLaunched;
        private TravelEventDefinition _eventVesselLanded;
        private TravelEventDefinition _eventVesselSOIEntered;
        private TravelEventDefinition _eventVesselDestroyed;
        private TravelEventDefinition _eventVesselRecovered;
        private TravelFirsts _firsts = new TravelFirsts();

        public TravelLogManager(GameInstance game)
        {
            _game = game;
            game.Messages.PersistentSubscribe<VesselScienceSituationChangedMessage>(OnVesselScienceSituationChanged);
        }

        // The stock definitions, then any others added through TryAddEventDefinition.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildEventDefinitionsList()
        {
            _eventDefinitions.Clear();
            _eventVesselLaunched = Stock("vesselLaunched", "Flight/FlightReport/Log/VesselLaunched");
            _eventVesselLanded = Stock("vesselLanded", "Flight/FlightReport/Log/VesselLanded");
            _eventVesselSOIEntered = Stock("vesselSOIEntered", "Flight/FlightReport/Log/VesselSOIEntered");
            _eventVesselDestroyed = Stock("vesselDestroyed", "Flight/FlightReport/Log/VesselDestroyed");
            _eventVesselRecovered = Stock("vesselRecovered", "Flight/FlightReport/Log/VesselRecovered");
        }

        private TravelEventDefinition Stock(string key, string template)
        {
            var definition = new TravelEventDefinition(key, new TravelEventFlightReportData(FlightReportStyle.Simple, template));
            TryAddEventDefinition(definition);
            return definition;
        }

        public bool TryAddEventDefinition(TravelEventDefinition definition)
        {
            if (definition == null || _eventDefinitions.ContainsKey(definition.EventKey))
                return false;
            _eventDefinitions.Add(definition.EventKey, definition);
            return true;
        }

        internal bool TryGetEventDefinition(string eventKey, out TravelEventDefinition definition)
            => _eventDefinitions.TryGetValue(eventKey, out definition);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void AddVesselEvent(VesselComponent vessel, double ut, TravelEventDefinition eventDef, string[] flightReportArgs)
        {
            if (vessel == null || eventDef == null || !_eventDefinitions.ContainsKey(eventDef.EventKey))
                return;
            var travelEvent = new TravelObjectEvent(eventDef.EventKey, ut, (string[])(flightReportArgs ?? new string[0]).Clone(), vessel.GlobalId);
            _objectEvents.Add(travelEvent);
            _game.Messages.Publish(new TravelLogEventAdded { Event = travelEvent });
        }

        public List<TravelObjectEvent> GetVesselTravelEvents(VesselComponent vessel)
            => vessel == null ? new List<TravelObjectEvent>() : _objectEvents.Where(e => e.TravelObjectIds.Contains(vessel.GlobalId)).OrderBy(e => e.UT).ToList();

        // The game's handlers, called by the host as the game would (after a campaign started): log first, then
        // record the body's first.
        public void OnVesselLaunched(VesselComponent vessel) => LogVesselEvent(vessel, _eventVesselLaunched, _firsts.AddCBLaunched);

        public void OnVesselLanded(VesselComponent vessel) => LogVesselEvent(vessel, _eventVesselLanded, _firsts.AddCBLanded);

        public void OnVesselSOIEntered(VesselComponent vessel) => LogVesselEvent(vessel, _eventVesselSOIEntered, _firsts.AddSOIReached);

        public void OnVesselRecovered(VesselComponent vessel) => LogVesselEvent(vessel, _eventVesselRecovered, null);

        private void LogVesselEvent(VesselComponent vessel, TravelEventDefinition eventDef, System.Func<VesselComponent, double, bool> recordFirst)
        {
            if (vessel == null || eventDef == null)
                return;
            var ut = _game.UniverseModel.UniverseTime;
            AddVesselEvent(vessel, ut, eventDef, new[] { vessel.mainBody?.bodyName });
            recordFirst?.Invoke(vessel, ut);
        }

        // A vessel entering a new science region may be the region's first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVesselScienceSituationChanged(MessageCenterMessage msg)
        {
            if (!(msg is VesselScienceSituationChangedMessage changed) || changed.NewSituation?.ResearchLocation == null)
                return;
            var now = changed.NewSituation.ResearchLocation;
            var before = changed.OldSituation?.ResearchLocation;
            if (string.IsNullOrEmpty(now.ScienceRegion) || (before?.BodyName == now.BodyName && before?.ScienceRegion == now.ScienceRegion))
                return;
            _firsts.AddDiscoverableReached(changed.Vessel, _game.UniverseModel.UniverseTime, now.BodyName, now.ScienceRegion);
        }

        internal void ClearLog()
        {
            _objectEvents.Clear();
            _firsts = new TravelFirsts();
        }
    }
}
