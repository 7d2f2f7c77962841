/*
 * Turns the visible and active parts of a transform's subtree on and off as one unit: renderers
 * and colliders are enabled or disabled, and video players and audio sources are played or paused.
 * Awake collects these components, skipping any under excludeTransforms. It then reads the
 * starting state from the first renderer or collider and stores it so Reset can restore it. Show
 * and Hide each wrap ApplyVisible between OnStartShow and OnEndShow, and Switch picks one of them
 * from the last recorded state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Video;

namespace Wormhole
{
    /// <summary>
    /// 对某个 Transform 子层级下的 Renderer、Collider、VideoPlayer、AudioSource 进行显隐。
    /// 显式 <see cref="Show"/> / <see cref="Hide"/> / <see cref="Switch"/>，
    /// 保持当前显隐状态。
    /// </summary>
    public class DispTransformsToShowHide : DisplayBase
    {
        [Header("目标根节点；为空则用自身。会收集其下 Renderer / Collider / VideoPlayer / AudioSource")]
        public Transform targetTransform;

        [Header("勾选：只在 Awake 收集一次组件；不勾选：每次 Show/Hide 重新收集（适合子层级会变）")]
        public bool childrenCountIsFixed = true;

        [Header("勾选：不处理 Collider；不勾选：显隐时一并开关 Collider")]
        public bool ignoreColliders;

        [Obsolete("使用 excludeTransforms 代替")]
        [HideInInspector]
        public Transform[] exludeTransforms;

        [Header("不受影响的子物体（其自身及子层级上的组件都会被跳过）")]
        [FormerlySerializedAs("exludeTransforms")]
        public Transform[] excludeTransforms;

        /// <summary>
        /// Filled by ParseChildren once in Awake, or on every Show and Hide when
        /// childrenCountIsFixed is off.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Collider> colliders = new List<Collider>();
        private readonly List<VideoPlayer> videoPlayers = new List<VideoPlayer>();
        private readonly List<AudioSource> audioSources = new List<AudioSource>();

        private bool isShowing = true;
        private bool hasShowingState;
        /// <summary>
        /// State read in Awake and reapplied by Reset; isShowing holds the last applied state.
        /// </summary>
        private bool initialShowing = true;

        private void Awake()
        {
            if (targetTransform == null)
            {
                targetTransform = transform;
            }

            // Copies the old array only when the new field is null.
            if (excludeTransforms == null && exludeTransforms != null)
            {
                excludeTransforms = exludeTransforms;
            }

            ParseChildren();
            CaptureShowingStateFromComponents();
            initialShowing = isShowing;
        }

        private void ParseChildren()
        {
            renderers.Clear();
            colliders.Clear();
            videoPlayers.Clear();
            audioSources.Clear();

            if (targetTransform == null)
            {
                return;
            }

            // GetComponentsInChildren without includeInactive skips inactive objects, so their
            // components are not toggled unless they are collected again later.
            Collect(targetTransform.GetComponentsInChildren<Renderer>(), renderers);
            if (!ignoreColliders)
            {
                // ignoreColliders is read here at collection time as well as in ApplyVisible and
                // CaptureShowingStateFromComponents.
                Collect(targetTransform.GetComponentsInChildren<Collider>(), colliders);
            }

            Collect(targetTransform.GetComponentsInChildren<VideoPlayer>(), videoPlayers);
            Collect(targetTransform.GetComponentsInChildren<AudioSource>(), audioSources);
        }

        private void Collect<T>(T[] sources, List<T> dest) where T : Component
        {
            if (sources == null)
            {
                return;
            }

            for (int i = 0; i < sources.Length; i++)
            {
                T cp = sources[i];
                if (cp == null)
                {
                    continue;
                }

                if (IsExcluded(cp.transform))
                {
                    continue;
                }

                dest.Add(cp);
            }
        }

        private bool IsExcluded(Transform t)
        {
            if (excludeTransforms == null || excludeTransforms.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < excludeTransforms.Length; i++)
            {
                Transform ex = excludeTransforms[i];
                if (ex == null)
                {
                    continue;
                }

                // A transform is excluded when it is an excluded object or anywhere below one;
                // null entries are ignored.
                if (t == ex || t.IsChildOf(ex))
                {
                    return true;
                }
            }

            return false;
        }

        private void CaptureShowingStateFromComponents()
        {
            // 以 Renderer 为准；其次 Collider；最后保留默认 true。
            if (renderers.Count > 0 && renderers[0] != null)
            {
                // Only the first collected renderer is read, so a subtree where it is disabled but
                // others are enabled counts as hidden. With no renderers or colliders, the state
                // defaults to shown.
                isShowing = renderers[0].enabled;
                hasShowingState = true;
                return;
            }

            if (!ignoreColliders && colliders.Count > 0 && colliders[0] != null)
            {
                isShowing = colliders[0].enabled;
                hasShowingState = true;
                return;
            }

            isShowing = true;
            hasShowingState = true;
        }

        // ================================================================
        // 对外接口
        // ================================================================

        public void Show()
        {
            OnStartShow();
            ApplyVisible(true);
            OnEndShow();
        }

        public void Hide()
        {
            OnStartShow();
            ApplyVisible(false);
            OnEndShow();
        }

        public void Switch()
        {
            // Awake and every ApplyVisible set hasShowingState, so this capture happens only if
            // Switch runs before Awake.
            if (!hasShowingState)
            {
                CaptureShowingStateFromComponents();
            }

            if (isShowing)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        private void ApplyVisible(bool visible)
        {
            if (!childrenCountIsFixed)
            {
                // Recollects on each call, so components added to or removed from the subtree are
                // picked up.
                ParseChildren();
            }

            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = visible;
                }
            }

            if (!ignoreColliders)
            {
                for (int i = 0; i < colliders.Count; i++)
                {
                    if (colliders[i] != null)
                    {
                        colliders[i].enabled = visible;
                    }
                }
            }

            for (int i = 0; i < videoPlayers.Count; i++)
            {
                VideoPlayer vp = videoPlayers[i];
                if (vp == null)
                {
                    continue;
                }

                if (visible)
                {
                    // Show plays every collected video player and audio source, including ones
                    // that were not playing before Hide.
                    vp.Play();
                }
                else
                {
                    vp.Pause();
                }
            }

            for (int i = 0; i < audioSources.Count; i++)
            {
                AudioSource audio = audioSources[i];
                if (audio == null)
                {
                    continue;
                }

                if (visible)
                {
                    audio.Play();
                }
                else
                {
                    audio.Pause();
                }
            }

            // Switch toggles from this recorded value, not from the components' current state.
            isShowing = visible;
            hasShowingState = true;
        }

        // ================================================================
        // Reset
        // ================================================================

        public override void Reset()
        {
            base.Reset();

            // Restores the Awake state through Show or Hide, so OnStartShow and OnEndShow fire as
            // for a normal call.
            if (initialShowing)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }
    }
}
