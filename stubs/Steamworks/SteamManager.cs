// Stand-in for Steam (Steamworks.NET's SteamManager script), written for this project: only the members the scripts call.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    static SteamManager _instance;

    public static bool Initialized { get; private set; }

    // As in Steamworks.NET, one manager lives across scenes and a later copy removes itself.
    void Awake()
    {
        if (_instance != null) Destroy(gameObject);
    }

    // Steamworks.NET starts in Awake; this waits for OnEnable, so that a disabled manager doesn't count.
    void OnEnable()
    {
        if (_instance != null) return;
        _instance = this;
        Initialized = true;
        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        if (_instance == this) SteamAPI.RunCallbacks();
    }

    void OnDestroy()
    {
        if (_instance != this) return;
        _instance = null;
        Initialized = false;
        SteamAPI.Shutdown();
    }
}
