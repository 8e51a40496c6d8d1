/*
 * Tracks the player's agency and any others named in the config, each with a per-key
 * rocket-science tally, best part records and experiment IDs. The collective is built either fresh
 * from the config keys or from save data, and DelayedLoad must run after the game has loaded to
 * add missing config agencies and attach experiments. Science is earned through AddControlScience
 * and DailyScienceUpdate, which feed the session's science points and the player's rocket science.
 * AsSaveData turns the agencies back into plain save records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game;

namespace KSRe
{
    public class ReAgencyCollective
    {
        // Per six-hour game day.
        private const double SharePerDay = 0.01;

        public List<ReAgency> List { get; private set; }

        // The first configured agency is the player's own.
        private ReAgency Player => List.FirstOrDefault(a => a.Name == ReUtil.Configs.Agencies.Keys.FirstOrDefault()) ?? List.FirstOrDefault();

        /// <summary>
        /// With no save data every config agency starts empty; with save data only the saved
        /// agencies exist until DelayedLoad adds the rest.
        /// </summary>
        internal ReAgencyCollective(List<ReAgencySaveData> saveData = null)
        {
            if (saveData == null)
                List = ReUtil.Configs.Agencies.Keys.Select(n => new ReAgency(n)).ToList();
            else
                List = saveData.Select(a => new ReAgency(a)).ToList();
        }

        /// <summary>
        /// Experiments come from the data file, not the save, so they are set once the game has loaded.
        /// </summary>
        internal void DelayedLoad()
        {
            // Agencies that appear only in the save are kept; their experiment lookup fails, so
            // they get an empty experiment list.
            foreach (var name in ReUtil.Configs.Agencies.Keys.Where(n => List.All(a => a.Name != n)))
                List.Add(new ReAgency(name));

            foreach (var agency in List)
                agency.SetExperiments(ReUtil.Configs.Agencies.TryGetValue(agency.Name, out var exps) ? exps : null);
        }

        internal List<ReAgencySaveData> AsSaveData()
        {
            // The save records hold the agencies' own dictionaries rather than copies, so later
            // changes to an agency also show in a record built earlier.
            return List.Select(a => new ReAgencySaveData()
            {
                name = a.Name,
                rocketScience = a.RocketScience,
                partRecords = a.PartRecords
            }).ToList();
        }

        public void AddScience(int amount)
        {
            GameManager.Instance.Game.SessionManager.UpdateMyAgencyAdditionalSciencePoints(amount);
        }

        /// <summary>
        /// A null agency means the player's. Zero or negative amounts are ignored, and the first
        /// amount for a key creates the entry.
        /// </summary>
        public void TryAddRocketScience(string key, int amount, ReAgency agency = null)
        {
            agency ??= Player;
            if (amount <= 0 || agency == null)
                return;

            agency.RocketScience[key] = agency.RocketScience.TryGetValue(key, out var sci) ? sci + amount : amount;
        }

        public float GetSciBonus(string category)
        {
            // Sums every rocket-science entry whose key starts with the category plus an
            // underscore, then scales and caps it. For example, Control_Orbit 300 and Control_Land
            // 400 give 700 / 1000 = 0.7, which is capped at 0.5. With no player the bonus is 0.
            return Math.Min(0.5f, (Player?.RocketScience.Where(p => p.Key.StartsWith(category + "_")).Sum(p => p.Value) ?? 0) / 1000f);
        }

        public int GetTotalScience()
        {
            return Player?.RocketScienceTotal ?? 0;
        }

        public int AddControlScience(double situationScalar, string key, bool first = true)
        {
            // When the difficulty option can't be read, the reward multiplier is 1.
            if (!GameManager.Instance.Game.SessionManager.TryGetDifficultyOptionState("ScienceRewards", out float scienceRewards))
                scienceRewards = 1f;

            // A first event is worth 10 and a repeat 2. For example, a first event with
            // situationScalar 1.5, a bonus of 0.2 and rewards 1 gives 10 × 1.5 × 1.2 × 1 = 18.
            // Math.Round rounds halves to even, so 2.5 becomes 2.
            var sci = (int)Math.Round((first ? 10 : 2) * situationScalar * (GetSciBonus("Control") + 1) * scienceRewards);
            AddScience(sci);
            TryAddRocketScience(key, sci);
            return sci;
        }

        public void TryAddPartRecord(string partName, double value)
        {
            var agency = Player;
            // Keeps only the highest value recorded for each part name.
            if (agency != null && (!agency.PartRecords.TryGetValue(partName, out var record) || value > record))
                agency.PartRecords[partName] = value;
        }

        public ReAgency GetForExperiment(string experimentId)
        {
            // Gives the first agency listing the experiment, or null. Lists stay empty until
            // DelayedLoad has run.
            return List.FirstOrDefault(a => a.Experiments.Contains(experimentId));
        }

        public string GetSciLocKey(string key)
        {
            // For example, "Control_Orbit" becomes "Career/Control/Orbit".
            return "Career/" + key.Replace('_', '/');
        }

        public void DailyScienceUpdate(double deltaT)
        {
            var player = Player;

            // Every agency except the player's pays a share of its total rocket science. A total
            // of 5000 over one full day (21600 s) gives 5000 × 0.01 × 1 = 50. Over 60 s the same
            // total gives about 0.14, which rounds to 0 and adds nothing.
            foreach (var agency in List.Where(a => a != player))
            {
                var sci = (int)Math.Round(agency.RocketScience.Values.Sum() * SharePerDay * deltaT / 21600);
                if (sci > 0)
                    AddScience(sci);
            }
        }
    }

    public class ReAgency
    {
        public string Name { get; private set; }
        public List<string> Experiments { get; private set; }
        public Dictionary<string, int> RocketScience { get; private set; }
        public Dictionary<string, double> PartRecords { get; private set; }
        /// <summary>
        /// Recomputed from the dictionary on every read.
        /// </summary>
        public int RocketScienceTotal => RocketScience.Values.Sum();

        internal ReAgency(string name)
        {
            Name = name;
            Experiments = new List<string>();
            RocketScience = new Dictionary<string, int>();
            PartRecords = new Dictionary<string, double>();
        }

        /// <summary>
        /// Chains to the name constructor, so a missing dictionary in the save stays an empty one;
        /// present ones are copied.
        /// </summary>
        internal ReAgency(ReAgencySaveData saveData) : this(saveData.name)
        {
            if (saveData.rocketScience != null)
                RocketScience = new Dictionary<string, int>(saveData.rocketScience);
            if (saveData.partRecords != null)
                PartRecords = new Dictionary<string, double>(saveData.partRecords);
        }

        internal void SetExperiments(List<string> experiments)
        {
            // Copies the given list; null gives an empty list.
            Experiments = experiments?.ToList() ?? new List<string>();
        }
    }

    public class ReAgencySaveData
    {
        public string name;
        public Dictionary<string, int> rocketScience;
        public Dictionary<string, double> partRecords;
    }
}
