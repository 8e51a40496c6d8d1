/*
 * Loads the mod's JSON data into ReConfigs and provides small shared helpers for logging, frame
 * delays, sandbox checks, resource IDs, colour tags and game notifications. Configs is null until
 * InitCustomData has run, and the agency and kerbal code reads it.
 */
using System.Collections.Generic;
using System.IO;
using KSP.Game;
using KSP.Sim.ResourceSystem;
using KSP.UI.Binding;
using Newtonsoft.Json;
using UnityEngine;

namespace KSRe
{
    // The mod's data file, KSRe.json.
    public class ReConfigs
    {
        public Dictionary<string, List<string>> CelHouseElems = new Dictionary<string, List<string>>();
        public Dictionary<string, double> DmgSciRates = new Dictionary<string, double>();
        public Dictionary<string, List<string>> ResMaps = new Dictionary<string, List<string>>();
        // Agency name -> experiment IDs; the first agency is the player's own.
        public Dictionary<string, List<string>> Agencies = new Dictionary<string, List<string>>();
    }

    public static class ReUtil
    {
        public static ReConfigs Configs { get; private set; }

        public static void Log(object message)
        {
            RePlugin.Instance.SWLogger.LogMessage(message);
        }

        public static void InitCustomData()
        {
            // Reads KSRe.json from the folder holding this assembly; a missing or malformed file
            // makes this throw.
            string path = Path.Combine(Path.GetDirectoryName(typeof(ReUtil).Assembly.Location), "KSRe.json");
            Configs = JsonConvert.DeserializeObject<ReConfigs>(File.ReadAllText(path));
        }

        public static void Delay(int frames, Callback callback)
        {
            // The callback runs after the given number of frames in a coroutine owned by the
            // plugin instance.
            RePlugin.Instance.StartCoroutine(CallbackUtil.DelayedCallback(frames, callback));
        }

        public static bool IsGameSandbox()
        {
            return GameManager.Instance.Game.SessionManager.IsSandboxMode();
        }

        public static string GetColorForRange(double min, double max, double value)
        {
            // InverseLerp clamps to 0–1, so values below min are pure green and above max pure
            // red. With -25 to 90, a value of 90 gives red.
            float t = Mathf.InverseLerp((float)min, (float)max, (float)value);
            return $"<color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(Color.green, Color.red, t))}>";
        }

        public static ResourceDefinitionID GetResID(string name)
        {
            return GameManager.Instance.Game.ResourceDefinitionDatabase.GetResourceIDFromName(name);
        }

        /// <summary>
        /// Always sent as an alert tier notice; the title is used directly as a localization key.
        /// </summary>
        public static void PushNotify(string title, string line, NotificationImportance importance, bool modTerm = true, params object[] args)
        {
            NotificationData notification = new NotificationData() { Tier = NotificationTier.Alert, Importance = importance };
            notification.AlertTitle.LocKey = title;
            // The mod's own notices name only the last piece of their "KerbalLife/Notifications/" term.
            notification.FirstLine.LocKey = modTerm ? "KerbalLife/Notifications/" + line : line;
            notification.FirstLine.ObjectParams = args;
            GameManager.Instance.Game.Notifications.ProcessNotification(notification);
        }
    }
}
