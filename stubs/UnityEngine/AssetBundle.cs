// Stand-in for Unity's AssetBundle (the real one ships with the Unity engine, which is not available here).
// A bundle here is a JSON file of this stand-in's own:
// { "assets": { "assets/stages/forest.prefab": <node>, "assets/art/moon.png": {"sprite": "moon"} } }
// node: { "name", "active", "tag", "rect": true (RectTransform), "components": [ {"type": "TypeName", <member>: <value>...} ], "children": [node...] }
// A component entry of type "Transform"/"RectTransform" sets the transform's members. Values: numbers, strings, bools, enum names,
// [x,y,z] for vectors/colours, arrays for lists, objects for [Serializable] classes, {"ref": "Child/Sub"} for an object of the prefab
// ("" is the root) with "component": "TypeName" for one of its components, {"sprite": "name"} for a placeholder sprite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>A file of assets; prefabs in it are templates that Instantiate copies into the world.</summary>
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        readonly Dictionary<string, JsonElement> m_assets = new Dictionary<string, JsonElement>();
        readonly Dictionary<string, Object> m_made = new Dictionary<string, Object>();

        /// <summary>Loads a bundle file; null when it cannot be read or one of the same name is loaded.</summary>
        public static AssetBundle LoadFromFile(string _path)
        {
            try
            {
                string name = Path.GetFileName(_path);
                lock (s_loaded)
                {
                    if (s_loaded.Any(_b => _b.name == name))
                    {
                        Debug.LogError($"The AssetBundle '{_path}' can't be loaded because another AssetBundle with the same name is already loaded.");
                        return null;
                    }
                }
                AssetBundle b = new AssetBundle { name = name };
                // Every entry under the file's "assets" object is kept as a detached JSON clone
                // keyed by its lower-cased path, whereas Unity reads its own binary archive and
                // keeps no such text.
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(_path)))
                {
                    foreach (JsonProperty p in doc.RootElement.GetProperty("assets").EnumerateObject())
                    {
                        b.m_assets[p.Name.ToLowerInvariant()] = p.Value.Clone();
                    }
                }
                lock (s_loaded)
                {
                    s_loaded.Add(b);
                }
                return b;
            }
            catch (Exception e)
            {
                Debug.LogError($"Unable to open archive file: {_path} ({e.Message})");
                return null;
            }
        }

        /// <summary>Unloads every bundle.</summary>
        public static void UnloadAllAssetBundles(bool _unloadAllObjects)
        {
            AssetBundle[] all;
            lock (s_loaded)
            {
                all = s_loaded.ToArray();
            }
            foreach (AssetBundle b in all)
            {
                b.Unload(_unloadAllObjects);
            }
        }

        /// <summary>The asset paths, lower case.</summary>
        public string[] GetAllAssetNames() => m_assets.Keys.ToArray();

        /// <summary>An asset by path or bare name (no folder, no extension), ignoring case; the same object on every call; null if absent.</summary>
        public Object LoadAsset(string _name)
        {
            string key = _name?.ToLowerInvariant();
            if (key == null || !m_assets.ContainsKey(key))
            {
                key = m_assets.Keys.FirstOrDefault(_k => Path.GetFileNameWithoutExtension(_k) == key || Path.GetFileName(_k) == key);
            }
            if (key == null)
            {
                return null;
            }
            lock (Engine.Gate)
            {
                if (!m_made.TryGetValue(key, out Object made))
                {
                    JsonElement e = m_assets[key];
                    try
                    {
                        made = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("sprite", out JsonElement s)
                            ? new Sprite(s.GetString())
                            : BuildPrefab(e, Path.GetFileNameWithoutExtension(key));
                    }
                    catch (Exception x)
                    {
                        Debug.LogError($"Asset '{key}' of bundle {name} is malformed: {x.Message}");
                        return null;
                    }
                    m_made[key] = made;
                }
                return made;
            }
        }

        /// <summary>Unloads the bundle; with true its loaded assets are destroyed too.</summary>
        public void Unload(bool _unloadAllLoadedObjects)
        {
            lock (s_loaded)
            {
                s_loaded.Remove(this);
            }
            if (_unloadAllLoadedObjects)
            {
                foreach (Object o in m_made.Values)
                {
                    DestroyImmediate(o);
                }
            }
            // Only the cache of made objects is dropped: the bundle keeps its asset entries and is
            // not destroyed, so LoadAsset still builds assets after Unload here, whereas in Unity
            // an unloaded bundle can load nothing more.
            m_made.Clear();
        }

        #region Building

        static GameObject BuildPrefab(JsonElement _node, string _defaultName)
        {
            List<(object target, MemberInfo member, JsonElement value)> fills = new List<(object, MemberInfo, JsonElement)>();
            GameObject root = null;
            Engine.Capture(() => root = BuildNode(_node, _defaultName, fills));
            fills.ForEach(_f => Set(_f.target, _f.member, _f.value, root));
            return root;
        }

        static GameObject BuildNode(JsonElement _node, string _defaultName, List<(object, MemberInfo, JsonElement)> _fills)
        {
            bool rect = _node.TryGetProperty("rect", out JsonElement r) && r.GetBoolean();
            GameObject g = new GameObject(Str(_node, "name") ?? _defaultName, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            g.tag = Str(_node, "tag") ?? g.tag;
            g.m_active = !_node.TryGetProperty("active", out JsonElement a) || a.GetBoolean();
            if (_node.TryGetProperty("components", out JsonElement comps))
            {
                foreach (JsonElement c in comps.EnumerateArray())
                {
                    Type t = FindType(Str(c, "type"));
                    Component comp = t == typeof(Transform) || t == typeof(RectTransform) ? g.transform : g.AddComponent(t);
                    foreach (JsonProperty p in c.EnumerateObject().Where(_p => _p.Name != "type"))
                    {
                        if (p.Name == "enabled" && comp is Behaviour b)
                        {
                            b.m_enabled = p.Value.GetBoolean();
                            continue;
                        }
                        _fills.Add((comp, FindMember(t, p.Name), p.Value));
                    }
                }
            }
            if (_node.TryGetProperty("children", out JsonElement kids))
            {
                foreach (JsonElement k in kids.EnumerateArray())
                {
                    BuildNode(k, "GameObject", _fills).transform.SetParent(g.transform, false);
                }
            }
            return g;
        }

        static string Str(JsonElement _e, string _name) => _e.TryGetProperty(_name, out JsonElement v) ? v.GetString() : null;

        /// <summary>A field (any visibility, base types too) or a writable property.</summary>
        static MemberInfo FindMember(Type _type, string _name)
        {
            // Any field, whatever its visibility or attributes, and any writable property can be
            // filled from a bundle here, whereas Unity's serializer fills only public or
            // [SerializeField] fields and never sets properties.
            for (Type t = _type; t != null; t = t.BaseType)
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                MemberInfo m = (MemberInfo)t.GetField(_name, all) ?? t.GetProperty(_name, all);
                if (m is FieldInfo || (m is PropertyInfo pi && pi.CanWrite))
                {
                    return m;
                }
            }
            throw new InvalidDataException($"{_type.Name} has no member '{_name}'");
        }

        static void Set(object _target, MemberInfo _m, JsonElement _value, GameObject _root)
        {
            if (_m is FieldInfo f)
            {
                f.SetValue(_target, Convert(_value, f.FieldType, _root));
            }
            else
            {
                ((PropertyInfo)_m).SetValue(_target, Convert(_value, ((PropertyInfo)_m).PropertyType, _root));
            }
        }

        /// <summary>A type by full or short name, from any loaded assembly (the app's "App" included).</summary>
        static Type FindType(string _name)
        {
            lock (s_types)
            {
                if (!s_types.TryGetValue(_name, out Type t))
                {
                    IEnumerable<Type> all = AppDomain.CurrentDomain.GetAssemblies().SelectMany(_a =>
                    {
                        try
                        {
                            return _a.GetTypes();
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            return e.Types.Where(_x => _x != null);
                        }
                    }).Where(typeof(Component).IsAssignableFrom).ToList();
                    t = all.FirstOrDefault(_x => _x.FullName == _name) ?? all.FirstOrDefault(_x => _x.Name == _name) ?? Type.GetType(_name + ", App")
                        ?? throw new InvalidDataException($"Unknown component type '{_name}'");
                    s_types[_name] = t;
                }
                return t;
            }
        }

        static object Convert(JsonElement _v, Type _t, GameObject _root)
        {
            if (_v.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            if (typeof(Object).IsAssignableFrom(_t) && _v.ValueKind == JsonValueKind.Object)
            {
                if (_v.TryGetProperty("sprite", out JsonElement s))
                {
                    return new Sprite(s.GetString());
                }
                string path = Str(_v, "ref");
                Transform target = string.IsNullOrEmpty(path) ? _root.transform : _root.transform.Find(path)
                                   ?? throw new InvalidDataException($"No object at '{path}' in prefab {_root.name}");
                string comp = Str(_v, "component");
                if (comp != null)
                {
                    return target.gameObject.GetComponent(FindType(comp));
                }
                return _t == typeof(GameObject) || _t == typeof(Object) ? target.gameObject : target.gameObject.GetComponent(_t);
            }
            if (_t.IsEnum)
            {
                return _v.ValueKind == JsonValueKind.String ? Enum.Parse(_t, _v.GetString(), true) : Enum.ToObject(_t, _v.GetInt64());
            }
            if (_t == typeof(string))
            {
                return _v.GetString();
            }
            if (_t.IsPrimitive)
            {
                return _t == typeof(bool) ? _v.GetBoolean() : System.Convert.ChangeType(_v.GetDouble(), _t);
            }
            if (_v.ValueKind == JsonValueKind.Array)
            {
                if (_t.IsArray || (_t.IsGenericType && _t.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type et = _t.IsArray ? _t.GetElementType() : _t.GetGenericArguments()[0];
                    IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                    foreach (JsonElement x in _v.EnumerateArray())
                    {
                        list.Add(Convert(x, et, _root));
                    }
                    if (!_t.IsArray)
                    {
                        return list;
                    }
                    Array arr = Array.CreateInstance(et, list.Count);
                    list.CopyTo(arr, 0);
                    return arr;
                }
                object vec = Activator.CreateInstance(_t);
                FieldInfo[] fs = _t.GetFields(BindingFlags.Instance | BindingFlags.Public);
                int i = 0;
                foreach (JsonElement x in _v.EnumerateArray())
                {
                    fs[i].SetValue(vec, Convert(x, fs[i].FieldType, _root));
                    i++;
                }
                return vec;
            }
            object o = Activator.CreateInstance(_t, true);
            foreach (JsonProperty p in _v.EnumerateObject())
            {
                Set(o, FindMember(_t, p.Name), p.Value, _root);
            }
            return o;
        }

        #endregion
    }
}
