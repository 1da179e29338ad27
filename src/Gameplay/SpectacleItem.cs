using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using SeerSpectacles.Visual;
using UnityEngine;

namespace SeerSpectacles.Gameplay
{
    // The spectacles: a trinket cloned from a vanilla one and stripped of its effects.
    public static class SpectacleItem
    {
        public const string PrefabName = "RadiusGlasses";
        public const string Token = "$seer_item_spectacles";
        private const string BasePrefab = "TrinketBronzeHealth";

        // Weight of the item, and the scale of its model on the ground.
        public const float Weight = 0.2f, GroundScale = 1.6f;
        public static GameObject Prefab { get; private set; }

        internal static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        // The clone can only be made once vanilla prefabs are in hand.
        private static void Add()
        {
            // Unsubscribe whatever happens, so the handler runs only once.
            try
            {
                var custom = new CustomItem(PrefabName, BasePrefab);
                if (custom.ItemPrefab == null)
                {
                    SeerSpectaclesPlugin.Log.LogError("Cloning TrinketBronzeHealth failed; no spectacles.");
                    return;
                }
                var go = custom.ItemPrefab;
                var shared = custom.ItemDrop.m_itemData.m_shared;
                shared.m_name = Token;
                shared.m_description = "$seer_item_spectacles_desc";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
                // Eight levels, the same range the tooltip lists.
                shared.m_maxQuality = 8;
                shared.m_weight = Weight;
                shared.m_maxAdrenaline = 0; shared.m_fullAdrenalineSE = null;
                shared.m_equipStatusEffect = null; shared.m_setStatusEffect = null;
                shared.m_setName = ""; shared.m_setSize = 0;
                shared.m_useDurability = false; shared.m_canBeReparied = false;
                shared.m_maxDurability = 100f; shared.m_durabilityPerLevel = 0f;
                shared.m_armor = 0f; shared.m_armorPerLevel = 0f;
                shared.m_movementModifier = 0f;
                shared.m_teleportable = true; // carry them onward
                shared.m_value = 0;           // worth nothing to traders
                // The instance starts at full durability, matching the maximum set above.
                custom.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;

                Reskin(go);

                if (!GUIManager.IsHeadless())
                {
                    var icon = RenderIcon(go);
                    if (icon != null) shared.m_icons = new[] { icon };
                }

                ItemManager.Instance.AddItem(custom);
                Prefab = go;
                SeerSpectaclesPlugin.Log.LogInfo("Added the radius glasses.");
            }
            catch (System.Exception e)
            {
                // Do not take the mod down with it: log the failure and go on without the item.
                SeerSpectaclesPlugin.Log.LogError($"Could not add the spectacles: {e}");
            }
            finally
            {
                // Runs after the early return and after a failure as well.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        // Replaces the clone's look: the ground model and its collider go on the "attach" child, and
        // the worn model on a new, inactive "attach_Helmet_attach" child.
        private static void Reskin(GameObject go)
        {
            var attach = go.transform.Find("attach");
            // Walked backwards because destroying a child shifts the indices after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var ch = go.transform.GetChild(i);
                if (ch == attach) continue;
                // Remove the clone's own worn attachments.
                if (ch.name.StartsWith("attach_")) Object.DestroyImmediate(ch.gameObject);
            }
            int itemLayer = LayerMask.NameToLayer("item");
            // Without an "item" layer, the existing layer of attach, or else the root, is kept.
            if (itemLayer < 0) itemLayer = attach != null ? attach.gameObject.layer : go.layer;
            if (attach == null) { attach = new GameObject("attach").transform; attach.SetParent(go.transform, false); }
            for (int i = attach.childCount - 1; i >= 0; i--) Object.DestroyImmediate(attach.GetChild(i).gameObject);
            // Inactive children are included, so the box added below is the only collider left.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            foreach (var ren in attach.GetComponents<Renderer>()) Object.DestroyImmediate(ren);
            foreach (var mf in attach.GetComponents<MeshFilter>()) Object.DestroyImmediate(mf);

            // The ground model, laid flat.
            if (!GUIManager.IsHeadless())
            {
                // A headless build gets no model, but still gets the layer and the pickup box.
                var body = SpectacleModel.Build(attach, false, GroundScale);
                body.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            }
            MeshKit.SetLayer(attach.gameObject, itemLayer);
            // A flat box around the model to pick it up by.
            var box = attach.gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(0.36f, 0.06f, 0.30f);
            box.center = new Vector3(0f, 0f, -0.10f);
            // The worn model, added after the removal loop above.
            var worn = new GameObject("attach_Helmet_attach");
            worn.transform.SetParent(go.transform, false);
            if (!GUIManager.IsHeadless()) SpectacleModel.Build(worn.transform, true);
            // The worn model is left inactive on the prefab.
            worn.SetActive(false);
        }

        private static Sprite RenderIcon(GameObject prefab)
        {
            // Rendered turned toward the viewer, without the render cache.
            try
            {
                // Turned 180 degrees and tilted 62 degrees so the front faces the icon camera.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = Quaternion.Euler(62f, 180f, 0f),
                    Width = 128, Height = 128, ParticleSimulationTime = -1f,
                    UseCache = false,
                });
            }
            catch (System.Exception e)
            {
                SeerSpectaclesPlugin.Log.LogWarning($"Icon for the spectacles failed: {e.Message}");
                return null;
            }
        }

        public static bool Is(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Matching is by exact prefab name when one is set.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == PrefabName;
            // Without a drop prefab, fall back to the item's name token.
            return item.m_shared != null && item.m_shared.m_name == Token;
        }

        public static ItemDrop.ItemData Worn(Player p)
        {
            // Only the trinket slot is checked.
            return p != null && Is(p.m_trinketItem) ? p.m_trinketItem : null;
        }
    }
}
