// Stand-ins for the small native plug-ins: TapticPlugin (the phone's haptics), DigitalRuby's LightningBolt
// (a renderer), Share (the share sheet), NativeReviewRequest (the store's review prompt),
// zzTransparencyCapture (a screenshot renderer) and the inspector's ReorderableAttribute.
using System;
using UnityEngine;

namespace TapticPlugin {
    public enum NotificationFeedback { Success, Warning, Error }

    public static class TapticManager {
        public static bool IsSupport() => true;
        public static void Notification(NotificationFeedback feedback) { }
        public static void Selection() { }
    }
}

namespace DigitalRuby.LightningBolt {
    public class LightningBoltScript : MonoBehaviour {
        public GameObject StartObject, EndObject;
        public bool ManualMode;
    }
}

public static class Share {
    public static void OpenShareDialog(string title, string text, Texture2D image) => Console.WriteLine("share " + title + ": " + text);
}

public static class NativeReviewRequest {
    public static void RequestReview() => Console.WriteLine("review requested");
}

public static class zzTransparencyCapture {
    public static void captureScreenshot(string file) => Console.WriteLine("capture " + file);
}

[AttributeUsage(AttributeTargets.Field)]
public class ReorderableAttribute : Attribute { }
