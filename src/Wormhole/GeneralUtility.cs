/*
 * Static helpers: path resolution by DirType, UnityWebRequest loaders built on one shared Load
 * coroutine, and LoadExtendSrcs, which puts a file's content onto a target's components according
 * to its extension. It also chooses DashScope voice models, intersects a line with a plane and
 * generates GUIDs. The loaders return IEnumerators that do nothing until the caller runs them with
 * StartCoroutine or yields on them. Results and failures come back only through the callbacks.
 */
using System;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using Wormhole;

/// <summary>
/// 通用工具：目录类型的根路径、文件与网络资源的加载、语音模型、UUID、几何计算
/// </summary>
public static class GeneralUtility
{
    /// <summary>
    /// 目录类型对应的根目录
    /// </summary>
    static string GetRootPath(DirType dirType)
    {
        // Any unlisted value falls through to Application.dataPath.
        switch (dirType)
        {
            case DirType.StreamingAssets: return Application.streamingAssetsPath;
            case DirType.AppPersistantPath: return Application.persistentDataPath;
            // The parent of dataPath; on a standalone build this is the folder holding the
            // executable's Data folder.
            case DirType.AppRootPath: return Path.GetDirectoryName(Application.dataPath);
            // DoNotVerify returns the path even when the folder does not exist.
            case DirType.Desktop: return Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify);
            case DirType.Document: return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            // An empty root marks the relative path as already complete.
            case DirType.Absolute: return "";
            default: return Application.dataPath;
        }
    }

    /// <summary>
    /// 目录类型根目录 + 相对路径 = 文件的完整路径（绝对路径类型则原样返回）
    /// </summary>
    public static string GetTargetFilePath(DirType dirType, string pathInDir)
    {
        string root = GetRootPath(dirType);
        // Absolute returns pathInDir unchanged, even null; Path.Combine also returns pathInDir
        // alone when it is rooted, and a null path yields the root folder itself.
        return string.IsNullOrEmpty(root) ? pathInDir : Path.Combine(root, pathInDir ?? "");
    }

    /// <summary>
    /// 目录类型根目录 + 中间路径 = 文件夹的完整路径
    /// </summary>
    public static string GetTargetDirPath(DirType dirType, string middlePath) => GetTargetFilePath(dirType, middlePath);

    /// <summary>
    /// 读取本地文件或网址，成功时调用 onLoaded，失败时调用 onError（只调用其一）
    /// </summary>
    static IEnumerator Load(UnityWebRequest request, Action<UnityWebRequest> onLoaded, Action<string> onError)
    {
        // The using disposes the request on both the failure and success paths.
        using (request)
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                onError?.Invoke($"加载失败 {request.url}: {request.error}");
                yield break;
            }
            // Not null-checked; every caller below passes a lambda.
            onLoaded(request);
        }
    }

    /// <summary>
    /// 加载图片（本地路径或 http 网址）为 Texture2D
    /// </summary>
    public static IEnumerator LoadImage(string pathOrUrl, Action<Texture2D> onLoaded, Action<string> onError)
    {
        return Load(UnityWebRequest.Get(pathOrUrl), r =>
        {
            // The 2x2 size is a placeholder; Texture2D.LoadImage resizes the texture to the
            // decoded image.
            Texture2D t2D = new Texture2D(2, 2);
            // Texture2D.LoadImage decodes PNG or JPG data and returns false for anything else.
            if (t2D.LoadImage(r.downloadHandler.data)) onLoaded?.Invoke(t2D);
            else onError?.Invoke("图片无法解码: " + pathOrUrl);
        }, onError);
    }

    /// <summary>
    /// 加载文本
    /// </summary>
    public static IEnumerator LoadText(string pathOrUrl, Action<string> onLoaded, Action<string> onError)
    {
        return Load(UnityWebRequest.Get(pathOrUrl), r => onLoaded?.Invoke(r.downloadHandler.text), onError);
    }

    /// <summary>
    /// 加载音频为 AudioClip
    /// </summary>
    public static IEnumerator LoadAudioClip(string pathOrUrl, AudioType audioType, Action<AudioClip> onLoaded, Action<string> onError)
    {
        return Load(UnityWebRequestMultimedia.GetAudioClip(pathOrUrl, audioType), r =>
        {
            AudioClip clip = DownloadHandlerAudioClip.GetContent(r);
            if (clip != null) onLoaded?.Invoke(clip);
            else onError?.Invoke("音频无法解码: " + pathOrUrl);
        }, onError);
    }

    /// <summary>
    /// 加载 AssetBundle（调用者负责卸载）
    /// </summary>
    public static IEnumerator LoadAssetBundle(string pathOrUrl, Action<AssetBundle> onLoaded, Action<string> onError)
    {
        return Load(UnityWebRequestAssetBundle.GetAssetBundle(pathOrUrl), r =>
        {
            AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(r);
            if (bundle != null) onLoaded?.Invoke(bundle);
            else onError?.Invoke("AssetBundle 无法加载: " + pathOrUrl);
        }, onError);
    }

    /// <summary>
    /// 按扩展名把文件加载到目标物体的组件上：文本→TMP_Text/Text/TextMesh，图片→Image/RawImage/Renderer，
    /// 视频→VideoPlayer，音频→AudioSource，其余当作 AssetBundle 实例化到目标下；完成调用 onLoaded，失败调用 onError
    /// </summary>
    public static IEnumerator LoadExtendSrcs(string fullPath, GameObject target, Action onLoaded, Action<string> onError)
    {
        // Shared by the callbacks below; null after the switch means success, otherwise it holds
        // the first reason for failure.
        string error = null;
        // Lower-casing lets ".PNG" or ".Mp3" match the cases.
        switch (Path.GetExtension(fullPath).ToLowerInvariant())
        {
            case ".txt":
            case ".json":
            case ".xml":
                // Yielding the nested IEnumerator runs it to completion within this coroutine, so
                // error is final by the time the switch ends.
                yield return LoadText(fullPath, text =>
                {
                    TMP_Text tmp = target.GetComponentInChildren<TMP_Text>();
                    Text uiText = target.GetComponentInChildren<Text>();
                    TextMesh textMesh = target.GetComponentInChildren<TextMesh>();
                    // Priority is TMP_Text, then Text, then TextMesh; only the first one found
                    // receives the text.
                    if (tmp != null) tmp.text = text;
                    else if (uiText != null) uiText.text = text;
                    else if (textMesh != null) textMesh.text = text;
                    else error = "目标上没有文本组件: " + target.name;
                }, e => error = e);
                break;
            case ".png":
            case ".jpg":
            case ".jpeg":
                yield return LoadImage(fullPath, t2D =>
                {
                    Image image = target.GetComponentInChildren<Image>();
                    RawImage rawImage = target.GetComponentInChildren<RawImage>();
                    Renderer renderer = target.GetComponentInChildren<Renderer>();
                    // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                    // unit.
                    if (image != null) image.sprite = Sprite.Create(t2D, new Rect(0, 0, t2D.width, t2D.height), new Vector2(0.5f, 0.5f), 100);
                    else if (rawImage != null) rawImage.texture = t2D;
                    else if (renderer != null) renderer.material.mainTexture = t2D;
                    else error = "目标上没有图片组件: " + target.name;
                }, e => error = e);
                break;
            case ".mp4":
            case ".avi":
            case ".wmv":
            case ".mov":
                VideoPlayer videoPlayer = target.GetComponentInChildren<VideoPlayer>();
                if (videoPlayer == null) error = "目标上没有 VideoPlayer: " + target.name;
                else if (!File.Exists(fullPath) && !fullPath.Contains("://")) error = "文件不存在: " + fullPath;
                else { videoPlayer.url = fullPath; videoPlayer.Play(); }
                break;
            case ".wav":
            case ".mp3":
            case ".ogg":
                string ext = Path.GetExtension(fullPath).ToLowerInvariant();
                // Example: ".mp3" maps to AudioType.MPEG, and ".ogg" to OGGVORBIS.
                AudioType audioType = ext == ".wav" ? AudioType.WAV : ext == ".mp3" ? AudioType.MPEG : AudioType.OGGVORBIS;
                yield return LoadAudioClip(fullPath, audioType, clip =>
                {
                    AudioSource audioSource = target.GetComponentInChildren<AudioSource>();
                    if (audioSource == null) { error = "目标上没有 AudioSource: " + target.name; return; }
                    audioSource.clip = clip;
                    audioSource.Play();
                }, e => error = e);
                break;
            default:
                yield return LoadAssetBundle(fullPath, bundle =>
                {
                    foreach (string assetName in bundle.GetAllAssetNames())
                    {
                        // Assets that are not GameObjects load as null and are skipped.
                        GameObject asset = bundle.LoadAsset<GameObject>(assetName);
                        if (asset != null) UnityEngine.Object.Instantiate(asset, target.transform);
                    }
                    // Unload(false) frees the bundle but keeps the loaded assets and the instances
                    // made from them.
                    bundle.Unload(false);
                }, e => error = e);
                break;
        }
        if (error == null) onLoaded?.Invoke();
        else onError?.Invoke(error);
    }

    /// <summary>
    /// 音色对应的 DashScope 语音合成模型：v3 音色与 longanyang、longanhuan 用 cosyvoice-v3-flash，其余用 cosyvoice-v1
    /// </summary>
    public static string GetModelViaVoice(AliCosyVoice voice)
    {
        string name = voice.ToString();
        // Decided by the enum member's name, e.g. a member ending in "_v3" always gets
        // cosyvoice-v3-flash.
        return name.EndsWith("_v3") || voice == AliCosyVoice.longanyang || voice == AliCosyVoice.longanhuan ? "cosyvoice-v3-flash" : "cosyvoice-v1";
    }

    /// <summary>
    /// 把 v1 音色换成同名的 v3 音色（若有），否则原样返回
    /// </summary>
    public static AliCosyVoice TranVoiceToV3(AliCosyVoice voice)
    {
        // A voice that is already a v3 voice parses as "…_v3_v3", which fails, so it is returned
        // unchanged.
        return Enum.TryParse(voice + "_v3", out AliCosyVoice v3) ? v3 : voice;
    }

    /// <summary>
    /// 直线与平面的交点
    /// </summary>
    public static Vector3 GetIntersectWithLineAndPlane(Vector3 point, Vector3 direct, Vector3 planeNormal, Vector3 planePoint)
    {
        Vector3 dir = direct.normalized;
        // d is the signed distance along dir to the plane; e.g. point (0,0,0), direct (0,0,2),
        // normal (0,0,1), planePoint (0,0,5) gives d = 5 and the result (0,0,5). A line parallel
        // to the plane divides by zero.
        float d = Vector3.Dot(planePoint - point, planeNormal) / Vector3.Dot(dir, planeNormal);
        return point + d * dir;
    }

    /// <summary>
    /// UUID 生成器（DashScope 任务 ID）
    /// </summary>
    public static class UUIDGenerator
    {
        /// <summary>
        /// Default "D" format: 36 lower-case characters with hyphens.
        /// </summary>
        public static string GenerateUUID() => Guid.NewGuid().ToString();
    }
}
