using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace Welvorio.AutoKiln.Tests
{
    /// <summary>
    /// The jobs, run as BepInEx and the game join the plug-in: the plug-in on a GameObject, the
    /// vanilla prefabs loaded and announced, a kiln placed, frames run by the clock and Update.
    /// </summary>
    [Collection("The stand-ins' static state")]
    public sealed class AutoKilnTests : IDisposable
    {
        /// <summary>
        /// A new Guid in "N" form gives every test instance its own folder, so no config file is
        /// carried from one test into the next.
        /// </summary>
        private readonly string configFolder = Path.Combine(Path.GetTempPath(), "autokiln-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Console output is redirected here, so the plug-in's log lines can be searched with
        /// Contains.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The real Console.Out is kept so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private GameObject manager;

        /// <summary>
        /// Everything is set before any plug-in starts: the config path so settings bind into the
        /// temp folder, empty managers so no earlier registration remains, and Vulkan so the rack
        /// is built with logs and materials, which one test turns off with Null before StartGame.
        /// </summary>
        public AutoKilnTests()
        {
            Paths.ConfigPath = configFolder;
            PrefabManager.Instance = new PrefabManager();
            PieceManager.Instance = new PieceManager();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Console.SetOut(log);
        }

        public void Dispose()
        {
            // Unity's bool test on an Object is false when it is null or already destroyed. This
            // skips tests that never started the plug-in and the unload tests that destroyed it
            // themselves.
            if (manager) Object.DestroyImmediate(manager);
            Console.SetOut(console);
            // The folder is deleted recursively because the plug-in writes its .cfg file into it.
            if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
        }

        /// <summary>
        /// The plug-in's settings file is its Id plus ".cfg". The copper test reads this file back
        /// after startup.
        /// </summary>
        private string ConfigPath => Path.Combine(configFolder, AutoKilnPlugin.Id + ".cfg");
        private static Piece Registered => PrefabManager.Instance.GetPrefab(AutoKilnPlugin.PrefabName).GetComponent<Piece>();
        private static List<CustomPiece> Hammer => PieceManager.Instance.GetPieces("Hammer");
        /// <summary>
        /// Turns each requirement into "prefab amount", for example "Stone 30", in the order of
        /// m_resources.
        /// </summary>
        private static string[] Recipe => Registered.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount).ToArray();

        private AutoKilnPlugin StartPlugin(string config = null)
        {
            // The file has to exist before AddComponent, because Awake runs there and binds the
            // settings from it.
            if (config != null) { Directory.CreateDirectory(configFolder); File.WriteAllText(ConfigPath, config); }
            manager = new GameObject("BepInEx_Manager");
            return manager.AddComponent<AutoKilnPlugin>();
        }

        /// <summary>
        /// Named prefabs are removed after loading but before the announcement, so registration
        /// sees a vanilla set without them.
        /// </summary>
        private AutoKilnPlugin StartGame(params string[] missing)
        {
            AutoKilnPlugin plugin = StartPlugin();
            VanillaPrefabs.Load();
            foreach (string name in missing) PrefabManager.Instance.RemovePrefab(name);
            PrefabManager.AnnounceVanillaPrefabs();
            return plugin;
        }

        private static GameObject Place(params (string item, int count)[] stacks)
        {
            GameObject kiln = Object.Instantiate(PrefabManager.Instance.GetPrefab(AutoKilnPlugin.PrefabName));
            foreach ((string item, int count) in stacks)
            {
                // Each stack is cloned from the vanilla item data, so m_dropPrefab still names the
                // vanilla prefab, which Count matches on. A stack that finds no free slot is
                // dropped, because the return value of AddItem is ignored.
                ItemDrop.ItemData stack = PrefabManager.Instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
                stack.m_stack = count;
                kiln.GetComponent<Container>().GetInventory().AddItem(stack);
            }
            return kiln;
        }

        /// <summary>
        /// The clock is advanced before Update is sent, so each frame sees the new time.
        /// </summary>
        private static void Frame(GameObject kiln, float seconds) { Time.time += seconds; kiln.SendMessage("Update"); }
        private static ZDO Zdo(GameObject kiln) => kiln.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// true also returns inactive children, which is needed because the stored logs and the
        /// sliding log start hidden.
        /// </summary>
        private static Transform[] Parts(GameObject kiln, string name) => kiln.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.name.StartsWith(name)).ToArray();
        private static int Count(GameObject kiln, string item) =>
            kiln.GetComponent<Container>().GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        // Job 1: plug-in start and settings.
        [Fact]
        public void AwakeBindsTheAdminOnlyBuildCostsAndLogs()
        {
            AutoKilnPlugin plugin = StartPlugin();
            Assert.Same(plugin, AutoKilnPlugin.Instance);
            ConfigEntry<int>[] costs = { plugin.CoreWoodCost, plugin.StoneCost, plugin.CopperCost, plugin.SurtlingCoreCost };
            // Checks the default build costs: RoundLog 20, Stone 30, Copper 5 and SurtlingCore 2.
            Assert.Equal(new[] { 20, 30, 5, 2 }, costs.Select(c => c.Value));
            Assert.All(costs, c => Assert.True(((ConfigurationManagerAttributes)c.Description.Tags[0]).IsAdminOnly));
            plugin.StoneCost.Value = 10000;
            // A value above the allowed range is clamped, so 10000 becomes 9999.
            Assert.Equal(9999, plugin.StoneCost.Value);
            Assert.Contains("Auto Kiln 0.3.1 loaded", log.ToString());
        }

        /// <summary>
        /// The file sets Copper = 9. Without the flag, startup resets it to 5 once. With the flag
        /// already set, 9 is kept. In both cases the file ends with the flag set to True.
        /// </summary>
        [Theory]
        [InlineData("", 5)]
        [InlineData("[Internal]\nCopperCost031Applied = true\n", 9)]
        public void CopperIsResetToFiveOncePerConfigFile(string flag, int copper)
        {
            AutoKilnPlugin plugin = StartPlugin("[BuildCost]\nCopper = 9\n" + flag);
            Assert.Equal(copper, plugin.CopperCost.Value);
            Assert.Contains("CopperCost031Applied = True", File.ReadAllText(ConfigPath));
        }

        // Job 2: piece registration.
        [Fact]
        public void TheKilnIsRegisteredOnceInTheHammerMenu()
        {
            StartGame();
            // A second announcement must not add a second Hammer piece.
            PrefabManager.AnnounceVanillaPrefabs();
            CustomPiece custom = Assert.Single(Hammer);
            GameObject prefab = custom.PiecePrefab;
            Assert.Equal((AutoKilnPlugin.PrefabName, false), (prefab.name, prefab.activeInHierarchy));
            Assert.Equal(new[] { "Crafting" }, custom.Usage);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal(Piece.UsageTagFlags.UpgradeOnly, piece.m_usage);
            Assert.Equal(new[] { "RoundLog 20", "Stone 30", "Copper 5", "SurtlingCore 2" }, Recipe);
            Assert.All(piece.m_resources, r => Assert.True(r.m_recover));
            Container rack = prefab.GetComponent<Container>();
            Container chest = PrefabManager.Instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
            // The rack is a public 6 by 1 container, and it reuses the wood chest's background and
            // open and close effects.
            Assert.Equal((6, 1, Container.PrivacySetting.Public), (rack.m_width, rack.m_height, rack.m_privacy));
            Assert.Equal((chest.m_bkg, chest.m_openEffects, chest.m_closeEffects), (rack.m_bkg, rack.m_openEffects, rack.m_closeEffects));
            CustomLocalization texts = LocalizationManager.Instance.GetLocalization();
            // Each name token drops its leading "$" before it is looked up in English and Thai.
            foreach (string token in new[] { piece.m_name, piece.m_description, rack.m_name, prefab.GetComponent<Smelter>().m_name })
                Assert.All(new[] { "English", "Thai" }, language => Assert.NotNull(texts.Translate(language, token.Substring(1))));
            Assert.NotNull(prefab.GetComponent<RackController>());
        }

        /// <summary>
        /// Losing the kiln, the chest or Wood gives one shared message, while a missing recipe item
        /// is named.
        /// </summary>
        [Theory]
        [InlineData("piece_chest_wood", "Required vanilla kiln/chest/Wood prefab unavailable.")]
        [InlineData("charcoal_kiln", "Required vanilla kiln/chest/Wood prefab unavailable.")]
        [InlineData("Wood", "Required vanilla kiln/chest/Wood prefab unavailable.")]
        [InlineData("Copper", "Recipe item unavailable: Copper")]
        public void AMissingPrefabFailsTheRegistration(string missing, string reason)
        {
            StartGame(missing);
            Assert.Contains("Auto Kiln piece registration failed", log.ToString());
            Assert.Contains(reason, log.ToString());
            Assert.Empty(Hammer);
        }

        // Job 3: recipe from settings.
        [Fact]
        public void TheRecipeFollowsTheSettingsBeforeAndAfterRegistration()
        {
            AutoKilnPlugin plugin = StartPlugin();
            // A cost of 0 removes Stone from the recipe. It is set here before registration, and
            // Copper is then changed after it, to show that a live setting change updates the
            // registered piece.
            plugin.StoneCost.Value = 0;
            VanillaPrefabs.Load();
            PrefabManager.AnnounceVanillaPrefabs();
            Assert.Equal(new[] { "RoundLog 20", "Copper 5", "SurtlingCore 2" }, Recipe);
            plugin.CopperCost.Value = 7;
            Assert.Equal(new[] { "RoundLog 20", "Copper 7", "SurtlingCore 2" }, Recipe);
            Assert.DoesNotContain("[Error", log.ToString());
        }

        // Job 4: rack model.
        [Fact]
        public void TheRackSitsBehindTheOutputWithHiddenLogsAndItsMaterials()
        {
            StartGame();
            GameObject kiln = Place();
            Transform rack = Parts(kiln, "RearWoodRack").Single();
            // A negative dot product with the output point at (0, 0.6, 1.3) places the rack on the
            // far side of the kiln's origin.
            Assert.True(Vector3.Dot(rack.localPosition, kiln.GetComponent<Smelter>().m_outputPoint.localPosition) < 0f);
            Transform sliding = Parts(kiln, "SlidingWood_VisualOnly").Single();
            // Twelve stored logs are built, all hidden at first, and the slide starts at SlideTop.
            Assert.Equal(12, Parts(kiln, "StoredWood_").Length);
            Assert.All(Parts(kiln, "StoredWood_").Append(sliding), t => Assert.False(t.gameObject.activeSelf));
            Assert.Equal(RackModel.SlideTop, sliding.localPosition);
            Assert.All(rack.gameObject.GetComponentsInChildren<MeshRenderer>(true), r => Assert.StartsWith("AutoKiln_", r.sharedMaterial.name));
        }

        [Fact]
        public void WithoutGraphicsThereAreNoLogsNorMaterialsAndFeedingGoesOn()
        {
            // Switched to Null before StartGame, so the kiln is built without graphics. Feeding
            // must still queue 5 Wood in one second.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            StartGame();
            GameObject kiln = Place(("Wood", 10));
            Assert.Empty(Parts(kiln, "StoredWood_").Concat(Parts(kiln, "SlidingWood_")));
            MeshRenderer[] frame = Parts(kiln, "RearWoodRack").Single().gameObject.GetComponentsInChildren<MeshRenderer>(true);
            Assert.NotEmpty(frame);
            Assert.All(frame, r => Assert.Null(r.sharedMaterial));
            Frame(kiln, 1f);
            Assert.Equal(5, kiln.GetComponent<Smelter>().m_queue.Count);
        }

        // Job 5: automatic feeding.
        [Fact]
        public void EachSecondFivePlainWoodMoveIntoTheKiln()
        {
            StartGame();
            // Only Wood is fed. RoundLog stays at 10, and the feed serial in the ZDO counts the 5
            // items moved.
            GameObject kiln = Place(("Wood", 120), ("RoundLog", 10));
            Frame(kiln, 1f);
            Assert.Equal(Enumerable.Repeat("Wood", 5), kiln.GetComponent<Smelter>().m_queue);
            Assert.Equal(5, Zdo(kiln).GetInt(RackController.FeedSerialKey, 0));
            Assert.Equal((115, 10), (Count(kiln, "Wood"), Count(kiln, "RoundLog")));
        }

        [Fact]
        public void FeedingStopsAtTheKilnsMaximum()
        {
            StartGame();
            GameObject kiln = Place(("Wood", 120));
            IList<string> queue = kiln.GetComponent<Smelter>().m_queue;
            // 22 items are already queued against a maximum of 25. Two seconds could feed 10, but
            // only 3 fit, so the queue reaches 25 and 117 Wood remain.
            for (int i = 0; i < 22; i++) queue.Add("Wood");
            Frame(kiln, 1f);
            Frame(kiln, 1f);
            Assert.Equal((25, 117), (queue.Count, Count(kiln, "Wood")));
        }

        [Theory]
        [InlineData("rack open")]
        [InlineData("not the owner")]
        [InlineData("no Wood to Coal")]
        public void NothingIsFed(string condition)
        {
            StartGame();
            GameObject kiln = Place(("Wood", 120));
            // Each condition alone must stop feeding: the container is open, another peer owns the
            // ZDO, or there is no conversion.
            if (condition == "rack open") kiln.GetComponent<Container>().SetInUse(true);
            if (condition == "not the owner") Zdo(kiln).SetOwner(2);
            if (condition == "no Wood to Coal") kiln.GetComponent<Smelter>().m_conversion.Clear();
            Frame(kiln, 1f);
            Assert.Empty(kiln.GetComponent<Smelter>().m_queue);
            Assert.Equal(120, Count(kiln, "Wood"));
        }

        [Fact]
        public void AnErrorPutsTheWoodBackAndStopsFeedingThatKiln()
        {
            StartGame();
            GameObject kiln = Place(("Wood", 120));
            Smelter smelter = kiln.GetComponent<Smelter>();
            // A fixed-size array makes Add throw. The Wood taken is put back, and the kiln stays
            // paused even after a working list is restored.
            smelter.m_queue = new string[0];
            Frame(kiln, 1f);
            Assert.Equal(120, Count(kiln, "Wood"));
            Assert.Contains("Automatic feeding paused for this kiln", log.ToString());
            smelter.m_queue = new List<string>();
            Frame(kiln, 1f);
            Assert.Empty(smelter.m_queue);
        }

        // Job 6: rack display.
        [Theory]
        [InlineData(51, 3)]
        [InlineData(300, 12)]
        public void TheStoredLogsShownFollowTheWood(int wood, int shown)
        {
            StartGame();
            GameObject kiln = Place(("Wood", wood));
            // Another peer owns the kiln, so nothing is fed and the rack display alone follows the
            // Wood: 51 shows 3 logs, and 300 is capped at all 12.
            Zdo(kiln).SetOwner(2);
            Frame(kiln, 1f);
            Assert.Equal(Enumerable.Range(0, 12).Select(i => i < shown), Parts(kiln, "StoredWood_").Select(t => t.gameObject.activeSelf));
        }

        /// <summary>
        /// Slides follow the change in the serial after the first frame: +3 plays 3, +20 plays 8,
        /// +128 plays none, and an unchanged reading of 5 plays none.
        /// </summary>
        [Theory]
        [InlineData(0, 3, 3)]
        [InlineData(0, 20, 8)]
        [InlineData(0, 128, 0)]
        [InlineData(5, 0, 0)]
        public void EachWoodFedOnAnyClientPlaysOneSlide(int firstReading, int fed, int slides)
        {
            StartGame();
            GameObject kiln = Place();
            Transform sliding = Parts(kiln, "SlidingWood_VisualOnly").Single();
            Zdo(kiln).SetOwner(2);
            Zdo(kiln).Set(RackController.FeedSerialKey, firstReading);
            // This first frame records the starting serial. The jump is written only after it.
            Frame(kiln, 0.05f);
            Zdo(kiln).Set(RackController.FeedSerialKey, firstReading + fed);
            int played = 0;
            float shownAt = 0f, lastHeight = 0f;
            // 200 frames of 0.05 s cover 10 seconds. Every slide must stay visible for about 0.54
            // to 0.61 s and keep moving down between SlideTop and SlideBottom.
            for (int i = 0; i < 200; i++)
            {
                bool wasShown = sliding.gameObject.activeSelf;
                Frame(kiln, 0.05f);
                // lastHeight is reset above SlideTop whenever a slide appears, so the first
                // position of that slide passes the check for downward movement.
                if (!wasShown && sliding.gameObject.activeSelf) { played++; shownAt = Time.time; lastHeight = RackModel.SlideTop.y + 1f; }
                if (wasShown && !sliding.gameObject.activeSelf) Assert.InRange(Time.time - shownAt, 0.54f, 0.61f);
                if (!sliding.gameObject.activeSelf) continue;
                Assert.InRange(sliding.localPosition.y, RackModel.SlideBottom.y, lastHeight - 0.001f);
                lastHeight = sliding.localPosition.y;
            }
            Assert.Equal(slides, played);
        }

        // Job 7: unload.
        [Fact]
        public void AfterUnloadAChangedCostLeavesTheRecipe()
        {
            AutoKilnPlugin plugin = StartGame();
            // Destroying the manager object unloads the plug-in and clears Instance. A cost
            // changed after that no longer reaches the recipe.
            Object.DestroyImmediate(manager);
            Assert.Null(AutoKilnPlugin.Instance);
            plugin.CopperCost.Value = 9;
            Assert.Contains("Copper 5", Recipe);
        }

        [Fact]
        public void AfterUnloadNothingIsRegistered()
        {
            StartPlugin();
            // When the plug-in unloads before the prefabs are announced, no Hammer piece is
            // registered.
            Object.DestroyImmediate(manager);
            VanillaPrefabs.Load();
            PrefabManager.AnnounceVanillaPrefabs();
            Assert.Empty(Hammer);
        }
    }
}
