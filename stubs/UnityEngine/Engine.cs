// Stand-in for the rest of the Unity engine the scripts touch: camera, screen, time, touch input, PlayerPrefs,
// Application, JsonUtility and the plain-state audio and render components. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine {
    public class Camera : Behaviour {
        public float orthographicSize = 5;

        /// <summary>
        /// Picks the first live Camera whatever its tag, unlike Unity, which returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Host.Live<Camera>().FirstOrDefault();

        float HalfWidth => orthographicSize * Screen.width / Screen.height;

        /// <summary>
        /// Treats the camera as orthographic and unrotated; Unity also applies the camera's
        /// rotation and perspective projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p) {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x / Screen.width * 2 - 1) * HalfWidth, c.y + (p.y / Screen.height * 2 - 1) * orthographicSize, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p) {
            Vector3 c = transform.position;
            return new Vector3(((p.x - c.x) / HalfWidth + 1) / 2 * Screen.width, ((p.y - c.y) / orthographicSize + 1) / 2 * Screen.height, p.z - c.z);
        }
    }

    public static class Screen {
        public static int width = 1080, height = 1920;
    }

    public static class Time {
        public static float time, deltaTime;
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch {
        public int fingerId;
        public Vector2 position;
        public TouchPhase phase;
        public float pressure, maximumPossiblePressure;
    }

    public static class Input {
        // The host puts this frame's touches here.
        public static readonly List<Touch> touches = new List<Touch>();
        /// <summary>
        /// Fixed at true here, while Unity reports whether the device can sense touch pressure.
        /// </summary>
        public static bool touchPressureSupported => true;
        public static Touch GetTouch(int index) => touches[index];
    }

    public static class PlayerPrefs {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value.ToString();
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
        public static void DeleteAll() => values.Clear();

        // Unity keeps these on the phone; the host loads them from a file and saves them back.
        public static void Load(string file) {
            values.Clear();
            if (File.Exists(file)) {
                foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))) values[pair.Key] = pair.Value;
            }
        }

        public static void Save(string file) => File.WriteAllText(file, JsonConvert.SerializeObject(values, Formatting.Indented));
    }

    public static class Application {
        public static int targetFrameRate = -1;

        // The phone's browser: prints the address it would open.
        public static void OpenURL(string url) => Console.WriteLine("open " + url);
    }

    public static class Resources {
        /// <summary>
        /// Does nothing and returns nothing, unlike Unity, which unloads unreferenced assets and
        /// returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public class WaitForEndOfFrame { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    public static class JsonUtility {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings {
            ContractResolver = new PublicFields(), ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite) {
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
            Serialization.Fill(objectToOverwrite);
        }

        // Unity's JsonUtility reads and writes public fields only, and no references to engine objects.
        class PublicFields : DefaultContractResolver {
            protected override List<MemberInfo> GetSerializableMembers(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => !f.IsNotSerialized && !typeof(Object).IsAssignableFrom(f.FieldType)).Cast<MemberInfo>().ToList();
        }
    }

    public class AudioSource : Behaviour {
        public float volume = 1;
        public bool mute;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, whereas in Unity it turns false by itself when a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Renderer : Component {
        Material instance;
        public bool enabled { get; set; } = true;
        public Material material { get => instance ?? (instance = new Material()); set => instance = value; }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
    }

    public class SpriteRenderer : Renderer {
        public Color color = Color.white;
        public Sprite sprite;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer {
        public Color endColor = Color.white;
    }

    public class Material : Object {
        public Vector2 mainTextureScale = new Vector2(1, 1), mainTextureOffset;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour {
        public int sortingOrder;
        public RenderMode renderMode;
    }

    public class Sprite : Object { }

    public class Texture : Object { }

    public class Texture2D : Texture {
        // A blank 1x1 image.
        public byte[] EncodeToPNG() => Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
