// Stand-in for Unity UI (Text, Image, Button, Toggle), UnityEvent, Unity Analytics and the Social leaderboard API.
// Nothing is drawn: the components keep the state that the scripts set and the host reads.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent {
        List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> {
        List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI {
    using UnityEngine.Events;

    public class Graphic : Behaviour {
        public Color color = Color.white;
    }

    public class Text : Graphic {
        public string text = "";
    }

    public class Image : Graphic {
        public Sprite sprite;
        public float fillAmount = 1;
    }

    public class Selectable : Behaviour {
        public bool interactable = true;
    }

    public class Button : Selectable {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool value;

        public bool isOn {
            get => value;
            set {
                if (this.value == value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace UnityEngine.Analytics {
    public static class Analytics {
        // The analytics service: prints each event.
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData) {
            // Prints the event and returns nothing, unlike Unity, which sends it to the analytics
            // service and returns an AnalyticsResult.
            Console.WriteLine("analytics " + customEventName + " " + string.Join(", ", eventData));
        }
    }
}

namespace UnityEngine.SocialPlatforms {
    public interface IScore {
        int rank { get; }
    }

    public interface ILeaderboard {
        string id { get; set; }
        IScore localUserScore { get; }
        void SetUserFilter(string[] userIDs);
        void LoadScores(Action<bool> callback);
    }
}

namespace UnityEngine {
    using UnityEngine.SocialPlatforms;

    public static class Social {
        public static ILeaderboard CreateLeaderboard() => new Leaderboard();

        // Answered by the game-server stand-in that CloudOnce's leaderboard submits to.
        class Leaderboard : ILeaderboard, IScore {
            string[] users = new string[0];
            public string id { get; set; }
            public int rank { get; private set; }
            public IScore localUserScore => this;
            public void SetUserFilter(string[] userIDs) => users = userIDs;

            /// <summary>
            /// Succeeds at once, ranking only the first filtered user id, or 0 with no filter,
            /// unlike Unity, which loads scores asynchronously through the active social platform.
            /// </summary>
            public void LoadScores(Action<bool> callback) {
                rank = users.Length == 0 ? 0 : CloudOnce.GameServer.Rank(id, users[0]);
                callback(true);
            }
        }
    }
}
