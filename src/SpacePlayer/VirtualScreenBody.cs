/*
 * Turns pairs of edge points into a quad mesh textured from camera viewport rects and shows it
 * through an effect camera that renders only layer 7 to the assistant display. Initialize must run
 * first, because it sets up the camera, the mesh components and the outline components.
 * UpdateLatestImage then runs a coroutine that copies the screen into the mesh texture and briefly
 * raises the effect camera's depth. It can also save a PNG to the desktop, then invokes the
 * callback and lowers the depth again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SpacePlayer {
    public class VirtualScreenBody : MonoBehaviour {
        Renderer meshRenderer;
        MeshFilter meshFilter;

        Texture2D effectTexture;

        internal Camera effectCam;

        /// <summary>
        /// Reuses a child Camera if one exists, otherwise creates one under the SpaceViewer. Each
        /// EdgeVector3 adds two vertices, so every two edges form one quad and need one camRects
        /// entry.
        /// </summary>
        internal void Initialize(EdgeVector3[] edgeVector3s,Rect[] camRects) {
            effectCam = GetComponentInChildren<Camera>();
            if (effectCam == null)
            {
                Transform tranCam = new GameObject("effectCam").transform;
                tranCam.SetParent(SpacePlayerManager.Instance.SpaceViewer.transform);
                effectCam = tranCam.gameObject.AddComponent<Camera>();
            }

            effectCam.targetDisplay = SpacePlayerManager.Instance.assistantDisplay;
            // Only layer 7 is rendered, the same layer this object is put on below, so the effect
            // camera sees just this body.
            effectCam.cullingMask = 1 << 7;
            effectCam.transform.localPosition = Vector3.zero; ;
            effectCam.transform.localEulerAngles = Vector3.zero; ;
            effectCam.fieldOfView = SpacePlayerManager.Instance.space.camFOV;


            gameObject.layer = 7;
            gameObject.name = "VirtualScreenBody";
            transform.SetParent(SpacePlayerManager.Instance.spacePivotTran);
            transform.localPosition = Vector3.zero;
            transform.localEulerAngles = Vector3.zero;
            transform.localScale = Vector3.one;

            meshFilter = gameObject.AddComponent<MeshFilter>();
            meshRenderer = gameObject.AddComponent<MeshRenderer>();

            List<Vector3> pointsCloud = new List<Vector3>();

            for (int i = 0; i < edgeVector3s.Length; i++)
            {
                pointsCloud.Add(edgeVector3s[i].point1);
                pointsCloud.Add(edgeVector3s[i].point2);
            }

            Debug.Log(" _pointsCloud.Count ：" + pointsCloud.Count);
            GenerateMesh(pointsCloud.ToArray(),camRects);
            effectCam.gameObject.AddComponent<EPOOutline.Outliner>();
            gameObject.AddComponent<EPOOutline.Outlinable>().AddAllChildRenderersToRenderingList(EPOOutline.RenderersAddingMode.MeshRenderer);
        }

        void GenerateMesh(Vector3[] _pointsCloud, Rect[] camRects)
        {
            // With fewer than four points no quad can be built, so this logs and returns, leaving
            // the mesh empty.
            if (_pointsCloud == null || _pointsCloud.Length < 4)
            {
                Debug.LogError("点云数据不足，至少需要4个顶点来构成一个面。");
                return;
            }

            // 创建Mesh对象
            Mesh mesh = new Mesh();

            Vector3[] vertices = _pointsCloud;

            // 三角形索引，每4个顶点由两个三角形拼成一个平面
            int[] triangles = new int[(_pointsCloud.Length) * 3 / 2];

            // 生成UV坐标
            Vector2[] uvs = new Vector2[vertices.Length];
            int index = 0;
            // Vertices i..i+3 take the UV corners top-left, bottom-left, top-right, bottom-right,
            // split into triangles (i, i+2, i+1) and (i+1, i+2, i+3).
            for (int i = 0; i < vertices.Length; i+=4)
            {
                triangles[index++] = i;
                triangles[index++] = i + 2;
                triangles[index++] = i + 1;
                triangles[index++] = i+1;
			    triangles[index++] = i + 2;
			    triangles[index++] = i + 3;
                // Quad k uses camRects[k]. A rect with x 0.5, y 0, width 0.5 and height 1 gives
                // UVs (0.5,1), (0.5,0), (1,1) and (1,0), so the quad shows the right half of the
                // snapshot.
                int _index = i/4;
                float _x = camRects[_index].x;
                float _y = camRects[_index].y;
                float _width = camRects[_index].width;
                float _height = camRects[_index].height;


                uvs[i] = new Vector2(_x, _y + _height);
                uvs[i + 1] = new Vector2(_x, _y);
                uvs[i + 2] = new Vector2(_x + _width, _y + _height);
                uvs[i + 3] = new Vector2(_x + _width, _y);
            }

            Debug.Log("vertices:"+vertices);

            // 确保UV坐标数量与顶点数量一致
            if (uvs.Length != vertices.Length)
            {
                Debug.LogError("UV坐标数量与顶点数量不匹配。");
                return;
            }

            // 设置Mesh数据
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;

            meshRenderer.material = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default"));
            meshFilter.mesh = mesh;

            Debug.Log("初始化完毕");
        }
      
        internal void UpdateLatestImage(bool save = false, System.Action doneAction = null)
        {
            // Cancels any snapshot still running, so only the latest request finishes and invokes
            // its callback.
            StopAllCoroutines();

            StartCoroutine(TakeSnapshot(save,doneAction));
        }

        IEnumerator TakeSnapshot(bool save,System.Action doneAction)
        {

            // The effect camera is kept at low depth while the frame finishes, and then the whole
            // screen is copied into a new RGB24 texture.
            effectCam.depth = -1f;
            yield return new WaitForEndOfFrame();

            Destroy(effectTexture);
            effectTexture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            effectTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            effectTexture.Apply();

            meshRenderer.material.SetTexture("_MainTex", effectTexture);


            // Raises the depth and waits until the end of the next frame, so the mesh has been
            // drawn with the new texture before the optional capture.
            effectCam.depth = 2;
            yield return 0;
            yield return new WaitForEndOfFrame();

            if (save)
            {
                Texture2D texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                texture.Apply();

                // 编码为PNG
                byte[] pngData = texture.EncodeToPNG();
                Destroy(texture);

                // 获取桌面路径
                string desktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                // The timestamp has one-second resolution, so two saves within the same second
                // write to the same file.
                string filePath = desktopPath + "/SpacePlayerScreenShot_" + System.DateTime.Now.ToString("yyMMddHHmmss")+".png";

                // 保存到本地
                System.IO.File.WriteAllBytes(filePath, pngData);

                Debug.Log("Screenshot saved to: " + filePath);
                Application.OpenURL(desktopPath);
            }

            // Waits one more frame before the callback, then restores the low depth set at the
            // start.
            yield return 0;
            doneAction?.Invoke();
            effectCam.depth = -1f;
        }
    }
}
