// Stand-in for the Unity engine: scenes and SceneManager.LoadScene with the SceneBuilder hook (only what the plugin and game stand-in use).
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

public struct Scene
{
    public string name { get; internal set; }
    public int buildIndex { get; internal set; }
    public bool IsValid() => name != null;
}

public static class SceneManager
{
    static Scene active = new() { name = "", buildIndex = -1 };
    static int loads;
    // Stand-in-only hook: builds the named scene's objects (set by the game stand-in).
    public static Action<string> SceneBuilder;
    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

    public static Scene GetActiveScene() => active;

    public static void LoadScene(string sceneName)
    {
        foreach (var go in GameObject.all.ToArray())
            if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
        Engine.pendingDestroys.RemoveAll(p => !p.obj);
        active = new Scene { name = sceneName, buildIndex = loads++ };
        SceneBuilder?.Invoke(sceneName);
        sceneLoaded?.Invoke(active, LoadSceneMode.Single);
    }
}
