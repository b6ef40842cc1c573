/*
 * Builds the IMGUI screens reached from the pause menu: the pause hub, settings, the companion
 * stable and the shared world boss rift. DrawPause switches the shared _menu value to another
 * screen and, for co-op screens, starts the server request in the same click so the data can
 * arrive while that screen is shown. The rift flow is split across three methods. DrawRift reads
 * the boss state fetched by CoopClient, StartRiftBattle suspends the field and starts a local
 * battle, and OnRiftBattleFinished reports the hit and restores the field, with _riftAvatarHP
 * carried between the last two. Stable edits save the game and rebuild the field follower through
 * SpawnPetFollower.
 */
using System;
using QuataZo.Combat;
using QuataZo.Data;
using QuataZo.World;
using UnityEngine;

namespace QuataZo
{
    /// <summary>Draws the HUD and menus with IMGUI.</summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Renders whichever boss state CoopClient last received; until a fetch succeeds Boss is
        /// null and only a waiting message plus the Leave button are drawn.
        /// </summary>
        private void DrawRift()
        {
            var b = CoopClient.Instance.Boss;
            GUILayout.BeginArea(BeginGuildPanel("✦   W O R L D   B O S S   ✦", 560f, 520f));
            if (b == null)
            {
                GUILayout.Space(20f);
                GUILayout.Label("Peering into the rift…  (needs the co-op server)", _invText);
            }
            else
            {
                GUILayout.Space(4f);
                GUILayout.Label($"{b.name}   ·   Generation {b.generation}", _invTitle);
                GUILayout.Space(6f);
                var hpr = GUILayoutUtility.GetRect(0f, 26f, GUILayout.ExpandWidth(true));
                // The fill is hp/maxHP with a guard against a zero maximum, so 7,500 of 10,000
                // fills three quarters of the bar; the percentage text uses the server's pct field
                // rather than this ratio.
                DrawBar(hpr, b.maxHP > 0 ? (float)b.hp / b.maxHP : 0f, new Color(0.7f, 0.15f, 0.5f), b.hp.ToString("n0") + " / " + b.maxHP.ToString("n0") + "   (" + b.pct.ToString("0.#") + "%)");
                GUILayout.Space(4f);
                // The plural is chosen from the contributor count, so 1 reads "hero" and 0 or 2
                // read "heroes".
                GUILayout.Label("The whole realm fights this one beast — every rift victory wounds it. " + b.contributors + " hero" + (b.contributors == 1 ? "" : "es") + " have drawn blood.", _invSmall);
                if (b.yourDamage > 0) GUILayout.Label("Your damage so far:  " + b.yourDamage.ToString("n0"), _invGold);
                GUILayout.Space(8f);
                if (b.top != null && b.top.Length > 0)
                {
                    GUILayout.Label("MIGHTIEST WOUNDS", _invHead);
                    for (int i = 0; i < b.top.Length; i++) GUILayout.Label((i + 1) + ".  " + b.top[i].name + "   —   " + b.top[i].dmg.ToString("n0"), _invText);
                }
                GUILayout.FlexibleSpace();
                // An undefeated boss offers a new battle; a defeated one switches the panel to the
                // spoils section instead.
                if (!b.defeated)
                {
                    GUILayout.Label("Enter the rift and defeat the boss's avatar — the damage you deal strikes the true beast, wherever you are.", _invText);
                    GUILayout.Space(4f);
                    if (GUILayout.Button("➤  Enter the Rift", _invBtn, GUILayout.Height(34f))) StartRiftBattle(b);
                }
                else
                {
                    GUILayout.Label($"★  {b.name} HAS FALLEN!  A greater terror stirs in ~{b.nextInHours:0.#}h…", _invGold);
                    GUILayout.Space(4f);
                    // The claim button appears only for a player who dealt damage and has not yet
                    // claimed; the other two branches just explain why there is nothing to claim.
                    if (b.yourDamage > 0 && !b.yourClaimed)
                    {
                        if (GUILayout.Button("★  Claim your share of the spoils", _invBtn, GUILayout.Height(34f)))
                            CoopClient.Instance.ClaimWorldBoss(c =>
                            {
                                // A null reply is treated as an unreachable server; a reply with
                                // ok unset shows its error text.
                                if (c != null && c.ok)
                                {
                                    // Rewards are applied locally and saved straight away, then
                                    // the boss is fetched again so the panel can pick up the
                                    // server's claimed flag.
                                    _party.Gold += c.gold;
                                    _party.Hero.GainXP(c.xp);
                                    AudioManager.Instance.PlaySfx("gold");
                                    Toast($"★ Spoils of {c.boss}:  +{c.gold}g  +{c.xp} XP!", 6f);
                                    GameSession.Instance.SaveGame();
                                    CoopClient.Instance.FetchWorldBoss();
                                }
                                else Toast("Claim failed: " + (c != null ? c.error : "server unreachable"), 4f);
                            });
                    }
                    else if (b.yourClaimed) GUILayout.Label("Your spoils are claimed. Rest, hero.", _invText);
                    else GUILayout.Label("You dealt no wounds to this one — next time, hero.", _invText);
                }
            }
            GUILayout.Space(6f);
            // Leave closes the menus entirely rather than returning to the pause hub.
            if (GUILayout.Button("Leave   (Esc)", _invBtn, GUILayout.Height(30f))) CloseMenu();
            GUILayout.EndArea();
        }

        private void StartRiftBattle(CoopClient.WorldBossState b)
        {
            int lv = Mathf.Max(3, _party.Hero.Level);
            var avatar = new Combatant(b.name + "'s Avatar",
                new Stats { maxHP = 40 + 14 * lv, maxMP = 0, attack = 6 + Mathf.RoundToInt(2.2f * lv), defense = 3 + Mathf.RoundToInt(1.1f * lv), magic = 0, speed = 7 },
                lv, 15 + 5 * lv, false) { GoldReward = 10 + 4 * lv };
            avatar.PortraitFrames = LpcArt.LoadRow("LPC/enemies/flying_dragon-1.1/PNG/191x161/flying_dragon-red-RGB", 2, 3, 4);
            avatar.PortraitFps = 6.7f;
            // When the animation row loads, its second frame doubles as the still portrait.
            avatar.Portrait = avatar.PortraitFrames != null ? avatar.PortraitFrames[1] : null;
            // The avatar's max HP is kept because OnRiftBattleFinished turns it into the damage
            // sent to the server.
            _riftAvatarHP = avatar.Stats.maxHP;
            // Closing the menu and disabling the overworld and every field enemy keeps them from
            // moving or starting other encounters while the battle runs; OnRiftBattleFinished
            // undoes each step.
            _menu = Menu.None;
            _encounterFlashUntil = Time.unscaledTime + 0.25f;
            _overworld.enabled = false;
            foreach (var f in _enemies) if (f != null) f.enabled = false;
            if (!string.IsNullOrEmpty(battleMusicTrack)) AudioManager.Instance.PlayMusic(battleMusicTrack);
            _battle.enabled = true;
            // The companion is attached before Begin so it takes part from the first turn.
            _battle.SetPet(Pets.BuildCompanion(_party));
            _battle.Begin(_party, avatar, OnRiftBattleFinished);
        }

        /// <summary>
        /// Runs as the battle's completion callback. The server is told about the hit only on a
        /// win, but the field is restored in every case.
        /// </summary>
        private void OnRiftBattleFinished()
        {
            _battle.enabled = false;
            if (_battle.LastBattleWon)
            {
                int dmg = _riftAvatarHP * 10; // the player's full blow on the shared world boss — scales with their power
                // The report is asynchronous. A null reply means the server could not be reached,
                // and justKilled picks the realm-wide kill message over the ordinary wound
                // message. With a level-10 avatar the toast reports 1,800 damage.
                CoopClient.Instance.SendWorldBossHit(dmg, b =>
                {
                    if (b == null) { Toast("The rift flickers — your blow was lost (server offline).", 4f); return; }
                    if (b.justKilled) Toast("★★★  " + b.name + " HAS FALLEN TO THE REALM!  Claim your spoils at the Rift!  ★★★", 8f);
                    else Toast("★ Your blow wounds " + b.name + " for " + dmg.ToString("n0") + "!  " + b.pct.ToString("0.#") + "% remains.", 5f);
                });
            }

            // A hero who fell in the rift is fully healed and moved to the entrance position, so a
            // lost rift battle costs no more than the walk back.
            if (!_party.Hero.IsAlive)
            {
                _party.Hero.Heal(_party.Hero.Stats.maxHP);
                _player.position = _entrancePos;
                Toast("The rift spits you out at the trailhead, patched up.");
            }
            // Re-enables the same enemies StartRiftBattle switched off and calls SetGrace(1.2f) on
            // each before the overworld resumes.
            foreach (var f in _enemies)
                if (f != null)
                {
                    f.enabled = true;
                    f.SetGrace(1.2f);
                }

            _overworld.enabled = true;
            // Field music is restored only when a battle track replaced it and a field track
            // exists to return to.
            if (!string.IsNullOrEmpty(battleMusicTrack) && !string.IsNullOrEmpty(musicTrack)) AudioManager.Instance.PlayMusic(musicTrack);
        }

        /// <summary>(Re)creates the free-roaming follower out in the field, or clears it — stabled companions don't wander.</summary>
        private void SpawnPetFollower()
        {
            // Any follower found under this name is removed first, so summoning, stabling and
            // releasing all funnel through this one rebuild and the active pet change is
            // reflected.
            var old = GameObject.Find("PetFollower");
            if (old != null) Destroy(old);
            // With no active pet or no player transform, the old follower is simply left removed.
            if (!_party.HasPet || _player == null) return;
            EnemyKind kind;
            // The stored kind is a string; a name that does not parse to an EnemyKind throws, and
            // the catch returns quietly with no follower spawned.
            try { kind = (EnemyKind)Enum.Parse(typeof(EnemyKind), _party.PetKind); }
            catch { return; }
            var beast = Pets.WildBase(kind);
            // A beast with neither animation frames nor a portrait has nothing to draw, so no
            // follower is created.
            if (beast.PortraitFrames == null && beast.Portrait == null) return;
            var go = new GameObject("PetFollower");
            // Spawns slightly left of and below the player.
            go.transform.position = _player.position + new Vector3(-0.7f, -0.3f, 0f);
            var pf = go.AddComponent<PetFollower>();
            // A lone portrait is wrapped in a one-frame array so Init always receives a frame
            // list.
            var frames = beast.PortraitFrames ?? new[] { beast.Portrait };
            // The follower is drawn at 85% of the size that kind uses in the field.
            pf.Init(_player, frames, beast.PortraitFps, FieldScale(kind) * 0.85f);
        }

        private void DrawPet()
        {
            // The count in the title is shown against six stalls.
            GUILayout.BeginArea(BeginGuildPanel($"♥   C O M P A N I O N   S T A B L E   ({_party.Pets.Count}/6)   ♥", 500f, 540f));

            if (_party.Pets.Count == 0)
            {
                GUILayout.Space(12f);
                GUILayout.Label("The stable stands empty. Defeated wild beasts — rats, bats, wolves, spiders, bears, even walking mushrooms — sometimes yield and join you. One kind of each; six stalls in all.", _invText);
            }
            else
            {
                if (_party.HasPet)
                {
                    // The companion is rebuilt on every GUI pass only to read its portrait and
                    // stats for display.
                    var companion = Pets.BuildCompanion(_party);
                    GUILayout.Space(4f);
                    if (companion != null && companion.Portrait != null)
                    {
                        var r = GUILayoutUtility.GetRect(70f, 70f, GUILayout.ExpandWidth(false));
                        // The portrait is shifted 200 pixels right inside its reserved layout
                        // rect.
                        r.x += 200f;
                        var tex = companion.Portrait.texture;
                        var s = companion.Portrait.rect;
                        // DrawTextureWithTexCoords takes normalised coordinates, so the sprite's
                        // pixel rect is divided by the texture size. A sprite at x 64 on a
                        // 256-wide sheet starts at u 0.25.
                        GUI.DrawTextureWithTexCoords(r, tex, new Rect(s.x / tex.width, s.y / tex.height, s.width / tex.width, s.height / tex.height));
                    }
                    GUILayout.Label(_party.PetName + "  ·  " + _party.PetKind + "   —  at your side",
                        new GUIStyle(_invTitle) { fontSize = 19 });
                    if (companion != null)
                    {
                        float loy = Pets.LoyaltyBonus(_party);
                        // Loyalty at or above 0.4 is shown as the capped label; below that P0
                        // formatting turns 0.25 into "+25%".
                        GUILayout.Label($"Attack {companion.Stats.attack}   ·   battles together: {_party.PetKills}   ·   " +
                            (loy >= 0.4f ? "loyalty UNBREAKABLE (+40%)" : $"loyalty +{loy:P0}"), _invGold);
                    }
                    GUILayout.BeginHorizontal();
                    // A null buffer means the text field must be reseeded from the current pet's
                    // name; every path that changes the active pet nulls it for that reason.
                    if (_petNameEdit == null) _petNameEdit = _party.PetName;
                    _petNameEdit = GUILayout.TextField(_petNameEdit, 16, GUILayout.Height(26f));
                    // The input is capped at 16 characters, and a blank or whitespace-only name is
                    // ignored when Rename is pressed.
                    if (GUILayout.Button("Rename", _invBtn, GUILayout.Width(84f), GUILayout.Height(26f)) && !string.IsNullOrEmpty(_petNameEdit.Trim()))
                    {
                        _party.ActivePetRecord.Name = _petNameEdit.Trim();
                        Toast(_party.PetName + " wags approvingly.");
                        GameSession.Instance.SaveGame();
                    }
                    if (GUILayout.Button("Stable it", _invBtn, GUILayout.Width(84f), GUILayout.Height(26f)))
                    {
                        Toast(_party.PetName + " trots off to the stable.");
                        // -1 marks that no pet is out; the record stays in the stable list.
                        _party.ActivePet = -1;
                        _petNameEdit = null;
                        SpawnPetFollower();
                        GameSession.Instance.SaveGame();
                    }
                    GUILayout.EndHorizontal();
                }
                else GUILayout.Label("No beast is out with you — summon one from the stalls below.", _invText);

                GUILayout.Space(8f);
                DrawRect(GUILayoutUtility.GetRect(0f, 1f, GUILayout.ExpandWidth(true)), new Color(0.5f, 0.4f, 0.2f, 0.7f));
                GUILayout.Space(4f);

                // Button clicks are only recorded inside the loop and acted on after
                // EndScrollView, so the list is not changed while rows are being laid out.
                int summonTarget = -1, releaseTarget = -1;
                _stableScroll = GUILayout.BeginScrollView(_stableScroll);
                for (int i = 0; i < _party.Pets.Count; i++)
                {
                    var p = _party.Pets[i];
                    bool active = i == _party.ActivePet;
                    GUILayout.BeginHorizontal(GUI.skin.box);
                    float loy = Pets.LoyaltyOf(p);
                    GUILayout.Label($"{p.Name}  ·  {p.Kind}   ·   {p.Kills} battles  ·  +{loy:P0}" + (active ? "   ◄ out" : ""), _invText);
                    GUILayout.FlexibleSpace();
                    // The pet already out gets no Summon button, but any row, including the active
                    // one, can be released.
                    if (!active && GUILayout.Button("Summon", _invBtn, GUILayout.Width(76f), GUILayout.Height(24f))) summonTarget = i;
                    if (GUILayout.Button("Release", _invBtn, GUILayout.Width(72f), GUILayout.Height(24f))) releaseTarget = i;
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();

                if (summonTarget >= 0)
                {
                    _party.ActivePet = summonTarget;
                    _petNameEdit = null;
                    Toast(_party.PetName + " bounds to your side!");
                    SpawnPetFollower();
                    GameSession.Instance.SaveGame();
                }
                if (releaseTarget >= 0)
                {
                    // The name is read before RemoveAt because the record leaves the list on the
                    // next line.
                    Toast(_party.Pets[releaseTarget].Name + " bounds away, free. (That kind may yield to you again.)", 5f);
                    _party.Pets.RemoveAt(releaseTarget);
                    // The active index is shifted to follow the removal. With pet 3 out, releasing
                    // pet 1 makes the active index 2; releasing the active pet leaves none out.
                    if (_party.ActivePet == releaseTarget) _party.ActivePet = -1;
                    else if (_party.ActivePet > releaseTarget) _party.ActivePet--;
                    _petNameEdit = null;
                    SpawnPetFollower();
                    GameSession.Instance.SaveGame();
                }
            }

            GUILayout.Space(6f);
            // Back returns to the pause hub rather than closing the menus.
            if (GUILayout.Button("Back   (Esc)", _invBtn, GUILayout.Height(30f))) _menu = Menu.Pause;
            GUILayout.EndArea();
        }

        private void DrawPause()
        {
            GUILayout.BeginArea(BeginGuildPanel("◈   P A U S E D   ◈", 560f, 412f));

            GUILayout.Space(8f);
            if (GUILayout.Button("▶   Resume   (Esc)", _invBtn, GUILayout.Height(34f))) CloseMenu();
            GUILayout.Space(10f);

            GUILayout.BeginHorizontal();
            // your hero
            GUILayout.BeginVertical(GUILayout.Width(258f));
            GUILayout.Label("YOUR HERO", _invHead);
            if (GUILayout.Button("Inventory & Gear   (I)", _invBtn, GUILayout.Height(28f)))
            {
                // The bag is sorted once as the inventory opens, not on every frame the inventory
                // is drawn.
                SortBag();
                _menu = Menu.Inventory;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("My Businesses", _invBtn, GUILayout.Height(28f))) _menu = Menu.Empire;
            GUILayout.Space(3f);
            string petLabel = _party.Pets.Count == 0 ? "Companions   (none tamed yet)" : _party.HasPet ? "Companions — " + _party.PetName + " out" : $"Companions — {_party.Pets.Count} stabled";
            // With no tamed pets the Companions button is drawn disabled; GUI.enabled is global,
            // so it is switched back on right after to keep the later buttons clickable.
            GUI.enabled = _party.Pets.Count > 0;
            if (GUILayout.Button(petLabel, _invBtn, GUILayout.Height(28f)))
            {
                _petNameEdit = null;
                _menu = Menu.Pet;
            }
            GUI.enabled = true;
            GUILayout.Space(3f);
            if (GUILayout.Button("Save Game", _invBtn, GUILayout.Height(28f)))
            {
                GameSession.Instance.SaveGame();
                Toast("Game saved.");
            }
            GUILayout.EndVertical();

            GUILayout.Space(12f);

            // realm & social
            GUILayout.BeginVertical(GUILayout.Width(258f));
            GUILayout.Label("THE REALM", _invHead);
            if (GUILayout.Button("Co-op Lobby & Party", _invBtn, GUILayout.Height(28f)))
            {
                // Each co-op button starts its connection or request as the screen opens, so the
                // target screen shows data once the reply arrives.
                CoopSession.Instance.Connect();
                _menu = Menu.Lobby;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("World Boss Rift", _invBtn, GUILayout.Height(28f)))
            {
                CoopClient.Instance.FetchWorldBoss();
                _menu = Menu.Rift;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("Leaderboard", _invBtn, GUILayout.Height(28f)))
            {
                CoopClient.Instance.Fetch();
                _menu = Menu.Leaderboard;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("Settings", _invBtn, GUILayout.Height(28f))) _menu = Menu.Settings;
            GUILayout.Space(3f);
            if (GUILayout.Button("Send Feedback", _invBtn, GUILayout.Height(28f)))
            {
                // Clears the previous submission's status so the feedback screen opens blank.
                _feedbackStatus = "";
                _menu = Menu.Feedback;
            }
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Save & Quit to Desktop", _invBtn, GUILayout.Height(28f)))
            {
                // The game is saved before Application.Quit, which has no effect in the editor.
                GameSession.Instance.SaveGame();
                QuitGame();
            }
            GUILayout.Space(4f);
            GUILayout.Label("WASD move · E interact · M map · I inventory · G gear · H potion · N minimap",
                new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleCenter });
            GUILayout.Label("QuataZo  v" + Application.version + "   ·   realm of " + CoopSession.Instance.RealmName,
                new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleCenter });

            GUILayout.EndArea();
        }

        private void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// The volume sliders write straight into AudioManager on every GUI pass, so changes are
        /// heard while dragging.
        /// </summary>
        private void DrawSettings()
        {
            var audio = AudioManager.Instance;
            GUILayout.BeginArea(BeginGuildPanel("◈   S E T T I N G S   ◈", 460f, 600f));
            GUILayout.Space(10f);
            GUILayout.Label($"Music Volume    {Mathf.RoundToInt(audio.musicVolume * 100)}%", _invText);
            audio.musicVolume = GUILayout.HorizontalSlider(audio.musicVolume, 0f, 1f);
            GUILayout.Space(12f);
            GUILayout.Label($"SFX Volume    {Mathf.RoundToInt(audio.sfxVolume * 100)}%", _invText);
            audio.sfxVolume = GUILayout.HorizontalSlider(audio.sfxVolume, 0f, 1f);
            GUILayout.Space(12f);

            // HUD / menu size
            float rawScale = PlayerPrefs.GetFloat("ui_scale", 0f);
            GUILayout.BeginHorizontal();
            // A stored scale below 0.01 (the default is 0) means automatic; the label shows both
            // the stored choice and the effective UiScale.
            GUILayout.Label($"Menu Size    {(rawScale < 0.01f ? "Auto" : Mathf.RoundToInt(rawScale * 100) + "%")}   (showing at {Mathf.RoundToInt(UiScale * 100)}%)", _invText);
            // Auto writes 0 back, handing control to the automatic scale again.
            if (rawScale > 0.01f && GUILayout.Button("Auto", _invBtn, GUILayout.Width(56f))) PlayerPrefs.SetFloat("ui_scale", 0f);
            GUILayout.EndHorizontal();
            // When automatic, the slider starts at the effective scale, so only opening the menu
            // stores nothing. A pref is written only on a move larger than 0.01; dragging from an
            // automatic 1.3 to 1.5 stores 1.5. The range is 0.8 to 2.5.
            float sliderVal = rawScale < 0.01f ? UiScale : rawScale;
            float newScale = GUILayout.HorizontalSlider(sliderVal, 0.8f, 2.5f);
            if (Mathf.Abs(newScale - sliderVal) > 0.01f) PlayerPrefs.SetFloat("ui_scale", newScale);

            GUILayout.Space(12f);
            GUILayout.Label("DISPLAY", _invHead);
            GUILayout.BeginHorizontal();
            // Fullscreen and VSync default to on when no pref has been saved; each toggle stores
            // the flipped value and reapplies the display settings at once.
            bool fs = PlayerPrefs.GetInt("disp_fullscreen", 1) == 1;
            if (GUILayout.Button(fs ? "Fullscreen  ▸ switch to Windowed" : "Windowed  ▸ switch to Fullscreen", _invBtn, GUILayout.Height(26f)))
            {
                PlayerPrefs.SetInt("disp_fullscreen", fs ? 0 : 1);
                ApplyDisplayPrefs();
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The stored resolution index is clamped so an out-of-range pref still maps to a valid
            // choice.
            int ri = Mathf.Clamp(PlayerPrefs.GetInt("disp_res", 0), 0, ResChoices.Length - 1);
            if (GUILayout.Button("Resolution:  " + ResLabel(ri) + "   ▸", _invBtn, GUILayout.Height(26f)))
            {
                // Cycles to the next resolution, wrapping from the last back to the first.
                PlayerPrefs.SetInt("disp_res", (ri + 1) % ResChoices.Length);
                ApplyDisplayPrefs();
            }
            bool vs = PlayerPrefs.GetInt("disp_vsync", 1) == 1;
            if (GUILayout.Button("VSync " + (vs ? "ON" : "OFF"), _invBtn, GUILayout.Width(90f), GUILayout.Height(26f)))
            {
                PlayerPrefs.SetInt("disp_vsync", vs ? 0 : 1);
                ApplyDisplayPrefs();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(12f);
            GUILayout.Label("GAMEPLAY", _invHead);
            GUILayout.BeginHorizontal();
            // These toggles flip static flags on Overworld and BattleSystem.
            bool alwaysRun = Overworld.AlwaysRun;
            if (GUILayout.Button(alwaysRun ? "Always Run  ON   (Shift = walk)" : "Always Run  OFF  (Shift = run)", _invBtn, GUILayout.Height(26f)))
                Overworld.AlwaysRun = !alwaysRun;
            bool swiftC = BattleSystem.Swift;
            if (GUILayout.Button(swiftC ? "Swift Combat  ON" : "Swift Combat  OFF", _invBtn, GUILayout.Height(26f)))
                BattleSystem.Swift = !swiftC;
            GUILayout.EndHorizontal();

            GUILayout.Space(12f);
            var coop = CoopClient.Instance;
            GUILayout.Label("CO-OP", _invHead);
            GUILayout.Label("Co-op Name", _invSmall);
            // The name field is capped at 24 characters and the server field at 128; both edit
            // CoopClient's values directly.
            coop.PlayerName = GUILayout.TextField(coop.PlayerName, 24, GUILayout.Height(26f));
            GUILayout.Label("Co-op Server", _invSmall);
            GUILayout.BeginHorizontal();
            coop.ServerUrl = GUILayout.TextField(coop.ServerUrl, 128, GUILayout.Height(26f));
            // Official resets the server field to the built-in default address.
            if (GUILayout.Button("Official", _invBtn, GUILayout.Width(70f), GUILayout.Height(26f)))
                coop.ServerUrl = "https://coop.realm-server.example";
            GUILayout.EndHorizontal();
            // Shows CoopClient's current status text, which updates as requests succeed or fail.
            GUILayout.Label("Sync: " + coop.Status, _invSmall);

            GUILayout.FlexibleSpace();
            // Same save-then-quit path as the pause hub.
            if (GUILayout.Button("Save & Quit to Desktop", _invBtn, GUILayout.Height(28f)))
            {
                GameSession.Instance.SaveGame();
                QuitGame();
            }
            GUILayout.Space(4f);
            if (GUILayout.Button("Back   (Esc)", _invBtn, GUILayout.Height(30f))) _menu = Menu.Pause;
            GUILayout.EndArea();
        }
    }
}
