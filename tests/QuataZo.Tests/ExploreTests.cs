/*
 * Tests getting about the world through the game as played. Each test names or paints a scene,
 * places world objects with Put, presses field keys or clicks labels through Host, and checks the
 * screen text, the hero's position, the active scene, party counts or the save file. Tests that
 * change shared statics (Host.FrameSeconds, AmbientLife.PhaseOffset,
 * Application.logMessageReceived) put them back in finally blocks. The last test builds the map
 * painter by hand on a fresh Grid and checks its tile layers and foe spawns cell by cell.
 */
using System.Collections.Generic;
using System.Linq;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using Xunit;
using Object = UnityEngine.Object;

namespace QuataZo.Tests
{
    /// <summary>Getting about the world: nodes, doors, portals and signs, the field keys,
    /// the pause menu and its settings, the autosave, the epilogue, the weather and the map painter.</summary>
    public class ExploreTests : GameTest
    {
        [Fact]
        public void ANodeYieldsUntilMinedOutRespawnsAndWaitsForItsLevel()
        {
            ResourceNode node = null;
            Painted(_ =>
            {
                node = Put<ResourceNode>(0.5f, 0.5f);
                // Equal bounds make every mining give exactly 2 ore, so the counts below are
                // exact.
                node.minYield = node.maxYield = 2;
                node.requiredLevel = 3;
                // The node shows being mined out by switching this renderer off, which the test
                // reads.
                node.gameObject.AddComponent<SpriteRenderer>();
            });
            Play("Field");
            // Level 3 is above the starting hero's level, so the prompt names the requirement and
            // the E press below yields nothing.
            Assert.Contains("Iron Ore — needs Level 3", Host.Screen());
            Press("e");
            Assert.Equal(0, Party.MaterialCount("Iron Ore"));

            Party.Hero.Level = 3;
            // Presses give 2, 4, then 6 ore; after the third the node is mined out.
            for (int i = 1; i <= 3; i++)
            {
                Press("e");
                Assert.Equal(2 * i, Party.MaterialCount("Iron Ore"));
            }
            Assert.Contains("+2 Iron Ore", Host.Screen());
            Assert.False(node.GetComponent<SpriteRenderer>().enabled);      // mined out
            Assert.DoesNotContain("Mine Iron Ore", Host.Screen());
            // A fourth press on the mined-out node leaves the count at 6.
            Press("e");
            Assert.Equal(6, Party.MaterialCount("Iron Ore"));

            // After exactly respawnSeconds the node is back, and the next press brings the count
            // to 8.
            Host.Run(node.respawnSeconds);
            Assert.True(node.GetComponent<SpriteRenderer>().enabled);
            Assert.Contains("Press E — Mine Iron Ore", Host.Screen());
            Press("e");
            Assert.Equal(8, Party.MaterialCount("Iron Ore"));
        }

        [Fact]
        public void ADoorWarpsToItsSpawnPointAndASealedOneOpensWhenItsGateFalls()
        {
            Painted(_ =>
            {
                // This door sits at (0.5, 0.5), where E reaches it at once; the return door at
                // (-7.5, -4) is half a cell above the In_Smithy spawn.
                var door = Put<DoorWarp>(0.5f, 0.5f);
                door.targetSpawnId = "In_Smithy";
                door.prompt = "Enter the Smithy";
                Put<SpawnPoint>(-7.5f, -4.5f).Id = "In_Smithy";
                var back = Put<DoorWarp>(-7.5f, -4f);
                back.targetSpawnId = "Out_Smithy";
                back.prompt = "Leave";
                // The return door stays sealed until "test_vault" is among the defeated gates.
                back.requiresGate = "test_vault";
                Put<SpawnPoint>(6.5f, 0.5f).Id = "Out_Smithy";
            });
            Play("Field");
            Assert.Contains("Press E — Enter the Smithy", Host.Screen());
            Press("e");
            // A warp puts the hero exactly on the target spawn point.
            Assert.Equal(new Vector3(-7.5f, -4.5f, 0f), Hero.position);

            Host.Run(0.5f);                                                  // past the grace on arrival
            Assert.Contains("Sealed — the way opens", Host.Screen());
            Press("e");
            // Pressing E on a sealed door leaves the hero where it stood.
            Assert.Equal(new Vector3(-7.5f, -4.5f, 0f), Hero.position);

            // Adding the gate's id unseals the door; one frame is enough for the prompt to change.
            GameSession.Instance.DefeatedGates.Add("test_vault");
            Host.Frame();
            Assert.Contains("Press E — Leave", Host.Screen());
            Press("e");
            Assert.Equal(new Vector3(6.5f, 0.5f, 0f), Hero.position);
        }

        [Fact]
        public void WalkingIntoAScenePortalLoadsItsSceneAtItsSpawn()
        {
            Painted(scene =>
            {
                // The paint callback runs for each scene loaded: Field gets the portal three cells
                // east of the hero, and the other scene gets the spawn points.
                if (scene == "Field")
                {
                    var p = Put<ScenePortal>(3.5f, 0.5f);
                    p.TargetScene = "Sunmeadow";
                    p.TargetSpawnId = "FromField";
                }
                else
                {
                    Put<SpawnPoint>(0.5f, 0.5f).Id = "Start";
                    Put<SpawnPoint>(-6.5f, 2.5f).Id = "FromField";
                }
            });
            Play("Field");
            // Holding D walks east for up to 90 frames, stopping as soon as the active scene
            // changes.
            Host.Hold("d", true);
            for (int i = 0; i < 90 && SceneManager.GetActiveScene().name == "Field"; i++) Host.Frame();
            Host.Hold("d", false);
            Host.Frame();
            Assert.Equal("Sunmeadow", SceneManager.GetActiveScene().name);
            Assert.Equal(new Vector3(-6.5f, 2.5f, 0f), Hero.position);
            Assert.Contains("Sunmeadow", GameSession.Instance.VisitedScenes);
        }

        [Fact]
        public void ASignPostSpeaksItsLinesUntilClosed()
        {
            Painted(_ =>
            {
                var s = Put<SignPost>(0.5f, 0.5f);
                s.speaker = "Old Maren";
                s.text = "The ford floods at dusk.";
            });
            Play("Field");
            Assert.Contains("Press E — Talk", Host.Screen());
            Press("e");
            // Host.Screen lists each drawn item as its kind followed by its text.
            Assert.Contains("label Old Maren", Host.Screen());
            Assert.Contains("label The ford floods at dusk.", Host.Screen());
            Press("e");
            Assert.DoesNotContain("The ford floods", Host.Screen());
        }

        [Fact]
        public void HDrinksTheBestPotionForTheWound()
        {
            Play();
            var hero = Party.Hero;
            hero.Stats.maxHP = hero.HP = 100;
            Party.Potions = Party.GreaterPotions = 1;
            Press("h");
            Assert.Contains("Already at full health.", Host.Screen());

            // Traced: at 30 of 100 HP, H picks the greater potion and heals to 90, leaving the
            // plain potion unused.
            hero.HP = 30;                                                    // a deep wound: the greater one
            Press("h");
            Assert.Equal((90, 0, 1), (hero.HP, Party.GreaterPotions, Party.Potions));
            // At 90 HP the plain potion is chosen; its 25 HP is capped at the 100 maximum.
            Press("h");                                                      // a scratch: the plain one
            Assert.Equal((100, 0), (hero.HP, Party.Potions));
            hero.HP = 50;
            Press("h");
            // With both potions used, H refuses and health stays at 50.
            Assert.Contains("No healing potions!", Host.Screen());
            Assert.Equal(50, hero.HP);
        }

        [Fact]
        public void TSpendsAScrollOfPassageToGoToTown()
        {
            Play("Field");
            Press("t");
            Assert.Contains("No Scrolls of Passage", Host.Screen());
            // With 2 scrolls the trip to Town costs one; pressing T in Town refuses without
            // spending the other.
            Party.PassageScrolls = 2;
            Press("t");
            Host.Run(1f);
            Assert.Equal("Town", SceneManager.GetActiveScene().name);
            Assert.Equal(1, Party.PassageScrolls);
            Press("t");
            Assert.Contains("You are already in Town", Host.Screen());
            Assert.Equal(1, Party.PassageScrolls);
        }

        [Fact]
        public void NTogglesTheMinimapAndTheNextSceneRemembers()
        {
            Painted(null);
            Play("Field");
            Press("n");
            Assert.Contains("Minimap off (N to restore)", Host.Screen());
            // Loading the scene again keeps the minimap off, so this second N turns it back on.
            Play("Field");
            Press("n");
            Assert.Contains("Minimap on", Host.Screen());
        }

        [Fact]
        public void MOpensTheWorldMapAndAVisitedRegionIsAClickAway()
        {
            Play();
            Press("m");
            Assert.Contains("◈ you are here", Host.Screen());
            // The second M closes the map and the third opens it again for the clicks below.
            Press("m");
            Assert.DoesNotContain("W O R L D   M A P", Host.Screen());
            Press("m");
            // ClickOn returns false when nothing clickable lies under the label of a region not
            // yet explored.
            Assert.False(ClickOn("◆ THE ASHFALL"));                          // unexplored
            Assert.True(ClickOn("◆ CENTRAL VALLEY"));
            Host.Run(1f);
            Assert.Equal("NewWorld", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void FDropsARallyPingAndCThenADigitShowsAnEmoteOffline()
        {
            Play();
            Press("f");
            Assert.Contains("Rally ping dropped", Host.Screen());
            // The ping is recorded for Town even with no server to send it to.
            Assert.True(CoopSession.Instance.PingActive("Town"));
            Assert.Contains("label ➤ " + CoopClient.Instance.PlayerName, Host.Screen());
            Press("c");
            Assert.Contains("QUICK CHAT", Host.Screen());
            // Key 3 picks the third quick-chat line, closes the panel and shows the line as a
            // bubble.
            Press("digit3");
            Assert.DoesNotContain("QUICK CHAT", Host.Screen());
            Assert.Contains("label ★  Help!", Host.Screen());               // the bubble over the hero
        }

        [Fact]
        public void ThePauseMenuSavesAndSaveAndQuitSavesThenQuits()
        {
            Play();
            Press("escape");
            Assert.Contains("P A U S E D", Host.Screen());
            Party.Gold = 321;
            // Each save is read back from disk, so the second gold value proves Save & Quit wrote
            // before it asked to quit.
            Click("Save Game");
            Assert.Equal(321, SaveSystem.Load().gold);
            Party.Gold = 654;
            Click("Save & Quit to Desktop");
            Assert.Equal(654, SaveSystem.Load().gold);
            Assert.True(Host.QuitRequested);
        }

        [Fact]
        public void SettingsTakeHoldAndAreRemembered()
        {
            Play();
            Press("escape");
            Click("Settings");
            // Sliders 1 to 3 are set to 0.3, 0.6 and 0.9, with a frame after each so the game
            // picks up the value; they become music, effects and menu size.
            for (int n = 1; n <= 3; n++) { Host.Slide(n, n * 0.3f); Host.Frame(); }
            Host.Frame();
            Assert.Equal((0.3f, 0.6f), (AudioManager.Instance.musicVolume, PlayerPrefs.GetFloat("sfx_volume", 0f)));
            Assert.Equal(0.9f, GameManager.UiScale, 3);
            Assert.Contains("Menu Size    90%", Host.Screen());
            Click("Auto");
            Assert.Contains("Menu Size    Auto", Host.Screen());

            Click("switch to Windowed");
            Click("Resolution:");
            Click("Resolution:");
            // Each toggle's label names its current state, so clicking "VSync ON" switches it off
            // (vSyncCount 0).
            Click("VSync ON");
            Assert.Equal((false, 1600, 900, 0), (Screen.fullScreen, Screen.width, Screen.height, QualitySettings.vSyncCount));
            // Clicking the two OFF labels switches Always Run and Swift Combat on.
            Click("Always Run  OFF");
            Click("Swift Combat  OFF");
            Assert.True(Overworld.AlwaysRun && BattleSystem.Swift);

            // Field 1 takes the co-op name and field 2 the server address; a frame after each lets
            // the game store it.
            Host.Type(1, "Brynn");
            Host.Frame();
            Host.Type(2, "http://127.0.0.1:9");
            Host.Frame();
            Assert.Equal("Brynn", PlayerPrefs.GetString("coop_name", ""));
            Assert.Equal("http://127.0.0.1:9", CoopClient.Instance.ServerUrl);
            // Escape leaves Settings for the pause menu rather than closing it.
            Press("escape");
            Assert.Contains("P A U S E D", Host.Screen());
        }

        [Fact]
        public void TheRollingAutosaveWaitsOutAnOpenMenu()
        {
            Play();
            Party.Gold = 77;
            // At half a second a frame, 170 seconds take 340 frames instead of 5100.
            Host.FrameSeconds = 0.5f;                                        // minutes pass in fewer frames
            try
            {
                // No autosave is due within the first 170 seconds.
                Host.Run(170f);
                Assert.False(SaveSystem.HasSave());
                Press("escape");
                // By 185 seconds a save is due, but none is written while the pause menu is open.
                Host.Run(15f);                                               // due, but the pause menu is up
                Assert.False(SaveSystem.HasSave());
                Press("escape");
            }
            finally { Host.FrameSeconds = 1f / 30f; }
            // Closing the menu lets the waiting autosave run, with the gold set at the start.
            Assert.Equal(77, SaveSystem.Load().gold);
            Assert.Contains("✓ autosaved", Host.Screen());
        }

        [Fact]
        public void TheEpilogueComesOnceTheFiveGatesHaveFallen()
        {
            Play();
            var gates = GameSession.Instance.DefeatedGates;
            // Four of the five seals fall with no epilogue; the fifth, added below, brings it on.
            foreach (var g in new[] { "overworld_river_pass", "cave_deep_vault", "overworld_frost_pass", "sunscour_tomb" }) gates.Add(g);
            Host.Frame();
            Assert.DoesNotContain("M E N D E D", Host.Screen());
            gates.Add("frostreach_ruin");
            Host.Run(0.2f);
            Assert.Contains("T H E   W O R D   I S   M E N D E D", Host.Screen());
            Assert.Contains("5 seals broken", Host.Screen());
            // Continue closes the epilogue and leaves the "All gates open" note in its place.
            Click("Continue");
            Host.Run(0.2f);
            Assert.DoesNotContain("M E N D E D", Host.Screen());
            Assert.Contains("All gates open", Host.Screen());
        }

        [Fact]
        public void TheObjectivesCardOpensTheQuestLog()
        {
            Play();
            // The card shows the hero's level against the target, 1 of 6 at the start.
            Assert.Contains("Reach Level 6   (1/6)", Host.Screen());
            Assert.True(ClickOn("◈  OBJECTIVES"));
            Host.Run(0.2f);
            Assert.Contains("Q U E S T   L O G", Host.Screen());
        }

        [Fact]
        public void ADesertBlowsTumbleweedsAndTheAmbienceSetsUpClean()
        {
            var errors = new List<string>();
            // Only errors and exceptions are kept, so the assertion on an empty list allows
            // ordinary log lines.
            Application.LogCallback log = (msg, _, type) => { if (type == LogType.Exception || type == LogType.Error) errors.Add(msg); };
            Application.logMessageReceived += log;
            try
            {
                Painted(scene =>
                {
                    if (scene != "Sunscour") return;
                    var w = new GameObject("Weather").AddComponent<WeatherController>();
                    w.biome = Biome.Desert;
                    // Short weather spells make the desert change weather often enough to blow
                    // debris within the frame limit.
                    w.minDuration = 0.5f; w.maxDuration = 1f;
                });
                Play("Sunscour");
                bool blew = false;
                // Up to 900 frames, 30 seconds at the default frame length, for a WindDebris to
                // appear.
                for (int i = 0; i < 900 && !blew; i++) { Host.Frame(); blew = Object.FindFirstObjectByType<WindDebris>() != null; }
                Assert.True(blew);
                Play("CryptDepths");
                Host.Run(2f);
                Assert.NotNull(Object.FindFirstObjectByType<AmbientLife>());
                Assert.DoesNotContain("failed to load", Host.Screen());
                Assert.Empty(errors);

                // The offset cancels the time already passed, which places the day's phase at
                // 0.8199, near its wrap.
                AmbientLife.PhaseOffset = 0.8199f - Time.unscaledTime / AmbientLife.DayLengthSec;   // dawn, as the day wraps
                float dawn = AmbientLife.NightAmount;
                // A phase step of 0.002 must move NightAmount by less than 0.05, so the night
                // curve has no jump at dawn.
                AmbientLife.PhaseOffset += 0.002f;
                Assert.True(Mathf.Abs(AmbientLife.NightAmount - dawn) < 0.05f);
            }
            finally { Application.logMessageReceived -= log; AmbientLife.PhaseOffset = 0f; }
        }

        [Fact]
        public void ThePainterPaintsAMapWithFoesAndClearAreaEmptiesIt()
        {
            // Six distinct tiles let each layer's contents be told apart by reference.
            Tile grass = New(), water = New(), dirt = New(), wall = New(), trunk = New(), crown = New();
            var grid = new GameObject("Grid").AddComponent<Grid>();
            var gen = new GameObject("Painter").AddComponent<OverworldGenerator>();
            gen.ground = Layer(grid, "Ground"); gen.overlay = Layer(grid, "Overlay");
            gen.objects = Layer(grid, "Objects"); gen.solid = Layer(grid, "Solid");
            gen.grassTile = grass; gen.waterTile = water; gen.dirtTile = dirt; gen.borderTile = wall;
            // With no dirt patches, the only dirt left on the map is the path checked below.
            gen.dirtPatches = 0f;
            // A 40 by 30 map covers cells x −20 to 19 and y −15 to 14, which is the cell range
            // built below.
            gen.width = 40; gen.height = 30;
            var tree = ScriptableObject.CreateInstance<Stamp>();
            tree.size = new Vector2Int(1, 2);
            tree.cells.Add(new Stamp.Cell { layer = Stamp.Layer.Objects, tile = trunk });
            tree.cells.Add(new Stamp.Cell { offset = new Vector3Int(0, 1, 0), layer = Stamp.Layer.Objects, tile = crown });
            gen.scatterStamps = new[] { new OverworldGenerator.StampScatter { stamp = tree, density = 0.02f } };
            gen.scatterEnemies = new[] { new OverworldGenerator.EnemyScatter { kind = EnemyKind.Wolf, count = 4 } };
            gen.Generate();

            var cells = (from x in Enumerable.Range(-20, 40) from y in Enumerable.Range(-15, 30) select new Vector3Int(x, y, 0)).ToList();
            Assert.All(cells, c => Assert.True(gen.ground.HasTile(c)));
            // The border is three cells deep: x −20 to −18 and 17 to 19, and y −15 to −13 and 12
            // to 14.
            Assert.All(cells.Where(c => c.x < -17 || c.x > 16 || c.y < -12 || c.y > 11),
                c => Assert.True(gen.overlay.GetTile(c) == wall && gen.solid.HasTile(c)));    // a three-cell wall
            // Cells with no overlay tile are the map's interior, inside the border.
            var inner = cells.Where(c => gen.overlay.GetTile(c) == null).ToList();
            Assert.Contains(inner, c => gen.ground.GetTile(c) == water && gen.solid.HasTile(c));
            // More than 17 distinct columns of dirt show that the path crosses the map rather than
            // lying in one spot.
            Assert.True(inner.Where(c => gen.ground.GetTile(c) == dirt).Select(c => c.x).Distinct().Count() > 17);   // the path runs across
            // The tree stamp puts a trunk with its crown directly above it, and the trunk's cell
            // is solid.
            Assert.Contains(inner, c => gen.objects.GetTile(c) == trunk && gen.objects.GetTile(c + new Vector3Int(0, 1, 0)) == crown && gen.solid.HasTile(c));
            var foes = Object.FindObjectsByType<EnemySpawn>(FindObjectsSortMode.None);
            Assert.Equal(4, foes.Length);
            Assert.All(foes, f =>
            {
                var c = gen.ground.WorldToCell(f.transform.position);
                // Each wolf spawn stands on plain grass in a cell that isn't solid, with a wander
                // radius of 2.5.
                Assert.True(f.kind == EnemyKind.Wolf && f.wanderRadius == 2.5f && gen.ground.GetTile(c) == grass && !gen.solid.HasTile(c));
            });

            gen.ClearArea();
            // Object.Destroy takes effect only at the end of a frame, so a frame must pass before
            // the spawns are gone.
            Host.Frame();
            Assert.All(new[] { gen.ground, gen.overlay, gen.objects, gen.solid }, t => Assert.DoesNotContain(cells, t.HasTile));
            Assert.Empty(Object.FindObjectsByType<EnemySpawn>(FindObjectsSortMode.None));

            // Host.EditMode is not set back afterwards.
            Host.EditMode = true;                                                    // painting again in the editor
            gen.Generate();
            gen.Generate();
            // Painting twice leaves 4 spawns, not 8, so each Generate removes the previous foes
            // before placing new ones.
            Assert.Equal(4, Object.FindObjectsByType<EnemySpawn>(FindObjectsSortMode.None).Length);
        }

        // ---- helpers ----

        static Transform Hero => GameObject.Find("Player").transform;

        /// <summary>Clicks whatever button lies under a drawn label.</summary>
        static bool ClickOn(string label)
        {
            // First throws when no drawn item has this exact text.
            var r = Host.Drawn.First(d => d.Text == label).Rect;
            // The click lands on the centre of the label's rectangle; false means no button lies
            // there.
            if (!Host.ClickAt(r.center.x, r.center.y)) return false;
            // A frame after a successful click lets the screen show its result.
            Host.Frame();
            return true;
        }
    }
}
