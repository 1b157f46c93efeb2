/*
 * Turns a cloned charcoal kiln into a buildable piece with a six-slot public storage rack, and
 * feeds Wood from that rack into the kiln's smelting queue. AutoKilnPlugin binds admin-only
 * build-cost settings, registers translations and, once vanilla prefabs exist, builds and
 * registers the piece with a RackController attached. Once per second the controller reloads the
 * rack inventory. On the owning client it moves up to five Wood into the kiln queue and adds the
 * moved count to a counter stored on the networked object. Every client turns increases in that
 * counter into falling-log animations and sets how many rack logs are shown from the stored Wood.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using Logger = BepInEx.Logging.ManualLogSource;

namespace Welvorio.AutoKiln
{
    [BepInPlugin(Id, "WeldaVan - Gravity Wood Rack", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class AutoKilnPlugin : BaseUnityPlugin
    {
        public const string Id = "welvorio.valheim.autokiln";
        public const string Version = "0.3.1";
        public const string PrefabName = "Welvorio_AutoKiln_Rack";
        public const int StorageSlots = 6;
        public const int NominalWoodCapacity = 300;

        internal static AutoKilnPlugin Instance;
        internal ConfigEntry<int> CoreWoodCost, StoneCost, CopperCost, SurtlingCoreCost;
        private GameObject customPrefab;
        private bool registered;

        private void Awake()
        {
            Instance = this;
            try
            {
                // Touching RackApi runs its static initializers, which throw if any reflected game
                // method is missing, so a changed game API is caught here before any setting or
                // piece is registered.
                RackApi.Validate();
                CoreWoodCost = Cost("CoreWood", 20);
                StoneCost = Cost("Stone", 30);
                CopperCost = Cost("Copper", 5);
                SurtlingCoreCost = Cost("SurtlingCore", 2);
                // A hidden flag makes the Copper reset below run once per config file; after that
                // a user-chosen Copper value is kept.
                ConfigEntry<bool> copperMigrated = Config.Bind("Internal", "CopperCost031Applied", false,
                    new ConfigDescription("One-time migration for the Copper-five recipe update.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
                if (!copperMigrated.Value)
                {
                    CopperCost.Value = 5;
                    copperMigrated.Value = true;
                }
                // Each cost change rebuilds the requirement list on the already-registered prefab,
                // so a synchronized host value takes effect without a restart.
                CoreWoodCost.SettingChanged += RecipeChanged;
                StoneCost.SettingChanged += RecipeChanged;
                CopperCost.SettingChanged += RecipeChanged;
                SurtlingCoreCost.SettingChanged += RecipeChanged;
                RegisterTranslations();
                PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
                Logger.LogInfo("Auto Kiln " + Version + " loaded: tall rear gravity rack, six Wood slots, vanilla front Coal output.");
            }
            catch (Exception e) { Logger.LogError("Auto Kiln initialization failed: " + e); }
        }

        private ConfigEntry<int> Cost(string item, int amount)
        {
            // All four costs share the BuildCost section; the range keeps values between 0 and
            // 9999, and the admin-only attribute marks them as host-controlled.
            return Config.Bind("BuildCost", item, amount, new ConfigDescription(
                "Building cost. Zero omits this ingredient. Host/admin value is synchronized by Jotunn.",
                new AcceptableValueRange<int>(0, 9999),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void RecipeChanged(object sender, EventArgs args)
        {
            // Before RegisterPiece succeeds there is no prefab to update, so early setting changes
            // are ignored; the registered recipe is read from the current values anyway.
            if (!customPrefab) return;
            try { ApplyRecipe(customPrefab.GetComponent<Piece>()); }
            catch (Exception e) { Logger.LogError("Could not apply synchronized build recipe: " + e); }
        }

        /// <summary>
        /// The CoreWood setting maps to the RoundLog item. Any ingredient set to zero is left out,
        /// so all four at zero leave the piece with no requirements.
        /// </summary>
        private void ApplyRecipe(Piece piece)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            AddCost(list, "RoundLog", CoreWoodCost.Value);
            AddCost(list, "Stone", StoneCost.Value);
            AddCost(list, "Copper", CopperCost.Value);
            AddCost(list, "SurtlingCore", SurtlingCoreCost.Value);
            piece.m_resources = list.ToArray();
        }

        private static void AddCost(List<Piece.Requirement> list, string prefab, int amount)
        {
            if (amount == 0) return; // user-configured zero is intentionally omitted
            GameObject p = PrefabManager.Instance.GetPrefab(prefab);
            // Throwing instead of skipping keeps a piece from being registered with a silently
            // shortened recipe; callers catch and log the error.
            if (!p || !p.GetComponent<ItemDrop>()) throw new InvalidOperationException("Recipe item unavailable: " + prefab);
            // m_recover marks the ingredient as returned when the piece is deconstructed.
            list.Add(new Piece.Requirement { m_resItem = p.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
        }

        private void RegisterTranslations()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", "welvorio_autokiln_name", "Auto Kiln");
            localization.AddTranslation("English", "welvorio_autokiln_description", "A kiln with a tall gravity-fed rear wood rack. Six storage slots (normally 300 Wood). Put ordinary Wood in the rack; Coal drops at the front.");
            localization.AddTranslation("English", "welvorio_autokiln_rack", "Auto Kiln - Wood Storage (6 slots)");
            localization.AddTranslation("Thai", "welvorio_autokiln_name", "เตาเผาถ่านอัตโนมัติ");
            localization.AddTranslation("Thai", "welvorio_autokiln_description", "รังไม้สูงด้านหลังพร้อมรางป้อนอัตโนมัติ เก็บ 6 ช่อง (ปกติ 300 Wood) ใส่ Wood ในรัง ถ่านตกหน้าเตา");
            localization.AddTranslation("Thai", "welvorio_autokiln_rack", "Auto Kiln - รังไม้ 6 ช่อง");
        }

        private void RegisterPiece()
        {
            // The handler removes itself first, so a later prefab-availability event cannot clone
            // a second prefab; the flag guards against a repeated call.
            if (registered) return;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab("charcoal_kiln");
                GameObject chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
                // Wood is checked only for existence here. The rack and feeder later identify Wood
                // by the drop prefab name.
                if (!source || !chest || !PrefabManager.Instance.GetPrefab("Wood")) throw new InvalidOperationException("Required vanilla kiln/chest/Wood prefab unavailable.");
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                if (!prefab) throw new InvalidOperationException("Could not clone custom kiln prefab.");
                // The new components must be configured before they start running. Unity runs
                // Awake immediately when AddComponent is called on an active object, so
                // RackController would look for its Container before that Container was added.
                if (prefab.activeInHierarchy) throw new InvalidOperationException("Prefab unexpectedly active before configuration.");

                Piece piece = prefab.GetComponent<Piece>();
                Smelter kiln = prefab.GetComponent<Smelter>();
                piece.m_name = "$welvorio_autokiln_name";
                piece.m_description = "$welvorio_autokiln_description";
                piece.m_usage = Piece.UsageTagFlags.UpgradeOnly;
                ApplyRecipe(piece);
                kiln.m_name = "$welvorio_autokiln_name";

                Container chestContainer = chest.GetComponent<Container>();
                Container rack = prefab.AddComponent<Container>();
                rack.m_name = "$welvorio_autokiln_rack";
                rack.m_width = StorageSlots;
                rack.m_height = 1;
                rack.m_privacy = Container.PrivacySetting.Public;
                rack.m_checkGuardStone = true;
                // The background and open/close effects are copied from the vanilla wooden chest,
                // so the rack looks and sounds like one.
                rack.m_bkg = chestContainer.m_bkg;
                rack.m_openEffects = chestContainer.m_openEffects;
                rack.m_closeEffects = chestContainer.m_closeEffects;
                // The rack is kept when empty and drops no loot container, so destroying it does
                // not go through a separate loot prefab.
                rack.m_autoDestroyEmpty = false;
                rack.m_rootObjectOverride = null;
                rack.m_destroyedLootPrefab = null;

                // RackModel.Build returns the log transforms shown as fill level and the single
                // log used for the slide animation; both are passed to the controller.
                RackModel.Model model = RackModel.Build(prefab, kiln);
                prefab.AddComponent<RackController>().Configure(model.Logs, model.MovingLog);

                CustomPiece custom = new CustomPiece(prefab, "Hammer", false);
                custom.Usage = new[] { "Crafting" };
                // customPrefab and registered are set only after registration succeeds, so a
                // failure leaves RecipeChanged with nothing to update.
                if (!PieceManager.Instance.AddPiece(custom)) throw new InvalidOperationException("Could not register kiln in Hammer build menu.");
                customPrefab = prefab;
                registered = true;
                Logger.LogInfo("Auto Kiln ready: Welvorio_AutoKiln_Rack registered, tall rack / 6 slots / animated chute / front Coal drops.");
            }
            catch (Exception e) { Logger.LogError("Auto Kiln piece registration failed: " + e); }
        }

        internal static void Error(Exception e)
        {
            // Called from RackController when it stops feeding after an exception; if the plugin
            // is already destroyed, nothing is logged.
            if (Instance) Instance.Logger.LogError("Automatic feeding paused for this kiln after an error: " + e);
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            // Null checks cover an Awake that failed before all four settings were bound.
            if (CoreWoodCost != null) CoreWoodCost.SettingChanged -= RecipeChanged;
            if (StoneCost != null) StoneCost.SettingChanged -= RecipeChanged;
            if (CopperCost != null) CopperCost.SettingChanged -= RecipeChanged;
            if (SurtlingCoreCost != null) SurtlingCoreCost.SettingChanged -= RecipeChanged;
            Instance = null;
        }
    }

    internal static class RackApi
    {
        /// <summary>
        /// Non-public members are included, and each lookup matches an exact parameter list so
        /// overloads are not confused.
        /// </summary>
        internal static readonly MethodInfo Load = Require(typeof(Container), "Load", Type.EmptyTypes);
        internal static readonly MethodInfo Size = Require(typeof(Smelter), "GetQueueSize", Type.EmptyTypes);
        internal static readonly MethodInfo Queue = Require(typeof(Smelter), "QueueOre", new[] { typeof(string), typeof(bool) });
        private static MethodInfo Require(Type type, string name, Type[] args)
        {
            MethodInfo m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
            if (m == null) throw new MissingMethodException(type.Name, name);
            return m;
        }
        internal static void Validate() { if (Load == null || Size == null || Queue == null) throw new MissingMemberException("Valheim API changed."); }
        internal static int QueueSize(Smelter s) { return (int)Size.Invoke(s, null); }
        /// <summary>
        /// Only stacks whose drop prefab is named Wood are counted; other items in the rack are
        /// ignored for feeding and for the log display.
        /// </summary>
        internal static int CountWood(Inventory inv) { int n = 0; foreach (ItemData item in inv.GetAllItems()) if (IsWood(item)) n += item.m_stack; return n; }
        internal static bool IsWood(ItemData item) { return item != null && item.m_dropPrefab && item.m_dropPrefab.name == "Wood"; }
        /// <summary>
        /// Feeding is skipped unless the kiln has a Wood-to-Coal conversion, so Wood is never
        /// queued into a kiln that cannot burn it.
        /// </summary>
        internal static bool HasWoodRecipe(Smelter kiln)
        {
            foreach (Smelter.ItemConversion c in kiln.m_conversion)
                if (c.m_from && c.m_to && c.m_from.gameObject.name == "Wood" && c.m_to.gameObject.name == "Coal") return true;
            return false;
        }
    }

    public sealed class RackController : MonoBehaviour
    {
        [SerializeField] private Transform[] visualLogs = new Transform[0];
        [SerializeField] private Transform movingLog;
        private Smelter kiln;
        private Container rack;
        private ZNetView view;
        private float nextTick;
        private bool faulted;
        /// <summary>
        /// A negative slideStart means no slide is playing.
        /// </summary>
        private float slideStart = -1f;
        private bool serialInitialized;
        private int lastSerial, pendingSlides;
        /// <summary>
        /// This counter lives on the shared ZDO and only rises by the number of Wood fed, so every
        /// client can see how many slides to play.
        /// </summary>
        internal const string FeedSerialKey = "welvorio_autokiln_feed_serial_v1";

        internal void Configure(Transform[] logs, Transform animated) { visualLogs = logs; movingLog = animated; }
        private void Awake() { kiln = GetComponent<Smelter>(); rack = GetComponent<Container>(); view = GetComponent<ZNetView>(); nextTick = Time.time + 1f; }

        private void Update()
        {
            if (!view || !view.IsValid() || !kiln || !rack) return;
            try
            {
                int serial = view.GetZDO().GetInt(FeedSerialKey, 0);
                // The first value read becomes the baseline, so a client that loads an
                // already-used kiln does not replay all past feeds as animations.
                if (!serialInitialized) { lastSerial = serial; serialInitialized = true; }
                if (Time.time >= nextTick)
                {
                    nextTick = Time.time + 1f;
                    // Reloading from the ZDO before reading makes the owner feed from, and every
                    // client display, the current networked contents.
                    RackApi.Load.Invoke(rack, null); // Valheim-owned authoritative inventory sync
                    Inventory inv = rack.GetInventory();
                    if (inv != null)
                    {
                        // Only the owner feeds, and not while a player has the rack open, so two
                        // clients never remove the same Wood and the open inventory view is not
                        // changed mid-use.
                        if (!faulted && view.IsOwner() && !rack.IsInUse())
                        {
                            int moved = Feed(inv);
                            // The serial read at the start of this frame is the base, so one tick
                            // that moves three Wood raises the counter by exactly three.
                            if (moved > 0) view.GetZDO().Set(FeedSerialKey, serial + moved);
                        }
                        UpdateLogs(RackApi.CountWood(inv));
                    }
                }
                ObserveFeedSerial(view.GetZDO().GetInt(FeedSerialKey, 0));
                AnimateSlide();
            }
            catch (Exception e) { faulted = true; AutoKilnPlugin.Error(e); }
        }

        private int Feed(Inventory inventory)
        {
            if (!RackApi.HasWoodRecipe(kiln)) return 0;
            int moved = 0;
            // At most five Wood per tick, limited by free queue space: with m_maxOre 25 and 22
            // queued, capacity = min(5, 3) = 3.
            int capacity = Math.Min(5, Math.Max(0, kiln.m_maxOre - RackApi.QueueSize(kiln)));
            // Queue size, ownership and rack use are checked again on each pass, because each
            // queued Wood and any ownership change can alter them mid-loop.
            for (int i = 0; i < capacity && RackApi.QueueSize(kiln) < kiln.m_maxOre && view.IsOwner() && !rack.IsInUse(); i++)
            {
                ItemData source = null;
                foreach (ItemData item in inventory.GetAllItems()) if (RackApi.IsWood(item)) { source = item; break; }
                if (source == null) break;
                int before = RackApi.QueueSize(kiln), beforeWood = RackApi.CountWood(inventory);
                // The single-item clone is made before removal, so it can be put back if queuing
                // fails.
                ItemData oneWood = source.Clone();
                oneWood.m_stack = 1;
                try
                {
                    if (!inventory.RemoveItem(source, 1)) break;
                    RackApi.Queue.Invoke(kiln, new object[] { "Wood", oneWood.m_cheated });
                    moved++;
                }
                catch
                {
                    // The Wood is returned only if the queue did not grow and exactly one Wood
                    // left the rack, so a failure that did queue it cannot duplicate the item. The
                    // rethrow then faults the controller.
                    if (RackApi.QueueSize(kiln) == before && RackApi.CountWood(inventory) == beforeWood - 1) inventory.AddItem(oneWood);
                    throw;
                }
            }
            return moved;
        }

        private void UpdateLogs(int wood)
        {
            int capacity = AutoKilnPlugin.NominalWoodCapacity;
            // This is rounded-up division that shows at least one log while any Wood remains. With
            // 6 logs and capacity 300: 1 Wood gives 1 log, 75 gives (450+299)/300 = 2, 300 gives
            // 6, and anything above 300 stays at 6.
            int count = wood <= 0 ? 0 : Math.Min(visualLogs.Length, (wood * visualLogs.Length + capacity - 1) / capacity);
            for (int i = 0; i < visualLogs.Length; i++)
                if (visualLogs[i] && visualLogs[i].gameObject.activeSelf != (i < count)) visualLogs[i].gameObject.SetActive(i < count);
        }

        private void ObserveFeedSerial(int serial)
        {
            int delta = serial - lastSerial;
            lastSerial = serial;
            // Only forward jumps under 128 queue slides, so a reset or a large catch-up jump plays
            // nothing. Pending slides are capped at 8 so a backlog cannot animate for long.
            if (delta > 0 && delta < 128) pendingSlides = Math.Min(8, pendingSlides + delta);
        }

        private void AnimateSlide()
        {
            if (!movingLog) return;
            if (slideStart < 0f && pendingSlides > 0) { pendingSlides--; slideStart = Time.time; movingLog.gameObject.SetActive(true); }
            if (slideStart < 0f) return;
            // Each slide lasts 0.55 seconds. Squaring p makes the log speed up as it falls: at
            // half time it has covered a quarter of the path, while turning through one and a half
            // rotations overall.
            float p = Mathf.Clamp01((Time.time - slideStart) / 0.55f);
            movingLog.localPosition = Vector3.Lerp(RackModel.SlideTop, RackModel.SlideBottom, p * p);
            movingLog.localRotation = Quaternion.Euler(p * 540f, 0f, 0f);
            if (p >= 1f) { movingLog.gameObject.SetActive(false); slideStart = -1f; }
        }
    }
}
