/*
 * Tests co-op against a real HTTP server, CoopServer, built afresh for each test. xUnit makes a
 * new instance of the class for every test. The constructor starts the server on a free loopback
 * port and stores its actual URL and a player name in PlayerPrefs for the game's client to use.
 * Dispose cuts the co-op session first, then tears down the base, and stops the server last.
 * Server replies arrive in real time on other threads, so the tests poll with Until or Shows
 * rather than counting frames. Those two helpers run frames until the expected text appears, and
 * fail after ten seconds with the screen in the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using QuataZo.World;
using UnityEngine;
using Xunit;

namespace QuataZo.Tests
{
    /// <summary>Co-op through the game's own client, against the co-op server stand-in on a free loopback port.</summary>
    public class CoopTests : GameTest
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port; the port actually bound is read
        /// from _server.Urls once the server has started.
        /// </summary>
        readonly WebApplication _server = CoopServer.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
        readonly string _url;

        public CoopTests()
        {
            // A constructor can't be async, so startup is waited on synchronously.
            _server.StartAsync().GetAwaiter().GetResult();
            _url = _server.Urls.First();
            // The client takes its server address and player name from these keys; "Tamsin" is the
            // name the lobby and the feedback line later show.
            PlayerPrefs.SetString("coop_url", _url);
            PlayerPrefs.SetString("coop_name", "Tamsin");
            Party.Hero.Stats.attack = 400;                        // one blow fells any foe; the hello carries it
        }

        public override void Dispose()
        {
            // The session is cut while the server still runs, and the server is stopped only after
            // the game's own teardown.
            CoopSession.Instance.Disconnect();
            base.Dispose();
            _server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_server).Dispose();
        }

        [Fact]
        public void ASavedHeroIsListedOnTheLeaderboard()
        {
            Play("Town");
            Party.Gold = 345;
            Press("escape");
            Click("Save Game");
            // Saving also syncs with the server, and the leaderboard is opened only once the
            // client reports the sync done.
            Until(() => CoopClient.Instance.Status == "synced ✓");
            Click("Leaderboard");
            Shows("Tamsin  (you)");
            Assert.Contains("345g", Host.Screen());
        }

        [Fact]
        public void APartyOfOneFightsASharedBossAndTakesItsShare()
        {
            Play("Town");
            Shows("Welcome to the realm of Oathstone");
            Press("escape");
            Click("Co-op Lobby & Party");
            Click("Form a Party");
            // ♛ marks Tamsin as the party's leader, who alone forms the party here.
            Shows("Tamsin  (you)  ♛");
            Click("Mark Ready");
            Shows("✔ Ready");
            Click("Start Boss Fight");
            Shows("YOUR TURN");
            Click("Attack");
            Shows("V I C T O R Y");
            Host.Frame();                                         // the game takes its share the frame after
            Assert.Contains("Your share:  +35 XP   +28g", Host.Screen());
            // Traced from a level 1 hero with no gold: the share's 28g is all the gold held, and
            // its 35 XP lifts the hero to level 2 with 15 XP left over.
            Assert.Equal((28, 2, 15), (Party.Gold, Party.Hero.Level, Party.Hero.XP));
            Click("Leave the battle");
            Assert.False(CoopSession.Instance.HasBattle);
            Assert.Equal(28, Party.Gold);                         // paid once
        }

        [Fact]
        public void ADungeonGateLeadsThePartyThroughFourRoomsToItsEnd()
        {
            Painted(_ => Put<DungeonGate>(0f, 0f).dungeonIndex = 1, floor: false);
            Play("Town");
            // The gate is used only once the session is online, since the dungeon runs on the
            // server.
            Until(() => CoopSession.Instance.State == CoopSession.Conn.Online);
            Press("e");
            // With the constructor's 400 attack, one Attack clears each room; the header counts
            // rooms 1 to 4 of 4.
            for (int room = 1; room <= 4; room++)
            {
                Shows("The Emberdeep Mine  " + room + "/4");
                Shows("YOUR TURN");
                Click("Attack");
            }
            Shows("V I C T O R Y");
            Host.Frame();
            Assert.Contains("Ironscale", Host.Screen());          // the warden of the last room
            Assert.Contains("Your share:  +133 XP   +107g", Host.Screen());
            Assert.Equal(107, Party.Gold);
        }

        [Fact]
        public async Task ARiftVictoryWoundsTheWorldBossAndItsSpoilsPayOnce()
        {
            Painted(_ => Put<ServicePoint>(0f, 0f).kind = ServiceKind.Rift, floor: false);
            // Brann's 19900 damage is posted straight to the server before the game starts, so the
            // hero's 100 in the Rift is enough to fell the boss.
            using (var http = new HttpClient())                   // another hero has bled the beast nearly dry
                (await http.PostAsync(_url + "/worldboss/hit", new StringContent("{\"id\":\"brann\",\"name\":\"Brann\",\"dmg\":19900}"))).EnsureSuccessStatusCode();
            Play("Town");
            Press("e");
            // Brann's hit is the one counted here; the player's own hero has not yet fought.
            Shows("1 hero have drawn blood");
            Click("Enter the Rift");
            Fight("Attack");
            Shows("HAS FALLEN TO THE REALM");
            Press("e");
            Shows("Your damage so far:  100");
            // Gold is read just before the claim, so only the spoils count toward the asserted
            // difference.
            int gold = Party.Gold;
            Click("Claim your share of the spoils");
            Shows("Your spoils are claimed");
            Assert.Equal(gold + 102, Party.Gold);                 // 100 a generation + a gold for 40 wounds
        }

        [Fact]
        public void ACrashIsFiledAsFeedback()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the server's feedback line can be searched; the old
            // writer is restored in finally.
            Console.SetOut(log);                                  // the server prints each note it keeps
            // Reads are locked because server threads may be writing to the console at the same
            // moment.
            string Printed() { lock (Console.Out) return log.ToString(); }   // written from the server's threads too
            try
            {
                // Every scene this test loads gets a Faulty object, whose Start throws.
                SceneExtras = scene => new GameObject("Faulty").AddComponent<Faulty>();
                Play("Town");
                Until(() => Printed().Contains("[feedback]"));
                // The filed note carries the player's name, level, scene and game version together
                // with the exception's type and message.
                Assert.Matches(@"\[feedback\] Tamsin \(\w+, Lv 1, Town, v1\.0\): \[auto-crash\] InvalidOperationException: the well ran dry", Printed());
            }
            finally { Console.SetOut(console); }
        }

        class Faulty : MonoBehaviour
        {
            /// <summary>
            /// This throws the first time the component's Start runs, which is the crash that gets
            /// reported.
            /// </summary>
            void Start() => throw new InvalidOperationException("the well ran dry");
        }

        /// <summary>Runs frames until the condition holds (replies come back in real time), ten seconds at most.</summary>
        static void Until(Func<bool> done)
        {
            // Time is measured on a real-time stopwatch, not game time, and there is a 10 ms sleep
            // between frames so server threads can answer.
            for (var t = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
            {
                // On timeout the assertion message includes the whole screen, to show what was
                // drawn instead.
                Assert.True(t.Elapsed.TotalSeconds < 10, "timed out; the screen:\n" + Host.Screen());
                Host.Frame();
            }
        }

        /// <summary>
        /// Shows returns as soon as the text is anywhere on the screen, at the earliest frame that
        /// draws it.
        /// </summary>
        static void Shows(string text) => Until(() => Host.Screen().Contains(text));
    }
}
