using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Welvorio.AutoKiln.Example
{
    /// <summary>
    /// Does the part of BepInEx, the game and a player, and no more: loads the plug-in, places an
    /// Auto Kiln with the items given as Item=count in its rack and prints eight seconds of play.
    /// With -nographics it runs as a dedicated server.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // As BepInEx: the plug-in on its own GameObject, so its Awake runs.
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<AutoKilnPlugin>();

            // As the game and Jotunn: the vanilla prefabs load, then they are announced.
            VanillaPrefabs.Load();
            PrefabManager.AnnounceVanillaPrefabs();
            foreach (CustomPiece custom in PieceManager.Instance.GetPieces("Hammer"))
                Console.WriteLine("Hammer piece: " + custom.PiecePrefab.name + " in " + string.Join(", ", custom.Usage));
            GameObject prefab = PrefabManager.Instance.GetPrefab(AutoKilnPlugin.PrefabName);
            if (!prefab) return;
            Piece piece = prefab.GetComponent<Piece>();
            CustomLocalization texts = LocalizationManager.Instance.GetLocalization();
            foreach (string language in new[] { "English", "Thai" })
                Console.WriteLine(language + ": " + texts.Translate(language, piece.m_name.Substring(1)) + " - " + texts.Translate(language, piece.m_description.Substring(1)));
            Console.WriteLine("Recipe: " + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount)));
            Container rackPrefab = prefab.GetComponent<Container>();
            Console.WriteLine("Rack: " + rackPrefab.m_width + " x " + rackPrefab.m_height + " slots");

            // As a player: place a kiln and put each Item=count into its rack as one stack.
            GameObject kiln = UnityEngine.Object.Instantiate(prefab);
            Inventory rack = kiln.GetComponent<Container>().GetInventory();
            foreach (string[] item in args.Where(a => a.Contains("=")).Select(a => a.Split('=')))
            {
                GameObject itemPrefab = PrefabManager.Instance.GetPrefab(item[0]);
                if (!itemPrefab || !itemPrefab.GetComponent<ItemDrop>()) { Console.WriteLine("Unknown item: " + item[0]); continue; }
                ItemDrop.ItemData stack = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                stack.m_stack = int.Parse(item[1]);
                if (!rack.AddItem(stack)) Console.WriteLine("Rack full, left out: " + item[0]);
            }

            // Eight seconds of game frames, ten a second, printed once a second.
            Smelter smelter = kiln.GetComponent<Smelter>();
            Transform[] parts = kiln.GetComponentsInChildren<Transform>(true);
            Transform[] stored = parts.Where(t => t.gameObject.name.StartsWith("StoredWood_")).ToArray();
            Transform sliding = parts.FirstOrDefault(t => t.gameObject.name == "SlidingWood_VisualOnly");
            for (int frame = 1; frame <= 80; frame++)
            {
                Time.time = frame / 10f;
                kiln.SendMessage("Update");
                if (frame % 10 != 0) continue;
                string held = string.Join(", ", rack.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
                string slide = !sliding ? "none (no graphics)" : sliding.gameObject.activeSelf ? "on the chute at " + sliding.localPosition : "hidden";
                Console.WriteLine($"{Time.time:0}s rack: [{held}] | kiln queue: {smelter.m_queue.Count} | stored logs shown: " +
                    $"{stored.Count(t => t.gameObject.activeSelf)} of {stored.Length} | sliding log: {slide}");
            }

            // The game exits.
            UnityEngine.Object.DestroyImmediate(manager);
        }
    }
}
