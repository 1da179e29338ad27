// Stand-in for the Jotunn modding library's managers (Jotunn.dll): prefabs found by name, custom items
// registered with the game, texts handed to the game's Localization, a text maker for the HUD, a blank
// icon renderer and the config-sync event. Nothing is networked or drawn.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised when the game's prefabs are there (the host says when, through RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private static GameObject _holder;

        /// <summary>Host hook: the game's prefabs (ZNetScene / ObjectDB lists) are there.</summary>
        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A prefab by name: the game's scene, then its item list, then the items added through ItemManager.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            if (found == null)
                foreach (var item in ItemManager.Instance.Items)
                    if (item.ItemPrefab != null && item.ItemPrefab.name == name) return item.ItemPrefab;
            return found;
        }

        /// <summary>A copy of the prefab kept under an inactive root, so it never awakes into the game's registries.</summary>
        internal static GameObject Clone(GameObject prefab, string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            copy.name = name;
            return copy;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        private ItemManager()
        {
            // An ObjectDB that awakes later (a new world) gets the items before anyone looks them up.
            ObjectDB.OnAwake += () => Register(ObjectDB.instance);
        }

        /// <summary>Registers the item with the game now (ObjectDB and ZNetScene, when they exist) and with every ObjectDB that awakes later.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null) { Main.Log.LogError("AddItem: the item has no prefab."); return false; }
            foreach (var item in Items)
                if (item.ItemPrefab != null && item.ItemPrefab.name == customItem.ItemPrefab.name)
                {
                    Main.Log.LogWarning($"AddItem: an item named {customItem.ItemPrefab.name} is already added.");
                    return false;
                }
            Items.Add(customItem);
            Register(ObjectDB.instance);
            Register(ZNetScene.instance);
            return true;
        }

        private void Register(ObjectDB db)
        {
            if (db == null) return;
            foreach (var item in Items)
                if (item.ItemPrefab != null && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
        }

        private void Register(ZNetScene scene)
        {
            if (scene == null) return;
            foreach (var item in Items)
            {
                if (item.ItemPrefab == null) continue;
                if (!scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
                scene.m_namedPrefabs[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifBold");

        public static bool IsHeadless() => false;

        /// <summary>A GameObject with a Text under the parent, placed at the position. Anchors, size, outline and fitter
        /// have nothing to act on here, as nothing is laid out or drawn.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(position.x, position.y, 0f);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; }
            public bool UseCache { get; set; } = true;

            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>A blank sprite of the asked size: nothing is rendered.</summary>
        public Sprite Render(RenderRequest request)
        {
            var sprite = Sprite.Create(new Texture2D(request.Width, request.Height),
                new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            sprite.name = request.Target != null ? request.Target.name : "render";
            return sprite;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class SynchronizationManager
    {
        /// <summary>Raised when a server's configuration arrives; nothing is networked here, so it is never raised.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
