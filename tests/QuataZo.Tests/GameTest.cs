using System;
using System.IO;
using QuataZo.Combat;
using QuataZo.World;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>
    /// Base of the tests that run the game: a fresh engine stand-in, a save folder of its own,
    /// co-op pointed at nothing (offline), and the example host's scene loader.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>Places a test's own scene objects after the scene's are made (scene name given).</summary>
        protected Action<string> SceneExtras;

        protected GameTest()
        {
            Host.Reset();
            // Each test gets a new temporary folder, so saves never carry over between tests.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Directory.CreateTempSubdirectory("quatazo").FullName);
            // An empty co-op URL keeps co-op offline.
            PlayerPrefs.SetString("coop_url", "");
            PlayerPrefs.SetInt("tips_seen", 1);
            PlayerPrefs.SetInt("tip_quests", 1);
            Host.SceneLoader = scene =>
            {
                if (scene == "Title") new GameObject("Title").AddComponent<TitleMenu>();
                else if (scene == "BattleTest") new GameObject("BattleTest").AddComponent<BattleTest>();
                else new GameObject("GameManager").AddComponent<GameManager>();
                // The extras run after the scene's own object is made, so they can find its
                // GameManager.
                SceneExtras?.Invoke(scene);
            };
        }

        public virtual void Dispose() => Host.Reset();

        /// <summary>Loads a scene and runs its first frames; returns its GameManager (null on the title).</summary>
        protected static GameManager Play(string scene = "Town")
        {
            Host.Boot(scene);
            // 0.2 s of frames lets the scene finish starting before the test reads it.
            Host.Run(0.2f);
            return UnityEngine.Object.FindFirstObjectByType<GameManager>();
        }

        protected static PlayerParty Party => GameSession.Instance.Party;

        /// <summary>Clicks the first button holding that text, and runs the frame that answers it.</summary>
        protected static void Click(string text)
        {
            // The screen dump in the message shows what was there when the button was missing.
            if (!Host.Click(text)) throw new InvalidOperationException("no button \"" + text + "\" on screen:\n" + Host.Screen());
            // Two frames: one takes the click and one draws the answer.
            Host.Frame();
            Host.Frame();
        }

        /// <summary>Presses a key for a frame, and runs the frame after it.</summary>
        protected static void Press(string key)
        {
            Host.Press(key);
            // Two frames: one takes the key and one draws the answer.
            Host.Frame();
            Host.Frame();
        }

        /// <summary>A blank tile.</summary>
        protected static Tile New() => ScriptableObject.CreateInstance<Tile>();

        /// <summary>Painted scenes: Ground cells x -10..9, y -6..5 (the hero starts at 0.5,0.5)
        /// over an empty Solid layer (with no floor, no grid: all is walkable), then the scene's own objects.</summary>
        protected void Painted(Action<string> props, bool floor = true)
        {
            var tile = New();
            SceneExtras = scene =>
            {
                // This needs the GameManager the loader adds first, so it works on every scene but
                // Title and BattleTest.
                UnityEngine.Object.FindFirstObjectByType<GameManager>().usePaintedWorld = true;
                if (floor)
                {
                    var grid = new GameObject("Grid").AddComponent<Grid>();
                    var ground = Layer(grid, "Ground");
                    // 20×12 cells, x -10..9 and y -6..5.
                    for (int x = -10; x < 10; x++)
                        for (int y = -6; y < 6; y++)
                            ground.SetTile(new Vector3Int(x, y, 0), tile);
                    Layer(grid, "Solid");
                }
                props?.Invoke(scene);
            };
        }

        /// <summary>The painted Field with a giant rat's marker three cells right of the hero;
        /// `marker` changes the marker, or places the scene's other objects beside it.</summary>
        protected void PlayPainted(Action<EnemySpawn> marker = null)
        {
            Painted(_ =>
            {
                var spawn = Put<EnemySpawn>(3.5f, 0.5f);
                spawn.kind = EnemyKind.Rat;
                // A radius of 0 keeps the rat on its marker, right in the hero's path.
                spawn.wanderRadius = 0f;
                marker?.Invoke(spawn);
            });
            Play("Field");
        }

        /// <summary>A named tilemap layer under the grid.</summary>
        protected static Tilemap Layer(Grid grid, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(grid.transform);
            go.AddComponent<TilemapRenderer>();
            return go.AddComponent<Tilemap>();
        }

        /// <summary>A scene object of its own with that component, at x,y.</summary>
        protected static T Put<T>(float x, float y) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = new Vector3(x, y, 0f);
            return go.AddComponent<T>();
        }

        /// <summary>Walks right until the foe's battle screen is up, and lets it settle a second.</summary>
        protected static void WalkIntoFoe()
        {
            Host.Hold("d", true);
            // At most 60 frames, stopping as soon as the battle screen is up.
            for (int i = 0; i < 60 && !Host.Screen().Contains("Attack"); i++) Host.Frame();
            Host.Hold("d", false);
            Host.Run(1f);
            Assert.Contains(Host.Drawn, d => d.Kind == "button" && d.Text.Contains("Attack"));
        }

        /// <summary>Takes the same action every turn until the battle is over, then Continue.</summary>
        protected static void Fight(string action)
        {
            // At most 30 turns, and the loop ends on the click that lands on Continue.
            for (int i = 0; i < 30 && !Host.Click("Continue"); i++)
            {
                Host.Click(action);
                Host.Run(1f);
            }
            Host.Run(2 * Host.FrameSeconds);                      // the click lands, then the field is drawn again
            Assert.DoesNotContain("Continue", Host.Screen());
        }
    }
}
