// Plain stand-in for the game's message center and messages (KSP.Messages), written from the mod's calls;
// not the game's real code.
using System;
using System.Collections.Generic;
using KSP.Game;
using KSP.Game.Science;
using KSP.Sim;
using KSP.Sim.Definitions;
using KSP.Sim.impl;

namespace KSP.Messages
{
    public class MessageCenterMessage { }

    public class MessageCenter
    {
        private readonly Dictionary<Type, List<Action<MessageCenterMessage>>> _subscribers = new Dictionary<Type, List<Action<MessageCenterMessage>>>();

        public void PersistentSubscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage
        {
            if (!_subscribers.TryGetValue(typeof(T), out var list))
                _subscribers[typeof(T)] = list = new List<Action<MessageCenterMessage>>();
            list.Add(callback);
        }

        // Delivers at once to the subscribers of the message's type, in subscription order.
        public void Publish<T>(T message) where T : MessageCenterMessage
        {
            if (message != null && _subscribers.TryGetValue(message.GetType(), out var list))
                foreach (var callback in list.ToArray())
                    callback(message);
        }
    }

    public class RevertToLaunchMessage : MessageCenterMessage { }
    public class VehicleRevertCompleteMessage : MessageCenterMessage { }
    public class VehicleRevertedToOABMessage : MessageCenterMessage { }
    public class GameLoadFinishedMessage : MessageCenterMessage { }
    public class VesselChangedMessage : MessageCenterMessage { }
    public class StageActivatedMessage : MessageCenterMessage { }

    public class GameStateChangedMessage : MessageCenterMessage
    {
        public GameState PreviousState;
        public GameState CurrentState;

        public GameStateChangedMessage(GameState previousState, GameState currentState)
        {
            PreviousState = previousState;
            CurrentState = currentState;
        }
    }

    public class GameStateEnteredMessage : MessageCenterMessage
    {
        public GameState StateBeingEntered;

        public GameStateEnteredMessage(GameState state) { StateBeingEntered = state; }
    }

    public class PartUnderMouseChanged : MessageCenterMessage
    {
        public PartBehavior newPartUnderMouse;
    }

    public class PartSeparatedMessage : MessageCenterMessage
    {
        public PartBehavior messagePart;
    }

    public class PartBehaviourInitializedMessage : MessageCenterMessage
    {
        public PartBehavior Part { get; set; }
    }

    public class ResearchReportScoredMessage : MessageCenterMessage
    {
        public string ResearchReportKey;
    }

    public class VesselRecoveredMessage : MessageCenterMessage
    {
        public IGGuid VesselID;
    }

    public class TimeZoomChangeActivatedMessage : MessageCenterMessage
    {
        public float rate;
        public bool physicsWarp;
    }

    public class KerbalAddedToRoster : MessageCenterMessage
    {
        public KerbalInfo Kerbal;
    }

    public class KerbalRemovedFromRoster : MessageCenterMessage
    {
        public KerbalInfo Kerbal;
    }

    public class KerbalLocationChanged : MessageCenterMessage
    {
        public KerbalInfo Kerbal;
        public KerbalLocation OldLocation;
    }

    public class VesselScienceSituationChangedMessage : MessageCenterMessage
    {
        public VesselComponent Vessel;
        public VesselScienceRegionSituation OldSituation;
        public VesselScienceRegionSituation NewSituation;
    }

    public class TravelLogEventAdded : MessageCenterMessage
    {
        public TravelObjectEvent Event;
    }
}
