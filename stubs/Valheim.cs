// Stand-in for the game Valheim: a plain stand-in of the game types that the Auto Kiln uses
// (ItemDrop, Inventory, Container, Smelter, Piece, ZNetView, ZDO) and of the vanilla prefabs it looks
// up. It is written from the mod's calls: no network, no smelting, no player.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public bool m_cheated;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly int slots;
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public Inventory(int width, int height) { slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => items;

    /// <summary>Puts the stack into a free slot; false when every slot is taken.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (items.Count >= slots) return false;
        items.Add(item);
        return true;
    }

    /// <summary>Takes from that stack and drops it at zero; false when it cannot.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        return true;
    }
}

public class EffectList { }

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake() { m_inventory = new Inventory(m_width, m_height); }

    /// <summary>The game reloads network data here; with no network, memory is current.</summary>
    private void Load() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>A player opens (true) or closes the container.</summary>
    public void SetInUse(bool inUse) { m_inUse = inUse; }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public string m_name = "Smelter";
    public Transform m_outputPoint;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>Stand-in only: the queued ore by item name, for the example and tests to read.</summary>
    public IList<string> m_queue = new List<string>();

    private int GetQueueSize() => m_queue.Count;
    private void QueueOre(string name, bool cheated) { m_queue.Add(name); }
}

public class Piece : MonoBehaviour
{
    public enum UsageTagFlags { None, UpgradeOnly }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalPeer;
}

public class ZDO
{
    /// <summary>This machine's peer; SetOwner hands the object to another.</summary>
    public const long LocalPeer = 1;
    private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    internal long m_owner = LocalPeer;

    public int GetInt(string key, int defaultValue) => ints.TryGetValue(key, out int value) ? value : defaultValue;
    public void Set(string key, int value) { ints[key] = value; }
    public void SetOwner(long peer) { m_owner = peer; }
}

/// <summary>
/// The game's own prefabs that the mod looks up, made as the game has them. Like prefab assets they
/// sit under an inactive object and are never woken.
/// </summary>
public static class VanillaPrefabs
{
    /// <summary>Makes them and hands them to Jotunn's PrefabManager.</summary>
    public static void Load()
    {
        var assets = new GameObject("VanillaPrefabs");
        assets.SetActive(false);
        foreach (string item in new[] { "Wood", "Coal", "RoundLog", "Stone", "Copper", "SurtlingCore" })
        {
            GameObject prefab = Prefab(assets, item);
            prefab.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        }
        var pieceShader = new Shader("Custom/Piece", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpScale",
            "_ValueNoise", "_ValueNoiseVertex", "_AddSnow", "_AddRain", "_TriplanarMap", "_MoveableObject", "_EmissionColor");

        GameObject kiln = Prefab(assets, "charcoal_kiln");
        kiln.AddComponent<Piece>().m_name = "$piece_charcoalkiln";
        var output = new GameObject("output");
        output.transform.SetParent(kiln.transform, false);
        output.transform.localPosition = new Vector3(0f, 0.6f, 1.3f);
        Smelter smelter = kiln.AddComponent<Smelter>();
        smelter.m_name = "$piece_charcoalkiln";
        smelter.m_outputPoint = output.transform;
        smelter.m_maxOre = 25;
        smelter.m_conversion.Add(new Smelter.ItemConversion
        { m_from = PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_to = PrefabManager.Instance.GetPrefab("Coal").GetComponent<ItemDrop>() });
        kiln.AddComponent<ZNetView>();
        kiln.AddComponent<MeshRenderer>().sharedMaterial = new Material(pieceShader) { name = "charcoal_kiln" };

        GameObject chest = Prefab(assets, "piece_chest_wood");
        chest.AddComponent<Piece>().m_name = "$piece_chestwood";
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        container.m_bkg = new Sprite { name = "woodchest_bkg" };
        chest.AddComponent<ZNetView>();
    }

    private static GameObject Prefab(GameObject assets, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(assets.transform, false);
        PrefabManager.Instance.AddPrefab(prefab);
        return prefab;
    }
}
