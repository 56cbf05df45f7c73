// Stand-in for the Unity engine: scenes and SceneManager.LoadScene with the SceneBuilder hook (only what the plugin and game stand-in use).
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single }

public struct Scene
{
    public string name { get; internal set; }
}

public static class SceneManager
{
    // Stand-in-only hook: builds the named scene's objects (set by the game stand-in).
    public static Action<string> SceneBuilder;
    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

    public static void LoadScene(string sceneName)
    {
        foreach (var go in GameObject.all.ToArray())
            if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
        Engine.pendingDestroys.RemoveAll(p => !p.obj);
        SceneBuilder?.Invoke(sceneName);
        sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
