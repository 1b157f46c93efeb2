// Stand-in for the Jotunn library: a small working replacement of what the Auto Kiln calls. The
// prefab, piece and localization managers, the custom piece and localization entities and the
// attributes. The host (example, tests) hands it the vanilla prefabs and announces them.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, string pieceTable, bool fixReference) { PiecePrefab = prefab; PieceTable = pieceTable; }
        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }

        /// <summary>The build menu categories the piece is listed under.</summary>
        public string[] Usage { get; set; } = new string[0];
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        public void AddTranslation(string language, string key, string text) { texts[language + "/" + key] = text; }

        /// <summary>The text of a key in a language, or null.</summary>
        public string Translate(string language, string key) => texts.TryGetValue(language + "/" + key, out string text) ? text : null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject clones;

        /// <summary>Tests start each game with a new one.</summary>
        public static PrefabManager Instance { get; set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The game's start: its prefabs exist, so mods may use them.</summary>
        public static void AnnounceVanillaPrefabs() => OnVanillaPrefabsAvailable?.Invoke();

        public void AddPrefab(GameObject prefab) { prefabs[prefab.name] = prefab; }
        public void RemovePrefab(string name) { prefabs.Remove(name); }
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        /// <summary>A registered copy under that name, kept inactive in the hierarchy until placed.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (!clones) { clones = new GameObject("ClonedPrefabs"); clones.SetActive(false); }
            GameObject copy = UnityEngine.Object.Instantiate(source, clones.transform);
            copy.name = name;
            AddPrefab(copy);
            return copy;
        }
    }

    public class PieceManager
    {
        private readonly Dictionary<string, List<CustomPiece>> tables = new Dictionary<string, List<CustomPiece>>();

        /// <summary>Tests start each game with a new one.</summary>
        public static PieceManager Instance { get; set; } = new PieceManager();

        /// <summary>False for a prefab with no Piece, or one already in its table.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            List<CustomPiece> table = GetPieces(piece.PieceTable);
            if (!piece.PiecePrefab || !piece.PiecePrefab.GetComponent<Piece>() || table.Exists(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            table.Add(piece);
            return true;
        }

        public List<CustomPiece> GetPieces(string pieceTable)
        {
            if (!tables.TryGetValue(pieceTable, out List<CustomPiece> table)) tables[pieceTable] = table = new List<CustomPiece>();
            return table;
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() => localization;
    }
}
