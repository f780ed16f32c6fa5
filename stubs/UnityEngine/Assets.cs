// Stand-in for UnityEngine's assets and storage: Resources (from the Resources folder beside the program), Texture2D,
// Sprite, Font, AudioClip, AudioSource, TextAsset, ImageConversion, PlayerPrefs and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Only the size is stored here, and no pixel memory is allocated, unlike Unity's
        /// Texture2D, which holds the pixels.
        /// </summary>
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        internal void Resize(int w, int h) { width = w; height = h; }

        /// <summary>The size in a PNG's header, or null for bytes that are no PNG.</summary>
        internal static Vector2Int? PngSize(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return null;
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return null;
            int Read(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            return new Vector2Int(Read(16), Read(20));
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// The size is ignored, and only the first name is kept, as the font's name; an empty array
        /// throws.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0] };
    }

    public sealed class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;

        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? samples.Length / (float)channels / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }

        /// <summary>Reads a PCM WAV file's format and length; its samples stay silent here.</summary>
        internal static AudioClip FromWav(string name, byte[] wav)
        {
            int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
            int at = 12, size = 0;
            while (at + 8 <= wav.Length)
            {
                size = BitConverter.ToInt32(wav, at + 4);
                if (wav[at] == 'd' && wav[at + 1] == 'a' && wav[at + 2] == 't' && wav[at + 3] == 'a') break;
                at += 8 + size;
            }
            return Create(name, size / Math.Max(1, channels * bits / 8), channels, rate, false);
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private double clipEnds, oneShotEnds;
        private bool playing;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }

        /// <summary>True while the clip plays (for ever when looping) or a one-shot has not ended.</summary>
        public bool isPlaying => (playing && clip && (loop || Time.timeAsDouble < clipEnds)) || Time.timeAsDouble < oneShotEnds;

        /// <summary>
        /// No sound is made here: Play only records when the clip would end on the engine clock,
        /// and isPlaying compares that time with the current time.
        /// </summary>
        public void Play()
        {
            playing = true;
            clipEnds = Time.timeAsDouble + (clip ? clip.length : 0f);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip shot)
        {
            // As with Play, nothing is heard here; the call only extends the time up to which
            // isPlaying stays true.
            if (shot) oneShotEnds = Math.Max(oneShotEnds, Time.timeAsDouble + shot.length);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the PNG's size; false for bytes that are no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            Vector2Int? size = Texture2D.PngSize(data);
            if (size == null) return false;
            tex.Resize(size.Value.x, size.Value.y);
            return true;
        }
    }

    public static class Resources
    {
        private static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Loads Resources/path with the extension the type reads; a missing path gives null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            // Files on disk are tried with these extensions in this order, unlike Unity, which
            // loads built assets by path; with T as Object, a .png shadows a .json of the same
            // name.
            foreach (string extension in new[] { ".png", ".json", ".txt", ".wav" })
            {
                string file = Path.Combine(Folder, path + extension);
                if (File.Exists(file) && Read(file, typeof(T)) is T asset) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var assets = new List<T>();
            string folder = Path.Combine(Folder, path);
            if (Directory.Exists(folder))
            {
                string[] files = Directory.GetFiles(folder);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files) if (Read(file, typeof(T)) is T asset) assets.Add(asset);
            }
            return assets.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font { name = path } : null;

        private static Object Read(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file))
            {
                case ".png":
                    Vector2Int? size = Texture2D.PngSize(File.ReadAllBytes(file));
                    if (size == null) return null;
                    var texture = new Texture2D(size.Value.x, size.Value.y) { name = name };
                    if (type == typeof(Sprite)) return new Sprite { name = name, texture = texture, rect = new Rect(0, 0, texture.width, texture.height) };
                    return type.IsAssignableFrom(typeof(Texture2D)) ? texture : null;
                case ".json":
                case ".txt":
                    return type.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset { name = name, text = File.ReadAllText(file) } : null;
                case ".wav":
                    return type.IsAssignableFrom(typeof(AudioClip)) ? AudioClip.FromWav(name, File.ReadAllBytes(file)) : null;
            }
            return null;
        }
    }

    /// <summary>Kept in a JSON file: PLAYERPREFS_PATH, else PlayerPrefs.json beside the program.</summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, string> strings = new Dictionary<string, string>();
            public Dictionary<string, int> ints = new Dictionary<string, int>();
        }

        private static string loadedPath;
        private static Store store;

        private static string FilePath
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH");
                return string.IsNullOrEmpty(setting) ? Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json") : setting;
            }
        }

        private static Store Current
        {
            get
            {
                string path = FilePath;
                if (store == null || loadedPath != path)
                {
                    loadedPath = path;
                    store = File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store() : new Store();
                }
                return store;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Current.strings.TryGetValue(key, out string value) ? value : defaultValue;
        public static void SetString(string key, string value) => Current.strings[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Current.ints.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Current.ints[key] = value;

        /// <summary>
        /// Values reach the file only when Save is called here; Unity also writes PlayerPrefs when
        /// the application quits.
        /// </summary>
        public static void Save()
        {
            string path = FilePath;
            Store saved = Current;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonConvert.SerializeObject(saved, Formatting.Indented));
        }
    }

    /// <summary>Hands on to Newtonsoft.Json with Unity's rules: fields only, [NonSerialized] skipped, and
    /// ArgumentException for malformed JSON.</summary>
    public static class JsonUtility
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Only public fields are kept here, so private fields marked [SerializeField], which
            /// Unity's JsonUtility writes, are skipped.
            /// </summary>
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType) =>
                base.GetSerializableMembers(objectType).FindAll(m => m is System.Reflection.FieldInfo field && field.IsPublic && !field.IsDefined(typeof(NonSerializedAttribute), false));
        }

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);

        public static T FromJson<T>(string json)
        {
            try { return JsonConvert.DeserializeObject<T>(json, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
