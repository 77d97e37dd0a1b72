// Stand-in for UnityEngine.AssetBundle: reads the add-on's plain-text placeholder bundle and builds blank prefabs and silent clips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // Format: '#' comments; "prefab <path>" then "  <child/path|.> [Component ...] [size=x,y,z] [center=x,y,z] [pos=x,y,z]" lines; "clip <path> <seconds>".
    public class AssetBundle : Object
    {
        readonly Dictionary<string, List<string>> m_prefabs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, float> m_clips = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            var ab = new AssetBundle { name = Path.GetFileName(path) };
            List<string> current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                if (raw.StartsWith("  ") && current != null) { current.Add(raw.Trim()); continue; }
                var w = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                current = null;
                if (w[0] == "prefab" && w.Length >= 2) ab.m_prefabs[w[1]] = current = new List<string>();
                else if (w[0] == "clip" && w.Length >= 3) ab.m_clips[w[1]] = float.Parse(w[2], CultureInfo.InvariantCulture);
            }
            return ab;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = m_prefabs.Keys.Concat(m_clips.Keys).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
                ?? m_prefabs.Keys.Concat(m_clips.Keys).FirstOrDefault(k => string.Equals(Path.GetFileNameWithoutExtension(k), name, StringComparison.OrdinalIgnoreCase));
            if (key == null) return null;
            if (!m_loaded.TryGetValue(key, out var obj) || !Alive(obj))
            {
                if (m_clips.TryGetValue(key, out float sec))
                {
                    // Every clip is built as silent mono audio at 44100 Hz with the listed length
                    // and at least one sample, so 1.5 seconds gives 66150 zero samples, unlike a
                    // Unity bundle, which keeps each clip's recorded samples, channel count and
                    // rate.
                    var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(key), Math.Max(1, (int)Math.Round(sec * 44100)), 1, 44100, false);
                    obj = clip;
                }
                else obj = BuildPrefab(key, m_prefabs[key]);
                m_loaded[key] = obj;
            }
            return type.IsInstanceOfType(obj) ? obj : null;
        }

        static GameObject BuildPrefab(string key, List<string> lines)
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(key), true);
            foreach (var line in lines)
            {
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var t = root.transform;
                if (w[0] != ".")
                    foreach (var part in w[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var next = t.Find(part);
                        if (next == null) { next = new GameObject(part, true).transform; next.SetParent(t, false); }
                        t = next;
                    }
                foreach (var word in w.Skip(1))
                {
                    if (word.StartsWith("size=")) (t.GetComponent<BoxCollider>() ?? t.gameObject.AddComponent<BoxCollider>()).size = ParseVec(word.Substring(5));
                    else if (word.StartsWith("center=")) (t.GetComponent<BoxCollider>() ?? t.gameObject.AddComponent<BoxCollider>()).center = ParseVec(word.Substring(7));
                    else if (word.StartsWith("pos=")) t.localPosition = ParseVec(word.Substring(4));
                    else
                    {
                        var ct = ComponentType(word) ?? throw new FormatException("Unknown component type in asset bundle: " + word);
                        if (t.GetComponent(ct) == null) t.gameObject.AddComponent(ct);
                    }
                }
            }
            return root;
        }

        static Vector3 ParseVec(string s)
        {
            var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(p[0], p[1], p[2]);
        }

        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        static Type ComponentType(string name)
        {
            if (s_types.TryGetValue(name, out var t)) return t;
            var found = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                .Where(x => x.Name == name && typeof(Component).IsAssignableFrom(x) && !x.IsAbstract)
                .OrderBy(x => x.Namespace != null && x.Namespace.StartsWith("UnityEngine") ? 0 : 1).FirstOrDefault();
            return s_types[name] = found;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var o in m_loaded.Values) if (o is GameObject) DestroyImmediate(o); else if (o != null) o.m_destroyed = true;
            m_loaded.Clear();
            m_destroyed = true;
        }
    }
}
