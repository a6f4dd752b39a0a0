// Stand-in for Unity's UnityEngine.SceneManagement (the real one ships with the Unity engine, which is not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded (or loading) scene's record.</summary>
    internal sealed class SceneData
    {
        public int buildIndex;
        public string name;
        public bool loaded;
    }

    /// <summary>A handle to a scene.</summary>
    public struct Scene
    {
        readonly SceneData m_data;

        internal Scene(SceneData _data) { m_data = _data; }

        /// <summary>Whether the scene is loaded.</summary>
        public bool isLoaded => m_data != null && m_data.loaded;
    }

    /// <summary>Loads and unloads scenes whose content the host registers by build index and name.</summary>
    public static class SceneManager
    {
        static readonly Dictionary<int, (string name, Action build)> s_registry = new Dictionary<int, (string, Action)>();
        static readonly List<SceneData> s_scenes = new List<SceneData>();
        static readonly List<Action> s_pending = new List<Action>();
        static SceneData s_active;

        /// <summary>Declares a scene: its build index, name, and the action that creates its root objects.</summary>
        public static void Register(int _buildIndex, string _name, Action _build)
        {
            lock (Engine.Gate)
            {
                s_registry[_buildIndex] = (_name, _build);
            }
        }

        /// <summary>Number of loaded (or loading) scenes.</summary>
        public static int sceneCount => s_scenes.Count;

        internal static SceneData ActiveData => s_active;

        /// <summary>A loaded scene by name (invalid when not loaded).</summary>
        public static Scene GetSceneByName(string _name) => new Scene(s_scenes.FirstOrDefault(_s => _s.name == _name));

        /// <summary>Loads a scene by build index at the start of the next frame.</summary>
        public static void LoadScene(int _buildIndex, LoadSceneMode _mode = LoadSceneMode.Single)
        {
            lock (Engine.Gate)
            {
                if (!s_registry.TryGetValue(_buildIndex, out var entry))
                {
                    Debug.LogError($"Scene with build index {_buildIndex} couldn't be loaded because it has not been added to the build settings.");
                    return;
                }
                SceneData d = new SceneData { buildIndex = _buildIndex, name = entry.name };
                s_scenes.Add(d);
                s_active = s_active ?? d;
                s_pending.Add(() =>
                {
                    if (_mode == LoadSceneMode.Single)
                    {
                        s_scenes.Where(_s => _s != d).ToList().ForEach(Unload);
                    }
                    d.loaded = true;
                    List<GameObject> made = Engine.Capture(() =>
                    {
                        try
                        {
                            entry.build();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    });
                    Engine.GoLive(made, d);
                });
            }
        }

        /// <summary>Loads a scene by name at the start of the next frame.</summary>
        public static void LoadScene(string _name, LoadSceneMode _mode = LoadSceneMode.Single)
        {
            int index = s_registry.Where(_e => _e.Value.name == _name).Select(_e => _e.Key).DefaultIfEmpty(-1).First();
            LoadScene(index, _mode);
        }

        /// <summary>Unloads a scene by build index at the start of the next frame, destroying its objects.</summary>
        public static AsyncOperation UnloadSceneAsync(int _buildIndex) => Unload(s_scenes.FirstOrDefault(_s => _s.buildIndex == _buildIndex), _buildIndex.ToString());

        /// <summary>Unloads a scene by name at the start of the next frame.</summary>
        public static AsyncOperation UnloadSceneAsync(string _name) => Unload(s_scenes.FirstOrDefault(_s => _s.name == _name), _name);

        static AsyncOperation Unload(SceneData _d, string _what)
        {
            lock (Engine.Gate)
            {
                if (_d == null)
                {
                    Debug.LogError($"Scene to unload is invalid: {_what}");
                    return null;
                }
                AsyncOperation op = new AsyncOperation();
                s_pending.Add(() =>
                {
                    Unload(_d);
                    op.Complete();
                });
                return op;
            }
        }

        static void Unload(SceneData _d)
        {
            if (!s_scenes.Remove(_d))
            {
                return;
            }
            foreach (GameObject g in Engine.LiveObjects().Where(_g => _g.transform.parent == null && _g.m_scene == _d))
            {
                Engine.DestroyNow(g);
            }
            _d.loaded = false;
            if (s_active == _d)
            {
                s_active = s_scenes.FirstOrDefault();
            }
        }

        internal static void ProcessPending()
        {
            while (s_pending.Count > 0)
            {
                Action a = s_pending[0];
                s_pending.RemoveAt(0);
                a();
            }
        }

        internal static void Clear()
        {
            s_registry.Clear();
            s_scenes.Clear();
            s_pending.Clear();
            s_active = null;
        }
    }
}
