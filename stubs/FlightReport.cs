// Plain stand-in for the game's flight report UI (KSP.UI.Flight): a small tree of named objects with pooled rows,
// written from the mod's calls and Harmony patches plus a host method that builds one; not the game's real code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using KSP.Api.CoreTypes;
using KSP.Game;
using KSP.Messages;
using KSP.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KSP.UI.Flight
{
    public class GameObjectPool<T> where T : Component
    {
        private readonly Stack<T> _free = new Stack<T>();
        private readonly Transform _holder;
        private readonly Action<T> _onCreate;

        // Released instances wait, inactive, under holder; onCreate wires a new instance's children.
        public GameObjectPool(Transform holder, Action<T> onCreate = null)
        {
            _holder = holder;
            _onCreate = onCreate;
        }

        public T FetchInstance()
        {
            T instance;
            if (_free.Count > 0)
                instance = _free.Pop();
            else
            {
                var go = new GameObject(typeof(T).Name, typeof(RectTransform));
                go.transform.SetParent(_holder, false);
                instance = go.AddComponent<T>();
                _onCreate?.Invoke(instance);
            }
            instance.gameObject.SetActive(true);
            return instance;
        }

        public void ReleaseInstance(T instance)
        {
            if (instance == null || _free.Contains(instance))
                return;
            instance.gameObject.SetActive(false);
            instance.transform.SetParent(_holder, false);
            _free.Push(instance);
        }
    }

    internal static class ReportTree
    {
        internal static T AddChild<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return typeof(Transform).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : go.AddComponent<T>();
        }
    }

    public class FlightReportLogItem : MonoBehaviour
    {
        private Image _icon;
        private TextMeshProUGUI _eventText;

        public Color TextColor => _eventText.color;

        internal void Build()
        {
            _icon = ReportTree.AddChild<Image>(transform, "Icon");
            _eventText = ReportTree.AddChild<TextMeshProUGUI>(transform, "EventText");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(TravelObjectEvent newEvent, string eventText)
        {
            _eventText.text = eventText;
            _eventText.color = Color.white;
            _icon.color = Color.white;
        }
    }

    public class FlightReportResearchItem : MonoBehaviour
    {
        private Image _researchIcon;
        private TextMeshProUGUI _researchTitle;
        private TextMeshProUGUI _researchValue;

        public int Science { get; private set; }
        public string Title => _researchTitle.text;

        internal void Build()
        {
            _researchIcon = ReportTree.AddChild<Image>(transform, "Icon");
            _researchTitle = ReportTree.AddChild<TextMeshProUGUI>(transform, "Title");
            _researchValue = ReportTree.AddChild<TextMeshProUGUI>(transform, "Value");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Sprite icon, string title, int science)
        {
            Science = science;
            _researchIcon.color = Color.white;
            _researchTitle.text = title;
            _researchTitle.color = Color.white;
            _researchValue.text = science.ToString();
        }
    }

    public class FlightReportCrewItem : MonoBehaviour
    {
        private TextMeshProUGUI _nameText;

        public string Name => _nameText.text;

        internal void Build()
        {
            ReportTree.AddChild<Image>(transform, "Portrait");
            _nameText = ReportTree.AddChild<TextMeshProUGUI>(transform, "Name");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Sprite icon, string name, IGGuid id)
        {
            _nameText.text = name;
        }
    }

    public class FlightReportUIManager : MonoBehaviour
    {
        private GameObjectPool<FlightReportLogItem> _logItemPool;
        private RectTransform _logParentTransform;
        private readonly List<FlightReportLogItem> _logItems = new List<FlightReportLogItem>();
        private GameObjectPool<FlightReportResearchItem> _researchItemPool;
        private RectTransform _researchParentTransform;
        private readonly List<FlightReportResearchItem> _researchItems = new List<FlightReportResearchItem>();
        private Sprite _debugResearchItemIcon;
        private GameObjectPool<FlightReportCrewItem> _crewItemPool;
        private RectTransform _crewParentTransform;
        private readonly List<FlightReportCrewItem> _crewItems = new List<FlightReportCrewItem>();
        private IGGuid _activeVesselGuid;
        private readonly Property<bool> _shouldDisplayResearchSection = new Property<bool>(false);
        private readonly Property<string> _flightStatusText = new Property<string>("");

        public GameInstance Game => GameManager.Instance?.Game;
        public bool IsVisible { get; private set; }

        // Host read-outs.
        public IReadOnlyList<FlightReportLogItem> LogItems => _logItems;
        public IReadOnlyList<FlightReportResearchItem> ResearchItems => _researchItems;
        public IReadOnlyList<FlightReportCrewItem> CrewItems => _crewItems;
        public string FlightStatusText => _flightStatusText.GetValue();
        public bool ResearchSectionShown => _shouldDisplayResearchSection.GetValue();

        // Host: the report, a tree "FlightReport" with "<Section>/AccordianContent" for the log, research, crew and
        // tutorials, subscribed to the game's messages.
        public static FlightReportUIManager Create()
        {
            var root = new GameObject("FlightReport", typeof(RectTransform));
            var ui = root.AddComponent<FlightReportUIManager>();
            var holder = ReportTree.AddChild<Transform>(root.transform, "Pool");
            holder.gameObject.SetActive(false);
            ui._logParentTransform = Section(root.transform, "Log Section");
            ui._researchParentTransform = Section(root.transform, "Research Section");
            ui._crewParentTransform = Section(root.transform, "Crew Section");
            var tutorials = Section(root.transform, "Tutorials Section");
            ReportTree.AddChild<RectTransform>(tutorials, "Novel Content");
            ReportTree.AddChild<RectTransform>(tutorials, "BTN-Simple-A");
            ui._debugResearchItemIcon = new Sprite { name = "debugResearchItemIcon" };
            ui._logItemPool = new GameObjectPool<FlightReportLogItem>(holder, i => i.Build());
            ui._researchItemPool = new GameObjectPool<FlightReportResearchItem>(holder, i => i.Build());
            ui._crewItemPool = new GameObjectPool<FlightReportCrewItem>(holder, i => i.Build());
            ui.Game.Messages.PersistentSubscribe<TravelLogEventAdded>(ui.OnEventAdded);
            ui.Game.Messages.PersistentSubscribe<VesselRecoveredMessage>(ui.OnVesselRecovered);
            return ui;
        }

        private static RectTransform Section(Transform root, string name)
            => ReportTree.AddChild<RectTransform>(ReportTree.AddChild<RectTransform>(root, name), "AccordianContent");

        // Host.
        public void Hide() => IsVisible = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetProperties()
        {
            _shouldDisplayResearchSection.SetValue(true);
            var location = Game.UniverseModel.FindVesselComponent(_activeVesselGuid)?.VesselScienceRegionSituation?.ResearchLocation;
            _flightStatusText.SetValue(location == null ? "" : LocalizationManager.GetTranslation($"Science/Situations/{location.ScienceSituation}"));
        }

        // Rebuilds the log of the active vessel; research rows are cleared.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLogData(bool updateWhenHidden)
        {
            if (!IsVisible && !updateWhenHidden)
                return;
            Release(_logItemPool, _logItems);
            Release(_researchItemPool, _researchItems);
            var vessel = Game.UniverseModel.FindVesselComponent(_activeVesselGuid);
            if (vessel == null)
                return;
            foreach (var travelEvent in Game.TravelLogManager.GetVesselTravelEvents(vessel))
                AddLogItem(travelEvent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEventAdded(MessageCenterMessage msg)
        {
            if (!IsVisible || !(msg is TravelLogEventAdded added) || !added.Event.TravelObjectIds.Contains(_activeVesselGuid))
                return;
            AddLogItem(added.Event);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVesselRecovered(MessageCenterMessage msg)
        {
            if (!(msg is VesselRecoveredMessage recovered))
                return;
            _activeVesselGuid = recovered.VesselID;
            IsVisible = true;
            ResetProperties();
            UpdateLogData(true);
            UpdateCrewItems();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCrewItems()
        {
            Release(_crewItemPool, _crewItems);
            foreach (var kerbal in Game.SessionManager.KerbalRosterManager.GetAllKerbalsInVessel(_activeVesselGuid))
            {
                var item = _crewItemPool.FetchInstance();
                item.transform.SetParent(_crewParentTransform, false);
                item.Initialize(null, kerbal.NameKey, kerbal.Id);
                _crewItems.Add(item);
            }
        }

        private void AddLogItem(TravelObjectEvent travelEvent)
        {
            var item = _logItemPool.FetchInstance();
            item.transform.SetParent(_logParentTransform, false);
            item.Initialize(travelEvent, Game.TravelLogManager.TryGetEventDefinition(travelEvent.EventKey, out var definition)
                ? LocalizationManager.GetTranslation(definition.ReportData.MessageTemplate, travelEvent.FlightReportArgs)
                : travelEvent.EventKey);
            _logItems.Add(item);
        }

        private static void Release<T>(GameObjectPool<T> pool, List<T> items) where T : Component
        {
            foreach (var item in items)
                pool.ReleaseInstance(item);
            items.Clear();
        }
    }
}
