using UnityEngine;

namespace LeastCount.View;

/// <summary>
/// Spawns the game controller after the first scene loads when the scene has none,
/// switching off any cameras the scene brought.
/// </summary>
public static class Bootstrap
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // A scene that already has a GameController is left untouched, cameras included.
        if (Object.FindAnyObjectByType<GameController>() != null) return;
        foreach (var cam in Camera.allCameras) cam.gameObject.SetActive(false);
        new GameObject("Least Count").AddComponent<GameController>();
    }
}
