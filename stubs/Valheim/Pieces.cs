// Stand-in for the game's building pieces and the areas they make (Piece, CraftingStation,
// StationExtension, PrivateArea, EffectArea, ShieldGenerator, Demister and the other piece parts)
// (assembly_valheim). Each registry is a plain list that a component joins in Awake and leaves in
// OnDestroy; nothing is simulated beyond the values they hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Chair, Table }

    /// <summary>One material of a recipe or piece.</summary>
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount for crafting at this quality: m_amount for a new item, m_amountPerLevel per
        /// level gained for an upgrade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public float m_spaceRequirement;
    public long m_creator;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public int GetComfort() => m_comfort;

    /// <summary>Adds every piece with comfort within the radius of the point.</summary>
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius)
                pieces.Add(piece);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public float m_discoverRange = 4f;
    public GameObject m_areaMarker;
    public bool m_upgrader;
    public bool m_showBasicRecipies;
    public bool m_craftRequireRoof = true;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>One plus every extension of this kind of station placed within the extension's reach.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (!checkExtensions) return level;
        foreach (var ext in StationExtension.s_all)
            if (ext != null && ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name
                && Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance)
                level++;
        return level;
    }

    /// <summary>The build range, grown by each level past the first.</summary>
    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);
}

public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new List<StationExtension>();

    /// <summary>The station prefab this extends; placed stations match it by m_name.</summary>
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
}

/// <summary>A ward.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "";
    public float m_radius = 10f;
    public CircleProjector m_areaMarker;
    private bool m_enabled;
    private string m_owner = "";

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public void SetEnabled(bool enabled) => m_enabled = enabled;

    /// <summary>Makes the ward belong to the player of that name.</summary>
    public void Setup(string name) => m_owner = name ?? "";

    /// <summary>False when the point lies in a switched-on ward the local player does not own.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
        foreach (var area in m_allAreas)
        {
            if (area == null || !area.m_enabled) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (area.m_owner != me) return false;
        }
        return true;
    }
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { Heat = 1, PlayerBase = 4, WarmCozyArea = 64 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;
}

public class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public GameObject m_shieldDome;
    public float m_radius = 10f;
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public float m_maxFuel = 10f;

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>The shield is up while its ZDO holds fuel.</summary>
    public static bool CheckShield(ShieldGenerator shield)
    {
        var nview = shield.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
    }
}

/// <summary>Clears mist within its force field.</summary>
public class Demister : MonoBehaviour
{
    private static readonly List<Demister> s_demisters = new List<Demister>();

    public ParticleSystemForceField m_forceField;

    private void Awake() => s_demisters.Add(this);
    private void OnDestroy() => s_demisters.Remove(this);

    public static List<Demister> GetDemisters() => s_demisters;
}

public class Turret : MonoBehaviour
{
    public float m_viewDistance = 10f;
    public float m_horizontalAngle = 50f;
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growRadius = 0.5f;
    public bool m_needCultivatedGround;
}

public class Beehive : MonoBehaviour
{
    public float m_maxCover = 0.25f;
}

/// <summary>The ring drawn round a station or ward while building.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public LayerMask m_mask;
}

public class Container : MonoBehaviour
{
    public string m_name = "";
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
