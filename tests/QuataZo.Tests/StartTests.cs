/*
 * Drives the title menu through clicks on its drawn buttons. It starts a New Game on an empty
 * profile slot, then saves and uses Continue to restore it. It also checks that Continue falls
 * back to the backup when the slot's save file cannot be parsed. Buttons are found by label and
 * position because every profile row draws the same labels.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>The title menu: a profile's New Game and Continue, and a corrupt save's backup.</summary>
    public class StartTests : GameTest
    {
        /// <summary>Clicks a profile's button on the title menu (the rows repeat their labels).</summary>
        static void ClickSlot(int slot, string text)
        {
            // Matches run in drawn order, so slot 2 picks the second button with this label;
            // ElementAt throws when fewer rows are drawn.
            var button = Host.Drawn.Where(d => d.Kind == "button" && d.Text == text).ElementAt(slot - 1);
            Assert.True(Host.ClickAt(button.Rect.center.x, button.Rect.center.y));
            // Half a second lets the chosen scene load before the caller checks it.
            Host.Run(0.5f);
        }

        [Fact]
        public void NewGameOnASlotReachesTownAndContinueRestoresIt()
        {
            Play("Title");
            // A slot with no save is listed as empty.
            Assert.Contains("Profile 2   ·   empty", Host.Screen());
            ClickSlot(2, "New Game");
            Assert.Equal("Town", SceneManager.GetActiveScene().name);
            Assert.Equal(2, SaveSystem.Slot);
            Assert.Contains("Level 1", Host.Screen());
            Assert.Contains("HP   40 / 40", Host.Screen());

            Party.Gold = 321;
            Party.Hero.Level = 4;
            GameSession.Instance.SaveGame();
            // Gold is zeroed in memory after saving, so the 321 on the title row and after
            // Continue can only come from the file.
            Party.Gold = 0;
            SceneManager.LoadScene("Title");
            Host.Run(0.1f);
            Assert.Contains("Profile 2   ·   Lv 4   ·   321g", Host.Screen());
            ClickSlot(2, "Continue");
            Assert.Equal("Town", SceneManager.GetActiveScene().name);
            Assert.Equal(321, Party.Gold);
            Assert.Contains("Level 4", Host.Screen());

            SceneManager.LoadScene("Mirefen");                      // a road this hero walked
            Host.Run(0.1f);
            SceneManager.LoadScene("Title");
            Host.Run(0.1f);
            ClickSlot(1, "New Game");
            // New Game on another slot starts with no visited scenes, so the road walked on slot 2
            // does not carry over.
            Assert.DoesNotContain("Mirefen", GameSession.Instance.VisitedScenes);
        }

        [Fact]
        public void ACorruptSaveLoadsFromItsBackup()
        {
            SaveSystem.Slot = 3;
            Party.Gold = 77;
            GameSession.Instance.SaveGame();
            GameSession.Instance.SaveGame();          // the first save is now the .bak
            string file = Path.Combine(Application.persistentDataPath, "quatazo_save3.json");
            // Text that cannot be parsed replaces slot 3's main file, so Continue must read the
            // .bak left by the second save.
            File.WriteAllText(file, "{ not json");
            Party.Gold = 0;
            Play("Title");
            ClickSlot(3, "Continue");
            Assert.Equal(77, Party.Gold);
        }
    }
}
