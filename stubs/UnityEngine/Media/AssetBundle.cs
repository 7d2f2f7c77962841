// Stand-in for Unity's AssetBundle: bundle content is engine data, so a bundle file yields a blank placeholder named after it.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>A bundle named X.spss is a scene bundle holding the scene "Assets/X.unity"; any other holds one prefab,
    /// "assets/x.prefab", which loads as a new blank GameObject named X.</summary>
    public class AssetBundle : Object
    {
        readonly bool sceneBundle;
        readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        string Stem => Path.GetFileNameWithoutExtension(name);

        /// <summary>For DownloadHandlerAssetBundle: the bundle downloaded from a URL or path (file name decides its kind).</summary>
        internal AssetBundle(string fileNameOrUrl, byte[] bytes)
        {
            name = Path.GetFileName(fileNameOrUrl.Split('?', '#')[0]);
            sceneBundle = name.EndsWith(".spss", StringComparison.OrdinalIgnoreCase);
        }

        public string[] GetAllAssetNames() => sceneBundle ? new string[0] : new[] { "assets/" + Stem.ToLowerInvariant() + ".prefab" };
        public string[] GetAllScenePaths() => sceneBundle ? new[] { "Assets/" + Stem + ".unity" } : new string[0];

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        /// <summary>Finds the asset by its path or file name (any case); GameObject, Transform or Object requests get the placeholder.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (sceneBundle) { Debug.LogError("This method cannot be used on a streamed scene AssetBundle."); return null; }
            string asset = GetAllAssetNames()[0], key = (name ?? "").ToLowerInvariant();
            if (key != asset && key != Stem.ToLowerInvariant() && key != Path.GetFileName(asset)) return null;
            if (!loaded.TryGetValue(asset, out var go) || go == null) loaded[asset] = go = new GameObject(Stem);
            if (type.IsAssignableFrom(typeof(GameObject))) return go;
            return typeof(Transform).IsAssignableFrom(type) ? go.transform : null;
        }

        /// <summary>Releases the bundle (it then compares == null); with true also destroys the objects loaded from it.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var go in loaded.Values) Destroy(go);
            loaded.Clear();
            destroyed = true;
        }
    }
}
