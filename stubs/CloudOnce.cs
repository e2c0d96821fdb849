// Stand-in for CloudOnce (sign-in, cloud save, achievements, leaderboards) and for the game server behind it.
// A local player is signed in; the cloud store and the leaderboards are kept in the file that NODED_CLOUD names, in
// memory when that is unset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace CloudOnce {
    public enum PersistenceType { Latest }

    /// <summary>
    /// Sign-in and cloud save are local here; the real CloudOnce signs in to the platform's game
    /// service and waits on its answer.
    /// </summary>
    public static class Cloud {
        public static bool IsSignedIn { get; private set; }
        public static bool CloudSaveEnabled { get; set; }
        public static string PlayerID => IsSignedIn ? "local-player" : "";
        public static string PlayerDisplayName => IsSignedIn ? Environment.UserName : "";
        public static string ServiceName => "Local Game Server";
        public static event Action<bool> OnSignedInChanged;
        public static event Action<string[]> OnNewCloudValues;

        // Signs in at once and, when cloud save is on, takes the cloud's newer values; there is no network to wait for.
        // The events follow on a later frame, as the service's answer would.
        public static void Initialize(bool cloudSaveEnabled = true, bool autoSignIn = true) {
            CloudSaveEnabled = cloudSaveEnabled;
            if (!autoSignIn) return;
            IsSignedIn = true;
            string[] taken = Storage.Take();
            Host.Later(() => {
                OnSignedInChanged?.Invoke(true);
                if (CloudSaveEnabled) Storage.Synchronize(taken);
            });
        }

        internal static void Reset() {
            IsSignedIn = false;
            OnSignedInChanged = null;
            OnNewCloudValues = null;
        }

        public static class Storage {
            // The values are kept locally as they are set; this sends the newer ones to the cloud.
            public static void Save() {
                if (!CloudSaveEnabled || !IsSignedIn) return;
                Dictionary<string, GameServer.Entry> cloud = GameServer.Load();
                foreach (string key in CloudPrefs.keys) {
                    GameServer.Entry local = CloudPrefs.Local(key);
                    if (!cloud.TryGetValue(key, out GameServer.Entry c) || local.time > c.time) cloud[key] = local;
                }
                GameServer.Store(cloud);
            }

            // Sends the newer local values, takes the cloud's newer ones and tells of those and of the ones taken before.
            public static void Synchronize(params string[] taken) {
                Save();
                string[] changed = taken.Union(Take()).ToArray();
                if (changed.Length > 0) OnNewCloudValues?.Invoke(changed);
            }

            // Takes the cloud's newer values into the local store; gives their keys.
            internal static string[] Take() {
                var changed = new List<string>();
                if (!CloudSaveEnabled || !IsSignedIn) return changed.ToArray();
                foreach (KeyValuePair<string, GameServer.Entry> pair in GameServer.Load()) {
                    if (pair.Value.time > CloudPrefs.Local(pair.Key).time) {
                        CloudPrefs.SetLocal(pair.Key, pair.Value);
                        changed.Add(pair.Key);
                    }
                }
                return changed.ToArray();
            }
        }
    }

    public static class CloudPrefs {
        internal static readonly HashSet<string> keys = new HashSet<string>();

        internal static GameServer.Entry Local(string key) => new GameServer.Entry {
            value = PlayerPrefs.GetString("CloudOnce." + key, null), time = long.Parse(PlayerPrefs.GetString("CloudOnce." + key + ".time", "0"))
        };

        internal static void SetLocal(string key, GameServer.Entry entry) {
            PlayerPrefs.SetString("CloudOnce." + key, entry.value);
            PlayerPrefs.SetString("CloudOnce." + key + ".time", entry.time.ToString());
        }

        public class CloudString {
            readonly string key, defaultValue;

            public CloudString(string key, PersistenceType persistenceType, string defaultValue = "") {
                this.key = key;
                this.defaultValue = defaultValue;
                keys.Add(key);
            }

            public string Value {
                get => PlayerPrefs.GetString("CloudOnce." + key, defaultValue);
                set => SetLocal(key, new GameServer.Entry { value = value, time = DateTime.UtcNow.Ticks });
            }
        }
    }

    public class UnifiedAchievement {
        internal static readonly List<UnifiedAchievement> all = new List<UnifiedAchievement>();
        public readonly string ID;
        public bool IsUnlocked;
        public double Progress;

        public UnifiedAchievement(string id) {
            ID = id;
            all.Add(this);
        }

        /// <summary>
        /// Only sets these local fields; the real CloudOnce also reports the unlock to the
        /// platform's achievement service.
        /// </summary>
        public void Unlock() {
            IsUnlocked = true;
            Progress = 100;
        }

        public void Increment(double current, double total) {
            Progress = Math.Max(Progress, current / total * 100);
            if (Progress >= 100) IsUnlocked = true;
        }
    }

    public static class Achievements {
        public static readonly UnifiedAchievement shape = new UnifiedAchievement("shape"), walk = new UnifiedAchievement("walk"),
            expert = new UnifiedAchievement("expert"), tutorial1 = new UnifiedAchievement("tutorial1"), unlock = new UnifiedAchievement("unlock"),
            tutorial2 = new UnifiedAchievement("tutorial2"), sperfect = new UnifiedAchievement("sperfect"), wperfect = new UnifiedAchievement("wperfect"),
            perfect = new UnifiedAchievement("perfect"), beaten = new UnifiedAchievement("beaten");
    }

    public class UnifiedLeaderboard {
        public readonly string ID;

        public UnifiedLeaderboard(string id) { ID = id; }

        /// <summary>
        /// Keeps the player's best score in the local store; the real CloudOnce submits the score
        /// to the platform's leaderboard.
        /// </summary>
        public void SubmitScore(long score) {
            if (Cloud.IsSignedIn) GameServer.Submit(ID, Cloud.PlayerID, score);
        }
    }

    public static class Leaderboards {
        public static readonly UnifiedLeaderboard main = new UnifiedLeaderboard("main");
    }

    // The game server: the cloud store's values and each leaderboard's best score per player, kept in the file that
    // NODED_CLOUD names, in memory when that is unset.
    public static class GameServer {
        public class Entry {
            public string value;
            public long time;
        }

        class Data {
            public Dictionary<string, Entry> values = new Dictionary<string, Entry>();
            public Dictionary<string, Dictionary<string, long>> boards = new Dictionary<string, Dictionary<string, long>>();
        }

        static Data memory = new Data();
        static string StoreFile => Environment.GetEnvironmentVariable("NODED_CLOUD");

        static Data Read() => string.IsNullOrEmpty(StoreFile) ? memory
            : File.Exists(StoreFile) ? JsonConvert.DeserializeObject<Data>(File.ReadAllText(StoreFile)) : new Data();

        static void Write(Data data) {
            if (string.IsNullOrEmpty(StoreFile)) memory = data;
            else File.WriteAllText(StoreFile, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        internal static Dictionary<string, Entry> Load() => new Dictionary<string, Entry>(Read().values);

        internal static void Store(Dictionary<string, Entry> cloud) {
            Data data = Read();
            data.values = cloud;
            Write(data);
        }

        internal static void Submit(string board, string player, long score) {
            Data data = Read();
            if (!data.boards.TryGetValue(board, out Dictionary<string, long> scores)) data.boards[board] = scores = new Dictionary<string, long>();
            scores[player] = Math.Max(score, scores.TryGetValue(player, out long best) ? best : long.MinValue);
            Write(data);
        }

        internal static int Rank(string board, string player) =>
            Read().boards.TryGetValue(board, out Dictionary<string, long> scores) && scores.TryGetValue(player, out long mine) ? 1 + scores.Values.Count(s => s > mine) : 0;

        // Forgets what the in-memory store holds, and locks the achievements again.
        public static void Clear() {
            memory = new Data();
            foreach (UnifiedAchievement achievement in UnifiedAchievement.all) {
                achievement.IsUnlocked = false;
                achievement.Progress = 0;
            }
        }
    }
}

namespace CloudOnce.Internal.Utils {
    public static class CloudOnceUtils {
        public static string ToBase64String(string s) => string.IsNullOrEmpty(s) ? s : Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        public static string FromBase64StringToString(string s) => string.IsNullOrEmpty(s) ? s : Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }
}
