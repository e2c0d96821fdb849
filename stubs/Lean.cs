// Stand-in for Lean Touch (turns the engine stand-in's touches into finger events) and Lean Localization
// (phrases from a table that the host loads).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lean.Touch {
    public class LeanFinger {
        public int Index;
        /// <summary>
        /// Never set here, so always false; Lean Touch sets it when the finger began over a GUI
        /// element.
        /// </summary>
        public bool StartedOverGui;
        public Vector2 ScreenPosition;

        public Vector3 GetWorldPosition(float distance) => Camera.main.ScreenToWorldPoint(new Vector3(ScreenPosition.x, ScreenPosition.y, distance));
    }

    public class LeanTouch : MonoBehaviour {
        public static event Action<LeanFinger> OnFingerDown, OnFingerSet, OnFingerUp;
        static readonly List<LeanFinger> fingers = new List<LeanFinger>();

        void Update() {
            foreach (LeanFinger gone in fingers.Where(f => !Input.touches.Any(t => t.fingerId == f.Index)).ToArray()) Up(gone);
            foreach (UnityEngine.Touch touch in Input.touches) {
                LeanFinger finger = fingers.FirstOrDefault(f => f.Index == touch.fingerId);
                if (finger == null) {
                    fingers.Add(finger = new LeanFinger { Index = touch.fingerId, ScreenPosition = touch.position });
                    OnFingerDown?.Invoke(finger);
                }
                finger.ScreenPosition = touch.position;
                if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) Up(finger);
                else OnFingerSet?.Invoke(finger);
            }
        }

        static void Up(LeanFinger finger) {
            fingers.Remove(finger);
            OnFingerUp?.Invoke(finger);
        }

        internal static void Reset() {
            fingers.Clear();
            OnFingerDown = OnFingerSet = OnFingerUp = null;
        }
    }
}

namespace Lean.Localization {
    public class LeanLocalization : MonoBehaviour {
        // The current language's phrases, by name; the host loads them.
        public static readonly Dictionary<string, string> Phrases = new Dictionary<string, string>();

        public static string GetTranslationText(string name) => Phrases.TryGetValue(name, out string text) ? text : null;
    }
}
