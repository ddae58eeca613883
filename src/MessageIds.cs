namespace Riptide.Demos.Steam.PlayerHosted
{
    // Ids of the messages the clients receive; no number repeats among them.
    public enum SceneServerToClientId : ushort { LoadScene = 1, GameStateSnapshot }
    public enum ObjServerToClientId : ushort { SpawnObject = 10, DespawnObject, SnapshotDone, PlayerCoinPublicUpdate, PlayerCoinUpdateSelf, LeaderboardSnapshot }
    public enum SceneClientToClientId : ushort { BeginPlacement = 20 }
    public enum PlayerServerToClientId : ushort { PlayerSpawned = 30 }

    // Ids of the messages the server receives.
    public enum SceneClientToServerId : ushort { RequestGameState = 1, SceneReady }
    public enum ObjClientToServerId : ushort { RequestSpawnSnapshot = 10, PlayerTryInteract }
    public enum PlaceClientToServerId : ushort { TryPlace = 20 }
    public enum PlayerClientToServerId : ushort { Name = 30 }
}
