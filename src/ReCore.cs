/*
 * Stores kerbal career events, running relationship scores between pairs of kerbals, and the
 * current repair assignments. Career events and pair records each convert to and from a plain save
 * class: an event joins its type and key with an underscore, and a pair joins the two names with a
 * pipe. A pair looks up both kerbals in RePlugin.Kerbals.List when it is built, but its similarity
 * stats stay zero until DelayedLoad reads their traits. Pair lookups create missing pairs on the
 * fly. AddPals weights each gain or loss by seeded per-pair random modifiers, by compatibility and
 * by the pair's current total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Binding;
using UnityEngine;

namespace KSRe
{
    public class ReKerbalCareerEvent
    {
        public int Time { get; private set; }
        public string EventKey { get; private set; }
        public string EventType { get; private set; }
        public string Title { get; private set; }
        public string[] Context { get; private set; }

        /// <summary>
        /// The saved key must contain an underscore. For example, "Flight_Orbit" gives EventType
        /// "Flight", EventKey "Orbit" and the term "KerbalLife/Career/FlightOrbit". Only the text
        /// between the first and second underscore becomes EventKey.
        /// </summary>
        public ReKerbalCareerEvent(ReKerbalCareerSaveData saveData)
        {
            Time = saveData.ut;
            EventKey = saveData.key.Split('_')[1];
            EventType = saveData.key.Split('_')[0];
            Title = I2.Loc.LocalizationManager.GetTranslation("KerbalLife/Career/" + saveData.key.Replace("_", ""));
            Context = saveData.context.ToArray();
        }

        public ReKerbalCareerEvent(string eventKey, string eventType, int time, params string[] context)
        {
            Time = time;
            EventKey = eventKey;
            EventType = eventType;
            Title = I2.Loc.LocalizationManager.GetTranslation("KerbalLife/Career/" + eventType + eventKey);
            Context = context;
        }

        /// <summary>
        /// The Context array itself is placed in the save object, so later changes to either one
        /// show in both.
        /// </summary>
        internal ReKerbalCareerSaveData AsSaveData()
        {
            return new ReKerbalCareerSaveData()
            {
                ut = Time,
                key = EventType + "_" + EventKey,
                context = Context
            };
        }
    }

    /// <summary>
    /// The key holds "type_key" as written by AsSaveData, and ut is the event time.
    /// </summary>
    public class ReKerbalCareerSaveData
    {
        public string key;
        public int ut;
        public string[] context;
    }

    public class KerPalsCollective
    {
        public List<KerPals> List { get; private set; }

        /// <summary>
        /// Null save data starts an empty list. Pairs built from saves keep zero similarity until
        /// DelayedLoad is called.
        /// </summary>
        internal KerPalsCollective(List<KerPalsSaveData> saveData = null)
        {
            if (saveData == null)
                List = new List<KerPals>();
            else
                List = saveData.Select(p => new KerPals(p)).ToList();
        }

        internal void DelayedLoad()
        {
            List.ForEach(k => k.DelayedLoad());
        }

        internal List<KerPalsSaveData> AsSaveData()
        {
            return List.Select(p => new KerPalsSaveData()
            {
                names = p.Kerbals.Item1.Name + "|" + p.Kerbals.Item2.Name,
                records = p.Records
            }).ToList();
        }

        /// <summary>
        /// The match ignores name order. A missing pair is created, given its stats and stored, so
        /// every call returns a pair.
        /// </summary>
        public KerPals Get(string name1, string name2)
        {
            var result = List.FirstOrDefault(p =>
                p.Kerbals.Item1.Name == name1 && p.Kerbals.Item2.Name == name2 ||
                p.Kerbals.Item1.Name == name2 && p.Kerbals.Item2.Name == name1);

            if (result == null)
            {
                result = new KerPals(name1, name2);
                result.DelayedLoad();
                List.Add(result);
            }

            return result;
        }

        public KerPals Get(ReKerbal kerb1, ReKerbal kerb2)
        {
            return Get(kerb1.Name, kerb2.Name);
        }

        /// <summary>
        /// Each level is split into eight phases. For pct 0.5, level 2 (0.3–0.7) and phase
        /// (0.5-0.3)/(0.4*0.125)=4. For pct 1, the Min caps the level at 4 and the phase is 8.
        /// Clamping raises pct 0 to epsilon, so it reads as positive level 0.
        /// </summary>
        public string GetPalStr(float pct)
        {
            var color = ReUtil.GetColorForRange(0, 2, 1f - pct);
            var level = 0;
            var phase = 0;

            if (pct >= 0)
            {
                pct = Mathf.Clamp(pct, float.Epsilon, 1f);
                var vals = new[] { 0f, 0.1f, 0.3f, 0.7f, 0.9f, 1f };
                level = Math.Min(vals.TakeWhile(t => pct >= t).Count() - 1, vals.Length - 2);
                phase = (int)Math.Truncate((pct - vals[level]) / ((vals[level + 1] - vals[level]) * 0.125f));
            }
            else
            {
                // For pct -0.3, pctAbs is 0.3, which gives level 1 (0.25–0.5) and phase
                // 0.05/0.03125, truncated to 1. The result reads "PalNeg1", since pct itself is
                // left negative.
                var pctAbs = Math.Abs(Mathf.Clamp(pct, -0.5f, -float.Epsilon));
                var vals = new[] { 0f, 0.25f, 0.50f };
                level = Math.Min(vals.TakeWhile(t => pctAbs >= t).Count() - 1, vals.Length - 2);
                phase = (int)Math.Truncate((pctAbs - vals[level]) / ((vals[level + 1] - vals[level]) * 0.125f));
            }
            return $"{color}{I2.Loc.LocalizationManager.GetTermTranslation("Career/Level")} {phase} {I2.Loc.LocalizationManager.GetTermTranslation($"KerbalLife/Pal{(pct > 0 ? "" : "Neg")}{level}")}</color>";
        }

        /// <summary>
        /// Every unordered pair is added once, because HasKerbals ignores order: three names give
        /// three pairs. Pairs that don't exist yet are created in the collective by Get.
        /// </summary>
        public List<KerPals> GetAll(List<string> names)
        {
            var pals = new List<KerPals>();

            if (names.Count == 1)
                return pals;

            foreach (var name1 in names)
                foreach (var name2 in names.Where(n => n != name1 && pals.All(k => !k.HasKerbals(name1, n))))
                    pals.Add(Get(name1, name2));

            return pals;
        }

        /// <summary>
        /// A null type sums all records. Otherwise only records whose key starts with type count,
        /// which is a prefix match, not an exact one.
        /// </summary>
        public double TryGetPals(string name1, string name2, string type)
        {
            var pals = Get(name1, name2);

            if (pals == null)
                return 0;

            if (type == null)
                return pals.Records.Sum(p => p.Value);
            else if (pals.Records.All(p => !p.Key.StartsWith(type)))
                return 0;

            return pals.Records.Where(p => p.Key.StartsWith(type)).Sum(p => p.Value);
        }
    }

    public class KerPals
    {
        public Tuple<ReKerbal, ReKerbal> Kerbals { get; private set; }
        public Dictionary<string, double> Records { get; private set; }
        public float PersonalitySimilarity { get; private set; }
        public float HouseSimilarity { get; private set; }

        /// <summary>
        /// A name not found in RePlugin.Kerbals.List leaves that tuple slot null.
        /// </summary>
        public KerPals(string name1, string name2)
        {
            Kerbals = Tuple.Create(
                RePlugin.Kerbals.List.FirstOrDefault(k => k.Name == name1),
                RePlugin.Kerbals.List.FirstOrDefault(k => k.Name == name2));
            Records = new Dictionary<string, double>();
        }

        /// <summary>
        /// The names string holds "name1|name2". The records are copied into a new dictionary, and
        /// null records keep the empty one made by the chained constructor.
        /// </summary>
        public KerPals(KerPalsSaveData saveData) :
            this(saveData.names.Split('|')[0], saveData.names.Split('|')[1])
        {
            if (saveData.records != null)
                Records = new Dictionary<string, double>(saveData.records);
        }

        internal void DelayedLoad()
        {
            SetStats();
        }

        public bool HasKerbals(string name1, string name2)
        {
            return Kerbals.Item1.Name == name1 && Kerbals.Item2.Name == name2 ||
                Kerbals.Item1.Name == name2 && Kerbals.Item2.Name == name1;
        }

        /// <summary>
        /// Both modifiers lie in [0,1], so the scale factor runs from -2 to 2 and can flip the
        /// sign. For example, Proximity 0.8 and type 0.6 give 0.8, so 10 becomes 8. With avgCompat
        /// 0.6 and a records total of 20, a gain is multiplied by 1-0.2-0.2, giving 4.8. A higher
        /// existing total shrinks gains.
        /// </summary>
        public void AddPals(string type, double amount)
        {
            var avgCompat = (PersonalitySimilarity + HouseSimilarity) / 2f;

            amount *= (Modifier("Proximity") - 1 + Modifier(type)) * 2;

            if (amount > 0)
                amount *= 1 + (avgCompat * 0.5 - 0.5) - (Records.Sum(p => p.Value) / 100);
            else
                amount *= Math.Abs(avgCompat * 0.5 - 0.5 - (Records.Sum(p => p.Value) / 100));

            if (Records.ContainsKey(type))
                Records[type] += amount;
            else
                Records[type] = amount;
        }

        /// <summary>
        /// Both values depend on the resolved kerbals, so this runs only through DelayedLoad.
        /// </summary>
        private void SetStats()
        {
            PersonalitySimilarity = GetPersonalitySimilarity();
            HouseSimilarity = GetHouseSimilarity();
        }

        /// <summary>
        /// Identical traits give 1. Each unit of difference in Bravery or Stupidity lowers the
        /// result by 0.5.
        /// </summary>
        private float GetPersonalitySimilarity()
        {
            return (2 - Math.Abs(Kerbals.Item1.Bravery - Kerbals.Item2.Bravery) -
                Math.Abs(Kerbals.Item1.Stupidity - Kerbals.Item2.Stupidity)) / 2f;
        }

        /// <summary>
        /// If either house is missing from the config, the score is a neutral 0.5. Otherwise every
        /// element pairing scores 1 if the elements are equal, 0.75 if they are opposed and 0.25 if
        /// they are complementary, and the scores are averaged. For example, {Plasma} against {Gas,
        /// Rock} gives (0.75+0.25)/2=0.5.
        /// </summary>
        private float GetHouseSimilarity()
        {
            if (!ReUtil.Configs.CelHouseElems.ContainsKey(Kerbals.Item1.House) ||
                !ReUtil.Configs.CelHouseElems.ContainsKey(Kerbals.Item2.House))
                return 0.5f;

            var oppElems = new[] {
                "Plasma+Gas",
                "Ice+Rock"
            };

            var compElems = new[] {
                "Plasma+Rock",
                "Gas+Ice"
            };

            float compat = 0;
            int num = 0;
            foreach (var elem1 in ReUtil.Configs.CelHouseElems[Kerbals.Item1.House])
            {
                foreach (var elem2 in ReUtil.Configs.CelHouseElems[Kerbals.Item2.House])
                {
                    if (elem1 == elem2)
                        compat++;
                    else if (oppElems.Any(g => g.Contains(elem1) && g.Contains(elem2)))
                        compat += 0.75f;
                    else if (compElems.Any(g => g.Contains(elem1) && g.Contains(elem2)))
                        compat += 0.25f;

                    num++;
                }
            }

            // With a single pairing, the sum already equals the average. With empty element lists,
            // the score stays 0.
            if (num > 1)
                compat /= num;

            return compat;
        }

        /// <summary>
        /// Reseeds Unity's shared random generator from the names, traits and type. The same pair
        /// and type therefore get the same value in [0,1], and the shared generator's state is
        /// replaced for any later callers.
        /// </summary>
        public float Modifier(string type)
        {
            UnityEngine.Random.InitState((Kerbals.Item1.Name + Kerbals.Item1.Trait +
                Kerbals.Item2.Name + Kerbals.Item2.Trait + type).GetHashCode());
            return UnityEngine.Random.value;
        }
    }

    public class KerPalsSaveData
    {
        public string names;
        public Dictionary<string, double> records;
    }

    /// <summary>
    /// Starts empty, and Add does not check for duplicates. Each Clear method removes every entry
    /// that matches.
    /// </summary>
    public class RepairerCollective
    {
        public List<Repairer> List { get; private set; }

        internal RepairerCollective()
        {
            List = new List<Repairer>();
        }

        public void Add(string name, string evaGuid, string targetGuid)
        {
            List.Add(new Repairer(name, evaGuid, targetGuid));
        }

        public List<Repairer> ListForTarget(string partGuid)
        {
            return List.Where(r => r.TargetGuid == partGuid).ToList();
        }

        public bool HasAny()
        {
            return List.Count > 0;
        }

        public bool HasKerbal(string name)
        {
            return List.Any(r => r.Name == name);
        }

        public bool HasEVAGuid(string evaGuid)
        {
            return List.Any(r => r.Guid == evaGuid);
        }

        public bool HasTarget(string partGuid)
        {
            return List.Any(r => r.TargetGuid == partGuid);
        }

        public void Clear()
        {
            List.Clear();
        }

        public void ClearKerbal(string name)
        {
            List.RemoveAll(r => r.Name == name);
        }

        public void ClearEVAGuid(string evaGuid)
        {
            List.RemoveAll(r => r.Guid == evaGuid);
        }

        public void ClearTarget(string partGuid)
        {
            List.RemoveAll(r => r.TargetGuid == partGuid);
        }
    }

    /// <summary>
    /// Guid is the EVA guid passed to RepairerCollective.Add, and TargetGuid is the guid of the
    /// part being repaired.
    /// </summary>
    public class Repairer
    {
        public string Name { get; private set; }
        public string Guid { get; private set; }
        public string TargetGuid { get; private set; }

        public Repairer(string name, string guid, string targetGuid)
        {
            Name = name;
            Guid = guid;
            TargetGuid = targetGuid;
        }
    }
}
