/*
 * Keeps the mod's own record for each roster kerbal: traits copied at creation, a house drawn from
 * the config, damage by key, career events and a coloured status string. The collective follows
 * roster add and remove messages; removing a kerbal also drops its pal pairs. StatusUpdate walks
 * the game roster to set each tracked kerbal's status from its location and, when time has passed,
 * adds fatigue and mission pals. DailyDamageUpdate heals every damage key at a fixed daily rate.
 * DelayedLoad must run after the roster exists, and save data round-trips through
 * ReKerbalSaveData.
 */
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using KSP.Messages;
using KSP.Sim;
using UnityEngine;

namespace KSRe
{
    public class ReKerbalCollective
    {
        /// <summary>
        /// Rates are in game time: fatigue and pals per hour, healing per six-hour day.
        /// </summary>
        private const double FatiguePerHour = 1;
        private const double PalsPerHour = 0.1;
        // Per six-hour game day.
        private const double HealPerDay = 1;

        public List<ReKerbal> List { get; private set; }

        internal ReKerbalCollective(List<ReKerbalSaveData> saveData = null)
        {
            if (saveData == null)
                List = new List<ReKerbal>();
            else
                List = saveData.Select(k => new ReKerbal(k)).ToList();
        }

        /// <summary>
        /// Status needs the game's roster, so it is set once the game has loaded.
        /// </summary>
        internal void DelayedLoad()
        {
            StatusUpdate(0);
        }

        internal List<ReKerbalSaveData> AsSaveData()
        {
            return List.Select(k => k.AsSaveData()).ToList();
        }

        public void Add(string name)
        {
            // Looks up the roster by NameKey; an unknown name gives null and nothing is added.
            Add(GameManager.Instance.Game.SessionManager.KerbalRosterManager.GetAllKerbals().FirstOrDefault(k => k.NameKey == name));
        }

        private void Add(KerbalInfo kerbal)
        {
            // Null kerbals and names already tracked are ignored, so duplicates never appear.
            if (kerbal != null && Get(kerbal.NameKey) == null)
                List.Add(new ReKerbal(kerbal));
        }

        public ReKerbal Get(string name)
        {
            return List.FirstOrDefault(k => k.Name == name);
        }

        internal void OnKerbalAddedToRoster(MessageCenterMessage message)
        {
            Add((message as KerbalAddedToRoster)?.Kerbal);
        }

        internal void OnKerbalRemovedFromRoster(MessageCenterMessage message)
        {
            var kerbal = (message as KerbalRemovedFromRoster)?.Kerbal;
            if (kerbal != null)
            {
                List.RemoveAll(k => k.Name == kerbal.NameKey);
                // Its pal pairs go too: a saved pair naming a missing kerbal can't be loaded.
                RePlugin.KerPals.List.RemoveAll(p => p.Kerbals.Item1.Name == kerbal.NameKey || p.Kerbals.Item2.Name == kerbal.NameKey);
            }
        }

        public bool CareerEventExists(string eventKey, string eventType, params string[] context)
        {
            // The context must match element by element in the same order.
            return List.Any(k => k.CareerEvents.Any(e =>
                e.EventKey == eventKey && e.EventType == eventType && e.Context.SequenceEqual(context)));
        }

        public void StatusUpdate(double deltaT)
        {
            var game = GameManager.Instance.Game;
            var roster = game.SessionManager.KerbalRosterManager;
            // DelayedLoad passes 0, so that call only sets statuses and adds no fatigue or pals.
            var hours = deltaT / 3600;
            var vessels = new HashSet<IGGuid>();

            foreach (var info in roster.GetAllKerbals())
            {
                var kerbal = Get(info.NameKey);
                // Roster kerbals the mod doesn't track are skipped.
                if (kerbal == null)
                    continue;

                var simObject = game.UniverseModel.FindSimObject(info.Location.SimObjectId);
                string status;
                // At the space centre a kerbal is READY, a kerbal sim object is EVA, and anything
                // else is treated as a vessel.
                if (info.Location.SimObjectId == roster.KSCGuid)
                    status = "READY";
                else if (simObject?.IsKerbal ?? false)
                    status = "EVA";
                else
                {
                    // The location is a seat's part or the vessel itself; the roster lists a vessel's crew by seat.
                    var vesselId = simObject?.Part?.PartOwner?.SimulationObject?.GlobalId ?? info.Location.SimObjectId;
                    vessels.Add(vesselId);
                    // The first kerbal the roster lists for the vessel is CAPTAIN; everyone else
                    // is CREW.
                    status = roster.GetAllKerbalsInVessel(vesselId).FirstOrDefault()?.NameKey == info.NameKey ? "CAPTAIN" : "CREW";
                }

                // Only EVA kerbals and captains tire. Two hours add 2 to Medicine_Fatigue, with no
                // notification.
                if (hours > 0 && (status == "EVA" || status == "CAPTAIN"))
                    kerbal.AddDamage("Medicine_Fatigue", FatiguePerHour * hours, false);

                // Set after the fatigue so the status colour includes the new damage.
                kerbal.SetStatus(status);
            }

            if (hours <= 0)
                return;

            foreach (var vesselId in vessels)
            {
                // Only tracked kerbals count. Half an hour adds 0.05 "Mission" pals to each pair
                // GetAll returns for them.
                var names = roster.GetAllKerbalsInVessel(vesselId).Select(k => k.NameKey).Where(n => Get(n) != null).ToList();
                RePlugin.KerPals.GetAll(names).ForEach(p => p.AddPals("Mission", PalsPerHour * hours));
            }
        }

        public void DailyDamageUpdate(double deltaT)
        {
            // A full day (21600 s) removes 1 from every damage key; 10800 s removes 0.5.
            var heal = HealPerDay * deltaT / 21600;

            foreach (var kerbal in List)
            {
                // Iterates over a copy of the keys because the loop changes and removes entries.
                // Any key that reaches zero or less is dropped.
                foreach (var key in kerbal.Damage.Keys.ToList())
                {
                    kerbal.Damage[key] -= heal;
                    if (kerbal.Damage[key] <= 0)
                        kerbal.Damage.Remove(key);
                }
            }
        }
    }

    public class ReKerbal
    {
        public string Name { get; private set; }
        public string Trait { get; private set; }
        public string House { get; private set; }
        public float Bravery { get; private set; }
        public float Stupidity { get; private set; }
        public string Status { get; private set; }
        public Dictionary<string, double> Damage { get; private set; }
        public List<ReKerbalCareerEvent> CareerEvents { get; private set; }

        internal ReKerbal(KerbalInfo kerbal)
        {
            Name = kerbal.NameKey;
            Trait = kerbal.Trait;
            Bravery = kerbal.Bravery;
            Stupidity = kerbal.Stupidity;
            Damage = new Dictionary<string, double>();
            CareerEvents = new List<ReKerbalCareerEvent>();

            // Seeded by a stable hash of the name, so a kerbal always draws the same house.
            var houses = ReUtil.Configs.CelHouseElems.Keys.ToList();
            // UnityEngine.Random.InitState reseeds Unity's shared generator, so random draws that
            // follow anywhere continue from this name-based seed.
            UnityEngine.Random.InitState(Name.Aggregate(17, (h, c) => unchecked(h * 31 + c)));
            // The modulo guards against Random.value returning exactly 1. With no configured
            // houses the house is an empty string.
            House = houses.Count > 0 ? houses[(int)(UnityEngine.Random.value * houses.Count) % houses.Count] : "";
            SetStatus("READY");
        }

        internal ReKerbal(ReKerbalSaveData saveData)
        {
            Name = saveData.name;
            Trait = saveData.trait;
            // A missing house, damage dictionary or career list in the save falls back to an empty
            // value.
            House = saveData.house ?? "";
            Bravery = saveData.bravery;
            Stupidity = saveData.stupidity;
            Damage = saveData.damage != null ? new Dictionary<string, double>(saveData.damage) : new Dictionary<string, double>();
            CareerEvents = saveData.career?.Select(e => new ReKerbalCareerEvent(e)).ToList() ?? new List<ReKerbalCareerEvent>();
            SetStatus("READY");
        }

        internal ReKerbalSaveData AsSaveData()
        {
            return new ReKerbalSaveData()
            {
                name = Name,
                trait = Trait,
                house = House,
                bravery = Bravery,
                stupidity = Stupidity,
                damage = Damage,
                career = CareerEvents.Select(e => e.AsSaveData()).ToList()
            };
        }

        internal void SetStatus(string status)
        {
            // No closing tag: readers take what follows the first '>'.
            Status = ReUtil.GetColorForRange(-25, 90, Damage.Values.Sum()) + status;
        }

        public void AddDamage(string key, double amount, bool notify)
        {
            // Repeated damage under one key adds up; notify pushes a low-importance "Hurt" notice
            // titled with the kerbal's name.
            if (Damage.ContainsKey(key))
                Damage[key] += amount;
            else
                Damage[key] = amount;

            if (notify)
                ReUtil.PushNotify(Name, "Hurt", NotificationImportance.Low);
        }

        public Color GetDamageColor()
        {
            var total = Damage.Values.Sum();
            // Strips the tag down to "#RRGGBB" for parsing, then fades from white by total / 90. A
            // total of 45 gives an even mix; 90 or more gives the full range colour.
            ColorUtility.TryParseHtmlString(ReUtil.GetColorForRange(-25, 90, total).Replace("<color=", "").Replace(">", ""), out var color);
            return Color.Lerp(Color.white, color, Mathf.Clamp01((float)total / 90));
        }

        public void AddCareerEvent(string eventKey, string eventType, int time, params string[] context)
        {
            CareerEvents.Add(new ReKerbalCareerEvent(eventKey, eventType, time, context));
        }
    }

    public class ReKerbalSaveData
    {
        public string name;
        public string trait;
        public string house;
        public float bravery;
        public float stupidity;
        public Dictionary<string, double> damage;
        public List<ReKerbalCareerSaveData> career;
    }
}
