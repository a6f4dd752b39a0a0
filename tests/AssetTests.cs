/*
 * Exercises AssetBundleHandler, WipeCache, AppManager's object pool and
 * SessionInitialiser.UnpackSessionData against files under persistentDataPath. Each test gets a
 * fresh handler and an ErrorHandler wired like the boot scene's, so failures show up as the error
 * panel's title and message. WriteBundle writes a JSON bundle file into the AssetBundles cache
 * folder. Initialise runs the handler's loading coroutine and waits for its callback, and Loaded
 * lists the loaded bundle names in list order. The tests then check ordering and reuse, lookup
 * rules, pool reuse and the session download error path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evleren.Ardent.Data;
using Evleren.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Cached asset bundles, the object pool and the start of a session's unpacking.</summary>
    public class AssetTests : World
    {
        readonly string m_cache;
        readonly AssetBundleHandler m_handler;
        readonly ErrorHandler m_errors;

        public AssetTests()
        {
            // Bundles are read from this folder by file name, and WipeCache is expected to empty
            // it.
            m_cache = Path.Combine(Application.persistentDataPath, "AssetBundles");
            m_handler = new GameObject("Bundles").AddComponent<AssetBundleHandler>();
            m_errors = MakeErrorHandler();
        }

        /// <summary>The error panels as the boot scene holds them.</summary>
        static ErrorHandler MakeErrorHandler()
        {
            GameObject go = new GameObject("Errors");
            // The object is built inactive and activated only after every field is set. Unity runs
            // its startup code on activation, so that code sees the panels already assigned.
            go.SetActive(false);
            ErrorHandler errors = go.AddComponent<ErrorHandler>();
            // Local helper: a new GameObject named after the component type, holding one of that
            // component.
            T Part<T>() where T : Component => new GameObject(typeof(T).Name, typeof(T)).GetComponent<T>();
            (errors.dialogueBox, errors.dialogueTitle, errors.dialogueMessage, errors.dialogueCloseButton) = (new GameObject("Dialogue"), Part<Text>(), Part<Text>(), Part<Button>());
            (errors.errorBox, errors.errorTitle, errors.errorMessage, errors.errorCloseButton) = (new GameObject("Error"), Part<Text>(), Part<Text>(), Part<Button>());
            // Both panels start hidden, so errorBox.activeSelf alone shows whether an error was
            // reported.
            errors.dialogueBox.SetActive(false);
            errors.errorBox.SetActive(false);
            go.SetActive(true);
            return errors;
        }

        /// <summary>Writes a bundle file in the engine stand-in's format: asset path -> prefab name.</summary>
        void WriteBundle(string _id, params (string path, string name)[] _prefabs)
        {
            Directory.CreateDirectory(m_cache);
            // Each prefab gets one child named Part. For example, ("assets/stages/forest.prefab",
            // "Forest") becomes "assets/stages/forest.prefab": {"name": "Forest", "children":
            // [{"name": "Part"}]}.
            string assets = string.Join(",", _prefabs.Select(_p => $"\"{_p.path}\": {{\"name\": \"{_p.name}\", \"children\": [{{\"name\": \"Part\"}}]}}"));
            // Every bundle also holds a sprite asset named moon, which the lookup test expects
            // never to come back as a prefab.
            File.WriteAllText(Path.Combine(m_cache, _id), "{\"assets\": {" + assets + ", \"assets/art/moon.png\": {\"sprite\": \"moon\"}}}");
        }

        void Initialise(string _id, Transform _parent = null, bool _instantiate = false)
        {
            bool loaded = false;
            // The coroutine runs on the handler itself. The callback is the only sign it finished,
            // and the missing-bundle test shows it runs on failure too.
            m_handler.StartCoroutine(m_handler.InitialiseAssetBundle(_id, _parent, () => loaded = true, _instantiate));
            // Runs frames until the callback has set the flag.
            Until(() => loaded);
        }

        List<string> Loaded() => m_handler.loadedAssetBundles.Select(_b => _b.name).ToList();

        [Fact]
        public void BundlesLoadFromTheCacheNewestLastAndAreReused()
        {
            WriteBundle("stagesandroid", ("assets/stages/forest.prefab", "Forest"));
            WriteBundle("markersandroid", ("assets/markers/gate.prefab", "Gate"));
            Transform holder = new GameObject("InstanceTarget").transform;

            Initialise("stagesandroid", holder, true);
            // A bundle read from the cache leaves the local request at full progress.
            Assert.Equal(1f, m_handler.localWebRequest.downloadProgress);
            // With instantiate set, exactly one clone sits directly under the parent. Its Part
            // child is one level deeper, so the parent filter leaves it out.
            Assert.Equal("Forest(Clone)", Assert.Single(holder.GetComponentsInChildren<Transform>(), _t => _t.parent == holder).name);
            Initialise("markersandroid");
            Assert.Equal(new[] { "stagesandroid", "markersandroid" }, Loaded());
            AssetBundle stages = m_handler.loadedAssetBundles[0];

            // Loading a bundle that is already loaded does not read it twice. It moves the same
            // object to the end: [stages, markers] becomes [markers, stages].
            Initialise("stagesandroid");
            Assert.Equal(new[] { "markersandroid", "stagesandroid" }, Loaded());
            Assert.Same(stages, m_handler.loadedAssetBundles[1]);

            // Unloaded bundles can be loaded again from their files.
            m_handler.UnloadAllLoadedBundles();
            Assert.Empty(m_handler.loadedAssetBundles);
            Initialise("stagesandroid");
            Assert.Equal(new[] { "stagesandroid" }, Loaded());
        }

        [Fact]
        public void ObjectsAreFoundByPathOrBareNameNewestBundleFirstBeforeLoadObjectReturns()
        {
            WriteBundle("stagesandroid", ("assets/stages/forest.prefab", "Forest"), ("assets/stages/cave.prefab", "Cave"));
            WriteBundle("nightandroid", ("assets/night/forest.prefab", "NightForest"));
            Initialise("stagesandroid");
            Initialise("nightandroid");

            // "not called" survives only if the callback never runs. A null result therefore shows
            // the callback ran, before LoadObject returned, with nothing found.
            string Find(string _name)
            {
                string found = "not called";
                m_handler.LoadObject(_name, _prefab => found = _prefab?.name);
                return found;
            }

            // The bare name "forest" exists in both bundles. nightandroid was loaded last, so it
            // is searched first and wins.
            Assert.Equal("NightForest", Find("forest"));
            // Bare names match regardless of case: "CAVE" finds Cave.
            Assert.Equal("Cave", Find("CAVE"));
            // The full asset path picks the older bundle's Forest, because only that bundle has
            // this path.
            Assert.Equal("Forest", Find("assets/stages/forest.prefab"));
            Assert.Null(Find("dragon"));
            // moon exists only as a sprite, so the prefab lookup returns null for it.
            Assert.Null(Find("moon"));
            // Index 0 is stagesandroid, the first loaded. Index 1 is nightandroid, which has no
            // cave, so the lookup in it returns null.
            Assert.Equal("Cave", m_handler.LoadObject(m_handler.loadedAssetBundles[0], "assets/stages/cave.prefab").name);
            Assert.Null(m_handler.LoadObject(m_handler.loadedAssetBundles[1], "cave"));
        }

        [Fact]
        public void AMissingBundleFileIsReportedAndTheCallerStillContinues()
        {
            // No file with this id exists in the cache, yet Initialise returns, because the
            // completion callback still runs.
            Initialise("ghostandroid");

            Assert.Empty(m_handler.loadedAssetBundles);
            Assert.True(m_errors.errorBox.activeSelf);
            Assert.Equal("Asset Bundle Unpack Failure", m_errors.errorTitle.text);
            Assert.Contains("ghostandroid", m_errors.errorMessage.text);
        }

        [Fact]
        public void WipeCacheDeletesTheCachedBundleFiles()
        {
            WriteBundle("stagesandroid", ("assets/stages/forest.prefab", "Forest"));
            WipeCache wipe = new GameObject("Settings").AddComponent<WipeCache>();

            wipe.Wipe();
            Assert.False(File.Exists(Path.Combine(m_cache, "stagesandroid")));
            // A second wipe, with the cached file already gone, must not throw.
            wipe.Wipe();
        }

        [Fact]
        public void PooledInstancesAreReusedAndEveryFormHandsBackAnActiveOne()
        {
            AppManager app = new GameObject("AppManager").AddComponent<AppManager>();
            AppManager.ObjectPooler pooler = app.objectPooler;
            // The prefab sits inactive at local position (1, 2, 3). Every instance the pool hands
            // out is still active.
            GameObject prefab = Engine.Template(() =>
            {
                GameObject knight = new GameObject("Knight");
                knight.transform.localPosition = new Vector3(1, 2, 3);
                knight.SetActive(false);
                return knight;
            });
            Transform marker = new GameObject("Marker").transform;

            GameObject first = pooler.GetPrefabInstance(prefab);
            Assert.True(first.activeSelf);
            first.transform.SetParent(marker, false);
            first.transform.localPosition = Vector3.one;
            // Returning an instance deactivates it and parents it under the AppManager's
            // transform.
            pooler.ReturnToPool(prefab, first);
            Assert.False(first.activeSelf);
            Assert.Same(app.transform, first.transform.parent);

            GameObject again = pooler.GetPrefabInstance(prefab);
            Assert.Same(first, again);
            Assert.True(again.activeSelf);
            // The default form detaches the instance from the pool holder and restores the
            // prefab's local position. This undoes the (1, 1, 1) set while it was in use.
            Assert.Null(again.transform.parent);
            Assert.Equal(new Vector3(1, 2, 3), again.transform.localPosition);

            pooler.ReturnToPool(prefab, again);
            // With false, the instance keeps the AppManager as its parent but is activated all the
            // same.
            GameObject asReturned = pooler.GetPrefabInstance(prefab, false);
            Assert.Same(first, asReturned);
            Assert.True(asReturned.activeSelf);
            Assert.Same(app.transform, asReturned.transform.parent);

            // An instance destroyed while it waited (with a scene) is skipped.
            pooler.ReturnToPool(prefab, asReturned);
            Object.DestroyImmediate(asReturned);
            GameObject fresh = pooler.GetPrefabInstance(prefab);
            // Unity's overloaded == makes a destroyed object equal null, so this check tells a
            // live instance from the destroyed one.
            Assert.True(fresh != null && fresh.activeSelf);
        }

        [Fact]
        public void UnpackSessionDataRefusesWhenThereIsNothingToUnpack()
        {
            AppManager app = new GameObject("AppManager").AddComponent<AppManager>();
            SessionInitialiser player = new GameObject("Player").AddComponent<SessionInitialiser>();
            // With no session file at SessionFilePath, unpacking reports false.
            Assert.False(player.UnpackSessionData());

            Directory.CreateDirectory(Path.GetDirectoryName(player.SessionFilePath));
            // A session holding only a name and an empty description still counts as nothing to
            // unpack. Nothing is downloaded and no data is kept.
            File.WriteAllBytes(player.SessionFilePath, new Session { sessionName = "Empty", sessionDescription = "" }.ToByteArray());
            Assert.False(player.UnpackSessionData());
            Assert.False(player.isDownloading);
            Assert.Null(player.currentSessionData);

            GameObject gm = new GameObject("GM");
            // Built inactive, with GMData added before SessionInitialiser, so both components are
            // in place when the object wakes.
            gm.SetActive(false);
            gm.AddComponent<GMData>();
            SessionInitialiser gmInit = gm.AddComponent<SessionInitialiser>();
            gm.SetActive(true);
            // With no chosen session path, the GM's initialiser refuses as well and starts no
            // download.
            app.sessionFirebasePath = null;
            Assert.False(gmInit.UnpackSessionData());
            Assert.False(gmInit.isDownloading);

            // A chosen session missing from storage starts, then ends with an error.
            app.sessionFirebasePath = "userData/gm/Missing.bin";
            Assert.True(gmInit.UnpackSessionData());
            Assert.True(gmInit.isDownloading);
            // The download finishes over later frames. The flag clears when it fails, and the
            // error panel then shows the download failure title.
            Until(() => !gmInit.isDownloading);
            Assert.Equal("Session Download Failure", m_errors.errorTitle.text);
        }
    }
}
