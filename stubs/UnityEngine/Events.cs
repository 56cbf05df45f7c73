// Stand-in for the Unity engine: UnityAction and UnityEvent (only what the plugin and game stand-in use).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

public class UnityEvent
{
    readonly List<UnityAction> calls = new();
    public void AddListener(UnityAction call) => calls.Add(call);
    public void Invoke() { foreach (var c in calls.ToArray()) c(); }
}

