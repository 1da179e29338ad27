// Stand-in for the game's world, session and start screen (ZoneSystem, ZNet, EnvMan, Game, FejdStartup,
// PlayerProfile, World, WorldGenerator, Heightmap, GameCamera) (assembly_valheim). No world is
// generated or saved: the ground is whatever function the host sets, flat at 0 by default.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys { NoMap }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>Host hook: the ground height at (x, z).</summary>
    public Func<float, float, float> m_groundAt = (x, z) => 0f;
    public float m_waterLevel;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => m_groundAt(p.x, p.z);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public bool IsZoneLoaded(Vector3 point) => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool s_isServer;
    private static World s_world;

    private void Awake() => instance = this;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_world = world;
    }

    public static void ResetServerHost() { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
    private static string s_profileFile;

    /// <summary>The game stands still while time does.</summary>
    public static bool IsPaused() => Time.timeScale == 0f;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profileFile = filename;
}

/// <summary>The start screen.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>There is no main scene to load here.</summary>
    public void TransitionToMainScene() { }
}

public class FileHelpers
{
    public enum FileSource { Legacy }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    private readonly string m_filename;
    private string m_playerName = "";

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) => m_filename = filename;

    public void SetName(string name) => m_playerName = name;

    /// <summary>Nothing is written here.</summary>
    public bool Save() => true;
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    /// <summary>Nothing is written here.</summary>
    public void SaveWorldFWLData(DateTime now) { }
}

/// <summary>The whole stand-in world is meadow.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1 }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}
