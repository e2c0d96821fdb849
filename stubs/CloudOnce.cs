// Stand-in for CloudOnce (sign-in, cloud save, achievements, leaderboards) and for the game server behind it.
// A local player is signed in; the cloud store is the file that NODED_CLOUD names, in memory when that is unset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace CloudOnce {
    public enum PersistenceType { Latest }

    public static class Cloud {
        public static bool IsSignedIn { get; private set; }
        public static bool CloudSaveEnabled { get; set; }
        public static string PlayerID => IsSignedIn ? "local-player" : "";
        public static string PlayerDisplayName => IsSignedIn ? Environment.UserName : "";
        public static string ServiceName => "Local Game Server";
        public static event Action<bool> OnSignedInChanged;
        public static event Action<string[]> OnNewCloudValues;

        // Signs in on a later frame, as the service answers, then synchronizes when cloud save is on.
        public static void Initialize(bool cloudSaveEnabled = true, bool autoSignIn = true) {
            CloudSaveEnabled = cloudSaveEnabled;
            if (!autoSignIn) return;
            Host.Later(() => {
                IsSignedIn = true;
                OnSignedInChanged?.Invoke(true);
                if (CloudSaveEnabled) Storage.Synchronize();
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

            public static void Synchronize() {
                Save();
                if (!CloudSaveEnabled || !IsSignedIn) return;
                var changed = new List<string>();
                foreach (KeyValuePair<string, GameServer.Entry> pair in GameServer.Load()) {
                    if (pair.Value.time > CloudPrefs.Local(pair.Key).time) {
                        CloudPrefs.SetLocal(pair.Key, pair.Value);
                        changed.Add(pair.Key);
                    }
                }
                if (changed.Count > 0) OnNewCloudValues?.Invoke(changed.ToArray());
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

        public void SubmitScore(long score) {
            if (Cloud.IsSignedIn) GameServer.Submit(ID, Cloud.PlayerID, score);
        }
    }

    public static class Leaderboards {
        public static readonly UnifiedLeaderboard main = new UnifiedLeaderboard("main");
    }

    // The game server: the cloud store and each leaderboard's best score per player.
    public static class GameServer {
        public class Entry {
            public string value;
            public long time;
        }

        static Dictionary<string, Entry> memory = new Dictionary<string, Entry>();
        static readonly Dictionary<string, Dictionary<string, long>> boards = new Dictionary<string, Dictionary<string, long>>();
        static string StoreFile => Environment.GetEnvironmentVariable("NODED_CLOUD");

        internal static Dictionary<string, Entry> Load() => string.IsNullOrEmpty(StoreFile) ? new Dictionary<string, Entry>(memory)
            : File.Exists(StoreFile) ? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(StoreFile)) : new Dictionary<string, Entry>();

        internal static void Store(Dictionary<string, Entry> cloud) {
            if (string.IsNullOrEmpty(StoreFile)) memory = cloud;
            else File.WriteAllText(StoreFile, JsonConvert.SerializeObject(cloud, Formatting.Indented));
        }

        internal static void Submit(string board, string player, long score) {
            if (!boards.TryGetValue(board, out Dictionary<string, long> scores)) boards[board] = scores = new Dictionary<string, long>();
            scores[player] = Math.Max(score, scores.TryGetValue(player, out long best) ? best : long.MinValue);
        }

        internal static int Rank(string board, string player) =>
            boards.TryGetValue(board, out Dictionary<string, long> scores) && scores.TryGetValue(player, out long mine) ? 1 + scores.Values.Count(s => s > mine) : 0;

        // Forgets what the in-memory store and the leaderboards hold, and locks the achievements again.
        public static void Clear() {
            memory = new Dictionary<string, Entry>();
            boards.Clear();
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
