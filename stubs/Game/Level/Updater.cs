// Stand-in for the game: the fixed-step simulation loop (only what the plugin uses, plus what makes a match run).
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

[DefaultExecutionOrder(-1000)]
public class Updater : MonoBehaviour
{
    public static int SimulationTicks;
    private float accumulated;

    // Runs as many fixed steps as the frame's time holds.
    private void Update()
    {
        accumulated += Time.deltaTime;
        float step = (float)GameTime.FixedTimeStep;
        while (accumulated >= step - 0.0001f)
        {
            accumulated -= step;
            TickSimulation(GameTime.FixedTimeStep);
        }
    }

    // One step: players, slimes, spells and platform effects, then the physics world, then the round.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        SimulationTicks++;
        foreach (Player p in PlayerHandler.Get().PlayerList().ToArray()) p.UpdatePlayer(deltaTime);
        foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>())
            if (s != null && s.isActiveAndEnabled) s.UpdateSim(deltaTime);
        foreach (TimeStop t in Object.FindObjectsOfType<TimeStop>()) t.Tick(deltaTime);
        foreach (DuplicatePlatformEffect e in Object.FindObjectsOfType<DuplicatePlatformEffect>())
            if (!e.IsDestroyed) e.UpdateSim(deltaTime);
        DetPhysics.Get().Simulate(deltaTime * GameTime.PlayerTimeScale);
        GameSessionHandler.Get()?.CheckRoundOver();
    }

    // Before the next level loads: time runs again for everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        GameTime.PlayerTimeScale = Fix.One;
        foreach (Player p in PlayerHandler.Get().PlayerList()) p.isProtectedFromTimeStop = false;
    }

    // Removes a simulated object at once from the simulation (deactivated now, destroyed at the end of the frame).
    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        go.SetActive(false);
        Object.Destroy(go);
    }
}
