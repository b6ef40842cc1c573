using System;
using System.IO;
using QuataZo.Combat;
using UnityEngine;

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
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Directory.CreateTempSubdirectory("quatazo").FullName);
            PlayerPrefs.SetString("coop_url", "");
            PlayerPrefs.SetInt("tips_seen", 1);
            PlayerPrefs.SetInt("tip_quests", 1);
            Host.SceneLoader = scene =>
            {
                if (scene == "Title") new GameObject("Title").AddComponent<TitleMenu>();
                else if (scene == "BattleTest") new GameObject("BattleTest").AddComponent<BattleTest>();
                else new GameObject("GameManager").AddComponent<GameManager>();
                SceneExtras?.Invoke(scene);
            };
        }

        public virtual void Dispose() => Host.Reset();

        /// <summary>Loads a scene and runs its first frames; returns its GameManager (null on the title).</summary>
        protected static GameManager Play(string scene = "Town")
        {
            Host.Boot(scene);
            Host.Run(0.2f);
            return UnityEngine.Object.FindFirstObjectByType<GameManager>();
        }

        protected static PlayerParty Party => GameSession.Instance.Party;

        /// <summary>Clicks the first button holding that text, and runs the frame that answers it.</summary>
        protected static void Click(string text)
        {
            if (!Host.Click(text)) throw new InvalidOperationException("no button \"" + text + "\" on screen:\n" + Host.Screen());
            Host.Frame();
            Host.Frame();
        }

        /// <summary>Presses a key for a frame, and runs the frame after it.</summary>
        protected static void Press(string key)
        {
            Host.Press(key);
            Host.Frame();
            Host.Frame();
        }
    }
}
