// Plain stand-in for the game's core (KSP.Game, KSP.UI.Binding, KSP.UI, KSP.Api.CoreTypes, KSP.Utilities),
// written from the mod's calls plus the few host helpers the example and tests need; not the game's real code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Game.Science;
using KSP.Messages;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.ResourceSystem;
using UnityEngine;

namespace KSP.Game
{
    public enum GameState
    {
        MainMenu, Loading, SpaceCenter, LaunchPad, FlightView, TrackingStation, ResearchAndDevelopment
    }

    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public GameInstance Game { get; private set; }
        public AssetProvider Assets { get; private set; }

        // Host: the game's root object with a fresh game instance; replaces an earlier one.
        public static GameManager Create()
        {
            if (Instance != null)
                Destroy(Instance.gameObject);
            var go = new GameObject("GameManager");
            DontDestroyOnLoad(go);
            var manager = go.AddComponent<GameManager>();
            manager.Assets = new AssetProvider();
            Instance = manager;
            manager.Game = new GameInstance();
            return manager;
        }

        // Unity frame: loaded assets are handed over, then game time advances and part component modules update.
        public void Update()
        {
            Assets.DeliverLoaded();
            var universe = Game?.UniverseModel;
            if (universe == null || universe.IsPaused)
                return;
            double dt = Time.deltaTime * universe.TimeScale;
            universe.UniverseTime += dt;
            universe.UpdateModules(universe.UniverseTime, dt);
        }
    }

    public class AssetProvider
    {
        private readonly List<Action> _loaded = new List<Action>();

        // No asset files here: each load yields a blank asset of the name, handed to the callback on the next frame.
        public void Load<T>(string name, Action<T> onLoaded) where T : UnityEngine.Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            _loaded.Add(() => onLoaded?.Invoke(asset));
        }

        internal void DeliverLoaded()
        {
            var loaded = _loaded.ToArray();
            _loaded.Clear();
            foreach (var deliver in loaded)
                deliver();
        }
    }

    public class GameInstance
    {
        public GameInstance()
        {
            Messages = new MessageCenter();
            UniverseModel = new UniverseModel();
            ViewController = new ViewController(UniverseModel);
            ResourceDefinitionDatabase = new ResourceDefinitionDatabase();
            SessionManager = new SessionManager(this);
            ScienceManager = new ScienceManager(this);
            TravelLogManager = new TravelLogManager(this);
            Notifications = new NotificationManager();
            GlobalGameState = new GlobalGameState(this);
            Parts = new PartProvider();
            SessionGuidString = Guid.NewGuid().ToString();
        }

        public MessageCenter Messages { get; }
        public UniverseModel UniverseModel { get; }
        public ViewController ViewController { get; }
        public ResourceDefinitionDatabase ResourceDefinitionDatabase { get; }
        public SessionManager SessionManager { get; }
        public ScienceManager ScienceManager { get; }
        public TravelLogManager TravelLogManager { get; }
        public NotificationManager Notifications { get; }
        public GlobalGameState GlobalGameState { get; }
        public PartProvider Parts { get; }
        public string SessionGuidString { get; private set; }

        // Host: a new career or sandbox campaign: a new session id, an empty travel log, the event definitions built.
        public void StartNewCampaign(bool sandbox)
        {
            SessionManager.IsSandbox = sandbox;
            SessionGuidString = Guid.NewGuid().ToString();
            TravelLogManager.ClearLog();
            TravelLogManager.BuildEventDefinitionsList();
        }
    }

    public class SessionManager
    {
        private int _additionalSciencePoints;

        public SessionManager(GameInstance game)
        {
            KerbalRosterManager = new KerbalRosterManager(game);
        }

        public KerbalRosterManager KerbalRosterManager { get; }
        public bool IsSandbox { get; set; }
        public Dictionary<string, object> DifficultyOptions { get; } = new Dictionary<string, object>();

        public bool IsSandboxMode() => IsSandbox;

        public bool TryGetDifficultyOptionState<T>(string name, out T value)
        {
            value = default;
            if (!DifficultyOptions.TryGetValue(name, out var option) || option == null)
                return false;
            if (option is T typed)
                value = typed;
            else if (option is IConvertible)
                value = (T)Convert.ChangeType(option, typeof(T), CultureInfo.InvariantCulture);
            else
                return false;
            return true;
        }

        public void UpdateMyAgencyAdditionalSciencePoints(int delta) => _additionalSciencePoints += delta;

        public int GetMyAgencyAdditionalSciencePoints() => _additionalSciencePoints;
    }

    public struct KerbalLocation
    {
        public KerbalLocation(IGGuid simObjectId, int positionIndex)
        {
            SimObjectId = simObjectId;
            PositionIndex = positionIndex;
        }

        public IGGuid SimObjectId { get; }
        public int PositionIndex { get; }
    }

    public class KerbalInfo
    {
        public IGGuid Id { get; } = IGGuid.NewGuid();
        public string NameKey { get; internal set; }
        public string Trait { get; internal set; }
        public float Bravery { get; internal set; }
        public float Stupidity { get; internal set; }
        public KerbalLocation Location { get; internal set; }
    }

    public class KerbalRosterManager
    {
        private readonly GameInstance _game;
        private readonly List<KerbalInfo> _kerbals = new List<KerbalInfo>();

        public KerbalRosterManager(GameInstance game) { _game = game; }

        public IGGuid KSCGuid { get; } = IGGuid.NewGuid();

        public List<KerbalInfo> GetAllKerbals() => _kerbals.ToList();

        // A kerbal's location may be the vessel itself or one of its parts (a seat, or the EVA kerbal's part).
        public List<KerbalInfo> GetAllKerbalsInVessel(IGGuid vesselId)
            => _kerbals.Where(k => VesselOf(k.Location.SimObjectId) == vesselId).OrderBy(k => k.Location.PositionIndex).ToList();

        private IGGuid VesselOf(IGGuid simObjectId)
        {
            var owner = _game.UniverseModel.FindSimObject(simObjectId)?.Part?.PartOwner?.SimulationObject;
            return owner != null ? owner.GlobalId : simObjectId;
        }

        // Host: a new kerbal at the space centre.
        public KerbalInfo CreateKerbal(string name, string trait, float bravery, float stupidity)
        {
            if (_kerbals.Any(k => k.NameKey == name))
                throw new ArgumentException($"A kerbal named {name} is already on the roster");
            var kerbal = new KerbalInfo
            {
                NameKey = name, Trait = trait, Bravery = bravery, Stupidity = stupidity,
                Location = new KerbalLocation(KSCGuid, _kerbals.Count(k => k.Location.SimObjectId == KSCGuid))
            };
            _kerbals.Add(kerbal);
            _game.Messages.Publish(new KerbalAddedToRoster { Kerbal = kerbal });
            return kerbal;
        }

        // Host.
        public bool RemoveKerbal(string name)
        {
            var kerbal = _kerbals.FirstOrDefault(k => k.NameKey == name);
            if (kerbal == null)
                return false;
            _kerbals.Remove(kerbal);
            _game.Messages.Publish(new KerbalRemovedFromRoster { Kerbal = kerbal });
            return true;
        }

        // Host: moves a kerbal to a sim object (the KSC, a vessel, a part, an EVA kerbal) and seat.
        public void SetKerbalLocation(KerbalInfo kerbal, IGGuid simObjectId, int positionIndex)
        {
            var old = kerbal.Location;
            kerbal.Location = new KerbalLocation(simObjectId, positionIndex);
            _game.Messages.Publish(new KerbalLocationChanged { Kerbal = kerbal, OldLocation = old });
        }
    }

    public enum NotificationTier { Alert }

    public enum NotificationImportance { None, Low, High }

    public class NotificationLineItemData
    {
        public string LocKey;
        public object[] ObjectParams = new object[0];
    }

    public class NotificationData
    {
        public NotificationTier Tier;
        public NotificationImportance Importance;
        public NotificationLineItemData AlertTitle = new NotificationLineItemData();
        public NotificationLineItemData FirstLine = new NotificationLineItemData();
    }

    public class NotificationManager
    {
        // Host: every notification processed, in order.
        public List<NotificationData> Processed { get; } = new List<NotificationData>();

        /// <summary>
        /// This stub only appends the notification to Processed and nothing appears on screen,
        /// unlike the game's notification manager, which displays the notification it processes.
        /// </summary>
        public void ProcessNotification(NotificationData notification) => Processed.Add(notification);
    }

    public class GameStateConfiguration
    {
        public GameStateConfiguration(GameState state) { GameState = state; }

        public GameState GameState { get; }
    }

    public class GlobalGameState
    {
        private readonly GameInstance _game;
        private GameStateConfiguration _state = new GameStateConfiguration(GameState.MainMenu);

        public GlobalGameState(GameInstance game) { _game = game; }

        public GameStateConfiguration GetGameState() => _state;

        // Host.
        public void SetGameState(GameState state)
        {
            var previous = _state.GameState;
            _state = new GameStateConfiguration(state);
            _game.Messages.Publish(new GameStateChangedMessage(previous, state));
            _game.Messages.Publish(new GameStateEnteredMessage(state));
        }
    }

    public class PartCore
    {
        public PartCore(PartData data) { this.data = data; }

        public PartData data { get; }
    }

    public class PartProvider
    {
        private readonly List<PartCore> _parts = new List<PartCore>();

        public IEnumerable<PartCore> AllParts() => _parts;

        // Host: a part definition known to the game.
        public PartCore Add(PartData data)
        {
            var part = new PartCore(data);
            _parts.Add(part);
            return part;
        }
    }
}

namespace KSP.UI.Binding
{
    public delegate void Callback();

    public static class CallbackUtil
    {
        public static IEnumerator DelayedCallback(int frames, Callback callback)
        {
            for (int i = 0; i < frames; i++)
                yield return null;
            callback?.Invoke();
        }
    }
}

namespace KSP.Api.CoreTypes
{
    public class Property<T>
    {
        private T _value;

        public Property(T value) { _value = value; }

        public T GetValue() => _value;

        public void SetValue(T value) => _value = value;
    }
}

namespace KSP.Utilities
{
    public class DictionaryValueList<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

        public void Add(TKey key, TValue value) => _dictionary.Add(key, value);
    }

    public static class Utils
    {
        public static string GetPartIconNameFromPartName(string partName) => partName + "_icon";
    }
}
