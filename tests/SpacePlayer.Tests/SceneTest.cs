using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpacePlayer.Tests
{
    /// <summary>Each test builds its own scene; the objects it made are destroyed afterwards, as a scene unload would.</summary>
    public abstract class SceneTest : IDisposable
    {
        public virtual void Dispose()
        {
            // DestroyImmediate, because no frame runs after a test to carry out a deferred
            // Destroy. Children go with their roots.
            foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects()) UnityEngine.Object.DestroyImmediate(go);
        }
    }
}
