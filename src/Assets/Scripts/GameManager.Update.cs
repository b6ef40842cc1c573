/*
 * Drives the game controller's per-frame loop. Update hands each frame to a co-op battle, an open
 * menu, the forge or brew minigame, or the overworld, where hotkeys, tips, node respawns and
 * proximity prompts are handled in a fixed priority order. The forge and brew minigames share the
 * sweeping-marker fields (_hammerPos, _hammerDir, _strikesLeft, _qualitySum): a Start call resets
 * them, the matching Update call advances them each frame, and a Finish call turns the averaged
 * quality into items or potions. OpenMenu and CloseMenu toggle the overworld component, which the
 * end of Update checks before looking for prompts. OnGUI draws whatever _menu selects inside the
 * UI scale set by the display helpers, and Toast feeds the capped message list it shows.
 */
using QuataZo.Combat;
using QuataZo.Professions;
using QuataZo.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    /// <summary>
    /// Top-level game controller — holds the scene graph together.
    /// Resource nodes persist: a depleted node stays empty until its respawn
    /// timer elapses.
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame, and each early return hands the whole frame to one mode, so the
        /// order of the blocks below is the input priority: co-op battle, then menus, then
        /// overworld hotkeys and proximity prompts.
        /// </summary>
        void Update()
        {
            // Nothing runs until a party exists, so every later step can dereference _party.
            if (_party == null) return;
            Keyboard kb = Keyboard.current;

            // Co-op duel in progress — the shared battle owns the frame.
            if (CoopSession.Instance.HasBattle)
            {
                // _inCoopBattle makes entering and leaving edge-triggered: Enter runs on the first
                // frame the shared battle appears, and Exit runs on the first frame after it is
                // gone.
                if (!_inCoopBattle) EnterCoopBattle();
                CoopSession coop = CoopSession.Instance;
                // _coopResultApplied keeps the outcome from being applied again on later frames
                // while the ended battle is still reported.
                if (coop.BattleEnded && !_coopResultApplied) ApplyCoopResult(coop);
                return;
            }
            if (_inCoopBattle) ExitCoopBattle();

            if (CoopSession.Instance.WorldShopsDirty)
            {
                // The flag is cleared before rebuilding, so one change causes one rebuild.
                CoopSession.Instance.WorldShopsDirty = false;
                RebuildBusinessPlots();
            }

            // Rolling autosave every 3 minutes of real time. Skipped
            // mid-battle/mid-menu (no half-fought state to drag along).
            if (_party != null && _menu == Menu.None && (_battle == null || !_battle.enabled))
            {
                // A timestamp of zero or less means the timer is not armed, so the first eligible
                // frame schedules a save AutosaveSeconds ahead rather than saving at once.
                if (_nextAutosave <= 0f) _nextAutosave = Time.unscaledTime + AutosaveSeconds;
                if (Time.unscaledTime >= _nextAutosave)
                {
                    // The next save is scheduled from now, so time spent in menus or battle does
                    // not build up; the next save comes a full interval after this one.
                    _nextAutosave = Time.unscaledTime + AutosaveSeconds;
                    GameSession.Instance.SaveGame();
                    Toast("✓ autosaved", 1.4f);
                }
            }

            // Drains every queued co-op news item this frame; if more than four arrive together,
            // only the last four survive the cap in Toast.
            while (CoopSession.Instance.WorldNews.Count > 0)
                Toast(CoopSession.Instance.WorldNews.Dequeue(), 4f);

            // The minigames take over the frame, including Escape, which refunds materials inside
            // their own update methods.
            if (_menu == Menu.Forge) { UpdateForge(kb); return; }
            if (_menu == Menu.Brew) { UpdateBrew(kb); return; }

            if (_menu != Menu.None)
            {
                if (_menu == Menu.Settings || _menu == Menu.Leaderboard || _menu == Menu.Lobby || _menu == Menu.Feedback)
                {
                    // These menus are reached from Pause, so Escape steps back to Pause instead of
                    // closing to the world.
                    if (kb != null && kb.escapeKey.wasPressedThisFrame) { _menu = Menu.Pause; return; }
                }
                if (_menu == Menu.WorldMap && kb != null)
                {
                    // M toggles the map: the same key that opens it in the overworld closes it
                    // here.
                    if (kb.escapeKey.wasPressedThisFrame || kb.mKey.wasPressedThisFrame) { CloseMenu(); return; }
                }
                bool close = kb != null && (kb.escapeKey.wasPressedThisFrame
                    || (_menu == Menu.Dialogue && kb.eKey.wasPressedThisFrame)
                    || (_menu == Menu.Gear && kb.gKey.wasPressedThisFrame)
                    || (_menu == Menu.Inventory && kb.iKey.wasPressedThisFrame));
                if (close) CloseMenu();
                // Any open menu ends the frame here, so overworld hotkeys and proximity prompts
                // never fire underneath a menu.
                return;
            }

            // Portal checks run before the _loadingScene guard, which then skips all further input
            // while a scene change is underway.
            if (_overworld != null && _overworld.enabled) CheckPortals();
            if (_loadingScene) return;

            // While the quick-chat wheel is open, Escape does not open Pause; it is left for
            // closing the wheel further down.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && !_quickChat) { OpenMenu(Menu.Pause); return; }
            if (kb != null && kb.mKey.wasPressedThisFrame) { OpenMenu(Menu.WorldMap); return; }

            if (kb != null && kb.nKey.wasPressedThisFrame)
            {
                _mmOn = !_mmOn;
                // The choice is stored in PlayerPrefs as 1 or 0, so it persists across sessions.
                PlayerPrefs.SetInt("minimap", _mmOn ? 1 : 0);
                Toast(_mmOn ? "Minimap on" : "Minimap off (N to restore)", 1.6f);
            }

            // Scroll of Passage — straight back to Town.
            if (kb != null && kb.tKey.wasPressedThisFrame && !_loadingScene)
            {
                // Using the scroll while already in Town is refused, and no scroll is spent.
                if (SceneManager.GetActiveScene().name == "Town")
                {
                    Toast("You are already in Town — save the scroll for the deep places.", 3f);
                }
                else if (_party.PassageScrolls <= 0)
                {
                    Toast("No Scrolls of Passage — the Apothecary sells them, and the deep places hide them.", 3.5f);
                }
                else
                {
                    _party.PassageScrolls--;
                    Toast("The scroll crumbles — the world folds, and Town unfolds around you.", 4f);
                    AudioManager.Instance.PlaySfx("menu");
                    // Setting _loadingScene before the load starts blocks further input, including
                    // a second scroll use, on the frames until the scene changes; NextSpawnId is
                    // cleared so no pending spawn point carries into Town.
                    _loadingScene = true;
                    GameSession.Instance.NextSpawnId = null;
                    StartCoroutine(FadeOutAndLoad("Town", null));
                    return;
                }
            }

            // Quick heal from the potion belt.
            if (kb != null && kb.hKey.wasPressedThisFrame)
            {
                // Picks the potion that wastes least. A Greater Potion is used only when the hero
                // is missing at least its full heal, otherwise a regular one, and a Greater Potion
                // only as a last resort. For example, if GreaterHeal were 60 and 40 HP were
                // missing, a regular potion is used whenever one is in stock.
                Combatant hero = _party.Hero;
                int missing = hero.Stats.maxHP - hero.HP;
                // Zero or negative missing HP means the hero is at full health, so no potion is
                // spent.
                if (missing <= 0)
                {
                    Toast("Already at full health.");
                }
                else if (_party.GreaterPotions > 0 && missing >= BattleSystem.GreaterHeal)
                {
                    _party.GreaterPotions--;
                    hero.Heal(BattleSystem.GreaterHeal);
                    AudioManager.Instance.PlaySfx("gather");
                    Toast(string.Format("Greater Potion  +{0} HP   ({1}/{2})", BattleSystem.GreaterHeal, hero.HP, hero.Stats.maxHP));
                }
                else if (_party.Potions > 0)
                {
                    _party.Potions--;
                    hero.Heal(BattleSystem.PotionHeal);
                    AudioManager.Instance.PlaySfx("gather");
                    Toast(string.Format("Healing Potion  +{0} HP   ({1}/{2})", BattleSystem.PotionHeal, hero.HP, hero.Stats.maxHP));
                }
                else if (_party.GreaterPotions > 0)
                {
                    _party.GreaterPotions--;
                    hero.Heal(BattleSystem.GreaterHeal);
                    AudioManager.Instance.PlaySfx("gather");
                    // This branch runs only when missing is below GreaterHeal, so the toast
                    // reports the missing amount as the gain instead of the full GreaterHeal.
                    Toast(string.Format("Greater Potion  +{0} HP   ({1}/{2})", missing, hero.HP, hero.Stats.maxHP));
                }
                else
                {
                    Toast("No healing potions! Buy some at the Shop.");
                }
            }

            if (kb != null && kb.fKey.wasPressedThisFrame)
            {
                CoopSession.Instance.SendPing();
                AudioManager.Instance.PlaySfx("menu");
                Toast("⚑ Rally ping dropped — allies can see it.", 2f);
            }

            // Quick-chat wheel open (C) — 1-6 send a preset emote burst.
            if (kb != null && kb.cKey.wasPressedThisFrame) _quickChat = !_quickChat;
            // When the wheel is open, the first of digits 1–6 pressed this frame picks emote index
            // 0–5; sending an emote also closes the wheel.
            if (_quickChat && kb != null)
            {
                int emote = -1;
                if (kb.digit1Key.wasPressedThisFrame) emote = 0;
                else if (kb.digit2Key.wasPressedThisFrame) emote = 1;
                else if (kb.digit3Key.wasPressedThisFrame) emote = 2;
                else if (kb.digit4Key.wasPressedThisFrame) emote = 3;
                else if (kb.digit5Key.wasPressedThisFrame) emote = 4;
                else if (kb.digit6Key.wasPressedThisFrame) emote = 5;
                // A value of -1 means no digit was pressed, so nothing is sent and the wheel stays
                // open.
                if (emote >= 0)
                {
                    CoopSession.Instance.SendEmote(emote);
                    AudioManager.Instance.PlaySfx("menu");
                    _quickChat = false;
                }
                if (kb.escapeKey.wasPressedThisFrame) _quickChat = false;
            }

            // A tip waits until the current toast has expired and at least 6.2 s have passed since
            // the last tip; a tip toast lasts 5 s, so consecutive tips are at least 6.2 s apart.
            if (_tips.Count > 0 && Time.time >= _toastUntil && Time.time >= _nextTipAt)
            {
                Toast(_tips.Dequeue(), 5f);
                _nextTipAt = Time.time + 6.2f;
                // The seen flag is written only after the last queued tip has been shown.
                if (_tips.Count == 0) PlayerPrefs.SetInt("tips_seen", 1);
            }

            // Fires once all five named gates are in DefeatedGates and the epilogue_seen key has
            // never been written; the check repeats on every free overworld frame while that key
            // is absent.
            if (!PlayerPrefs.HasKey("epilogue_seen")
                && GameSession.Instance.DefeatedGates.Contains("overworld_river_pass")
                && GameSession.Instance.DefeatedGates.Contains("cave_deep_vault")
                && GameSession.Instance.DefeatedGates.Contains("overworld_frost_pass")
                && GameSession.Instance.DefeatedGates.Contains("sunscour_tomb")
                && GameSession.Instance.DefeatedGates.Contains("frostreach_ruin"))
            {
                OpenMenu(Menu.Epilogue);
                return;
            }

            // These hotkeys come after the epilogue check, so the epilogue takes precedence on the
            // frame it triggers.
            if (kb != null && kb.gKey.wasPressedThisFrame) { OpenMenu(Menu.Gear); return; }
            if (kb != null && kb.iKey.wasPressedThisFrame) { OpenMenu(Menu.Inventory); return; }

            // Respawning runs on every free frame, even when there is no player; nodes with
            // respawnSeconds of zero or less stay depleted.
            if (_nodes != null)
            {
                foreach (ResourceNode node in _nodes)
                {
                    if (node != null && node.Depleted && node.respawnSeconds > 0f && Time.time >= node.respawnAt)
                        RespawnNode(node);
                }
            }

            // The prompt is rebuilt from scratch each frame, so if nothing below sets it, OnGUI
            // shows no prompt.
            _promptLabel = null;
            if (_overworld == null || !_overworld.enabled || _player == null) return;
            Vector2 pos = _player.position;

            // Interaction priority is door warps, then lootables, interactables, resource nodes
            // and finally gatekeepers; the first one that claims the frame returns.
            if (CheckDoorWarps(kb)) return;
            if (CheckLootables(kb)) return;

            if (_interactables != null)
            {
                foreach (Interactable it in _interactables)
                {
                    // Squared distances avoid a square root; the first interactable in list order
                    // whose radius covers the player wins.
                    if ((pos - it.pos).sqrMagnitude <= it.radius * it.radius)
                    {
                        _promptLabel = it.label;
                        if (kb != null && kb.eKey.wasPressedThisFrame) OpenInteractable(it);
                        return;
                    }
                }
            }

            if (_nodes != null)
            {
                foreach (ResourceNode node in _nodes)
                {
                    if (node == null || node.Depleted) continue;
                    if ((pos - (Vector2)node.transform.position).sqrMagnitude > node.radius * node.radius) continue;
                    // An under-levelled node shows its requirement and blocks mining, and it also
                    // ends the search, so no node further down the list gets the prompt.
                    if (_party.Hero.Level < node.requiredLevel)
                    {
                        _promptLabel = string.Format("{0} — needs Level {1}", node.resourceName, node.requiredLevel);
                        return;
                    }
                    _promptLabel = "Press E — " + node.verb + " " + node.resourceName;
                    if (kb != null && kb.eKey.wasPressedThisFrame) MineNode(node);
                    return;
                }
            }

            if (_promptLabel == null && _enemies != null)
            {
                foreach (OverworldEnemy enemy in _enemies)
                {
                    // Only enemies with a non-empty GateId count as gatekeepers.
                    if (enemy == null || string.IsNullOrEmpty(enemy.GateId)) continue;
                    // A squared distance under 20 means within about 4.47 units, a fixed range
                    // that ignores any per-enemy radius.
                    if (((Vector2)enemy.transform.position - pos).sqrMagnitude < 20f)
                    {
                        // A RecommendedLevel of zero or less falls back to the generic warning.
                        _promptLabel = enemy.RecommendedLevel > 0
                            ? string.Format("◆  GATEKEEPER  —  recommended Level {0}.  Defeat it to pass.", enemy.RecommendedLevel)
                            : "◆  A GATEKEEPER seals the way.  Defeat it to pass.";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Gathers one yield and, for limited nodes, spends a charge. Integer Random.Range excludes
        /// its upper bound, hence maxYield + 1, so maxYield itself can be rolled.
        /// </summary>
        void MineNode(ResourceNode node)
        {
            int amount = Random.Range(node.minYield, node.maxYield + 1);
            _party.AddMaterial(node.resourceName, amount);
            AudioManager.Instance.PlaySfx("gather");
            Toast(string.Format("+{0} {1}", amount, node.resourceName));
            // Unlimited nodes give materials without spending charges, so they never deplete or
            // hide.
            if (node.Unlimited) return;
            node.remaining--;
            if (node.Depleted)
            {
                // The respawn time is stamped on the hit that depletes the node, and Update's
                // respawn loop compares it against Time.time.
                node.respawnAt = Time.time + node.respawnSeconds;
                SetNodeVisible(node, false);
            }
        }

        void RespawnNode(ResourceNode node)
        {
            // Refills the node to its full charges and shows it again.
            node.remaining = node.charges;
            SetNodeVisible(node, true);
        }

        /// <summary>
        /// Depletion only hides the sprites, including those on inactive children; the node object
        /// stays in _nodes, so the respawn loop can still find it.
        /// </summary>
        static void SetNodeVisible(ResourceNode node, bool on)
        {
            foreach (SpriteRenderer sr in node.GetComponentsInChildren<SpriteRenderer>(true))
                sr.enabled = on;
        }

        void Toast(string msg)
        {
            Toast(msg, 1.5f);
        }

        /// <summary>
        /// _toastUntil holds the newest toast's full duration for the tip scheduler, while each
        /// list entry lives at least 1.2 s; the list keeps the four newest, dropping the oldest
        /// first.
        /// </summary>
        void Toast(string msg, float seconds)
        {
            _toastUntil = Time.time + seconds;
            _toasts.Add(new ToastMsg { text = msg, until = Time.time + Mathf.Max(1.2f, seconds) });
            while (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        // The ember-forge: a hammer sweeps the crosshair bar; strike near the
        // centre for a better-quality item. Smithing levels with your hits.
        void StartForge(CraftRecipe r)
        {
            // The bag check comes before materials are spent, so a full bag costs nothing.
            if (_party.BagFull)
            {
                Toast("Your bag is full — sell or store gear first.");
                return;
            }
            // Materials are taken up front and Escape in UpdateForge gives them back; if the spend
            // fails, the menu stays as it was.
            if (!_party.SpendMaterial(r.Input, r.InputCount)) return;
            _forgeRecipe = r;
            _strikesLeft = ForgeStrikes;
            _qualitySum = 0f;
            _hammerPos = 0f;
            _hammerDir = 1f;
            _strikeFlash = null;
            // Setting _menu to Forge makes Update route the following frames to UpdateForge.
            _menu = Menu.Forge;
        }

        void UpdateForge(Keyboard kb)
        {
            // The marker bounces between 0 and 1 at _hammerSpeed per second and is clamped at each
            // end, so it never overshoots.
            _hammerPos += _hammerDir * _hammerSpeed * Time.deltaTime;
            if (_hammerPos >= 1f) { _hammerPos = 1f; _hammerDir = -1f; }
            else if (_hammerPos <= 0f) { _hammerPos = 0f; _hammerDir = 1f; }
            if (kb == null) return;
            // Backing out refunds the full input and returns to the Blacksmith menu, discarding
            // any strikes already made.
            if (kb.escapeKey.wasPressedThisFrame) { _party.AddMaterial(_forgeRecipe.Input, _forgeRecipe.InputCount); _menu = Menu.Blacksmith; return; }
            if (kb.spaceKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame)
            {
                // Quality falls linearly from 1 at the centre to 0 at either end: position 0.5
                // gives 1, position 0.25 or 0.75 gives 0.5, and position 0 or 1 gives 0.
                float quality = Mathf.Clamp01(1f - Mathf.Abs(_hammerPos - 0.5f) / 0.5f);
                _qualitySum += quality;
                _strikeFlash = quality > 0.85f ? "PERFECT!" : quality > 0.55f ? "Good" : "Weak";
                _strikeFlashUntil = Time.time + 0.6f;
                // The decrement comes before the check, so the last strike finishes the item on
                // the same frame.
                if (--_strikesLeft <= 0) FinishForge();
            }
        }

        void FinishForge()
        {
            CraftRecipe r = _forgeRecipe;
            // avg is the mean strike quality, from 0 to 1, over ForgeStrikes hits.
            float avg = _qualitySum / ForgeStrikes;
            // Value scales from 0.6x at avg 0 to 1.4x at avg 1, and avg 0.5 gives exactly the
            // recipe value; XP likewise runs from 0.5x to 1.5x.
            int value = Mathf.RoundToInt(r.Value * (0.6f + 0.8f * avg));
            int xp = Mathf.RoundToInt(r.SmithXP * (0.5f + avg));
            // The level is read before XP is added, so a level-up can be detected and announced.
            int oldLevel = _party.SmithLevel;
            _party.SmithXP += xp;
            string grade = avg > 0.85f ? "Masterwork" : avg > 0.55f ? "Fine" : "Crude";
            float mult = 0.6f + 0.8f * avg;
            // Any stat the recipe has stays at least 1 even on a crude forge, while stats it lacks
            // stay 0; for example, Atk 5 at mult 0.6 gives 3.
            int atk = r.Atk > 0 ? Mathf.Max(1, Mathf.RoundToInt(r.Atk * mult)) : 0;
            int def = r.Def > 0 ? Mathf.Max(1, Mathf.RoundToInt(r.Def * mult)) : 0;
            int hp = r.Hp > 0 ? Mathf.Max(1, Mathf.RoundToInt(r.Hp * mult)) : 0;
            _party.Wares.Add(new Ware
            {
                Name = grade + " " + r.Name,
                Type = r.Type,
                Slot = r.Slot,
                Art = r.Art,
                ReqLevel = r.WareReq,
                Value = value,
                Atk = atk,
                Def = def,
                Hp = hp,
            });
            string levelUp = _party.SmithLevel > oldLevel ? string.Format("  Smith Lv {0}!", _party.SmithLevel) : "";
            Toast(string.Format("Forged {0} {1} ({2})  +{3}xp{4}", grade, r.Name, WareBonusText(atk, def, hp), xp, levelUp));
            _menu = Menu.Blacksmith;
        }

        /// <summary>
        /// Brewing has no bag check because its output goes to potion counters; it uses a fixed
        /// three strikes and shares the forge's marker fields.
        /// </summary>
        void StartBrew(BrewRecipe r)
        {
            if (!_party.SpendMaterial(r.Input, r.InputCount)) return;
            _brewRecipe = r;
            _strikesLeft = 3;
            _qualitySum = 0f;
            _hammerPos = 0f;
            _hammerDir = 1f;
            _strikeFlash = null;
            _menu = Menu.Brew;
        }

        // The sweet spot narrows with every strike.
        float BrewZoneHalfWidth()
        {
            // The half-width is 0.16 for the first strike, 0.12 for the second and 0.08 for the
            // third.
            int done = 3 - _strikesLeft;
            return 0.16f - 0.04f * done;
        }

        void UpdateBrew(Keyboard kb)
        {
            _hammerPos += _hammerDir * _hammerSpeed * Time.deltaTime;
            if (_hammerPos >= 1f) { _hammerPos = 1f; _hammerDir = -1f; }
            else if (_hammerPos <= 0f) { _hammerPos = 0f; _hammerDir = 1f; }
            if (kb == null) return;
            // Escape refunds the input and returns to the Alchemy menu.
            if (kb.escapeKey.wasPressedThisFrame) { _party.AddMaterial(_brewRecipe.Input, _brewRecipe.InputCount); _menu = Menu.Alchemy; return; }
            if (kb.spaceKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame)
            {
                float half = BrewZoneHalfWidth();
                // Same linear falloff as the forge, but over the narrowing half-width: at position
                // 0.58 the first strike scores 0.5 and the third scores 0, and anything outside
                // the zone clamps to 0.
                float quality = Mathf.Clamp01(1f - Mathf.Abs(_hammerPos - 0.5f) / half);
                _qualitySum += quality;
                _strikeFlash = quality > 0.85f ? "PERFECT!" : quality > 0.55f ? "Good" : "Weak";
                _strikeFlashUntil = Time.time + 0.6f;
                if (--_strikesLeft <= 0) FinishBrew();
            }
        }

        void FinishBrew()
        {
            BrewRecipe r = _brewRecipe;
            // Divided by the fixed three strikes that StartBrew sets.
            float avg = _qualitySum / 3f;
            int xp = Mathf.RoundToInt(r.AlchemyXP * (0.5f + avg));
            // A Masterwork average above 0.85 adds one bonus potion.
            int count = r.OutputCount + (avg > 0.85f ? 1 : 0);
            int oldLevel = _party.AlchemyLevel;
            _party.AlchemyXP += xp;
            // A Kind outside these three still grants XP but adds no potions.
            switch (r.Kind)
            {
                case BrewKind.Heal: _party.Potions += count; break;
                case BrewKind.Greater: _party.GreaterPotions += count; break;
                case BrewKind.Mana: _party.ManaPotions += count; break;
            }
            string levelUp = _party.AlchemyLevel > oldLevel ? string.Format("  Alchemy Lv {0}!", _party.AlchemyLevel) : "";
            string grade = avg > 0.85f ? "Masterwork" : avg > 0.55f ? "Fine" : "Crude";
            Toast(string.Format("{0} brew: +{1} {2}  +{3}xp{4}", grade, count, BrewRecipe.KindName(r.Kind), xp, levelUp));
            _menu = Menu.Alchemy;
        }

        /// <summary>
        /// Sets the state the chosen menu reads before opening it; dungeon entries leave every menu
        /// closed.
        /// </summary>
        void OpenInteractable(Interactable it)
        {
            if (it.kind == Menu.Quests) _questsRemote = false;
            if (it.kind == Menu.Dialogue)
            {
                _dialogueText = it.text;
                _dialogueSpeaker = it.speaker;
            }
            if (it.kind == Menu.Vendor)
            {
                _vendorType = it.vendor;
                // Every vendor type other than Weapon is titled Armoursmith.
                _vendorTitle = it.vendor == WareType.Weapon ? "Weaponsmith" : "Armoursmith";
            }
            if (it.kind == Menu.Rival) _rivalSel = it.index;
            // Rift, and WorldMap in OpenMenu, both request fresh world-boss data with a null
            // callback as they open.
            if (it.kind == Menu.Rift) CoopClient.Instance.FetchWorldBoss(null);
            if (it.kind == Menu.Dungeon)
            {
                // A null message from EnterDungeon gets the default descent text; no menu opens,
                // so the overworld stays enabled.
                string msg = CoopSession.Instance.EnterDungeon(it.index);
                Toast(msg ?? "You descend into the dark…", 3.5f);
                return;
            }
            OpenMenu(it.kind);
        }

        /// <summary>
        /// Every menu opens here. Disabling _overworld freezes the world and stops Update's
        /// proximity checks, and _menuOpenedAt starts OnGUI's open animation.
        /// </summary>
        void OpenMenu(Menu m)
        {
            _menu = m;
            _overworld.enabled = false;
            _promptLabel = null;
            _menuOpenedAt = Time.unscaledTime;
            AudioManager.Instance.PlaySfx("menu");
            if (m == Menu.WorldMap) CoopClient.Instance.FetchWorldBoss(null);
            // The bag is re-sorted each time the inventory opens.
            if (m == Menu.Inventory) SortBag();
        }

        // Bag order: by slot, then most valuable first, then by name.
        void SortBag()
        {
            _party.Wares.Sort((a, b) =>
            {
                // Sorts ascending by SlotRaw, then descending by Value (b compared to a), then by
                // ordinal name, which gives a fixed order for equal slots and values.
                int bySlot = a.SlotRaw.CompareTo(b.SlotRaw);
                if (bySlot != 0) return bySlot;
                int byValue = b.Value.CompareTo(a.Value);
                if (byValue != 0) return byValue;
                return string.Compare(a.Name, b.Name, System.StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// Only resets _menu and re-enables the overworld; any per-menu state is left as it was.
        /// </summary>
        void CloseMenu()
        {
            _menu = Menu.None;
            _overworld.enabled = true;
        }

        /// <summary>
        /// A saved ui_scale above 0.01 takes over. Otherwise the scale follows screen height: 1.7
        /// at 1080 px, about 1.13 at 720 px, and 3.4 at 2160 px, which is clamped to 3. The result
        /// always lies between 0.75 and 3.
        /// </summary>
        public static float UiScale => Mathf.Clamp(PlayerPrefs.GetFloat("ui_scale", 0f) > 0.01f ? PlayerPrefs.GetFloat("ui_scale", 0f) : Screen.height / 1080f * 1.7f, 0.75f, 3f);
        /// <summary>
        /// Layout is drawn in SW by SH design space and scaled by UiScale to fill the screen;
        /// 1920x1080 at a scale of 1.7 gives about 1129 by 635.
        /// </summary>
        public static float SW => Screen.width / UiScale;   // design-space width
        public static float SH => Screen.height / UiScale;
        public static void ApplyUiScale() { GUI.matrix = Matrix4x4.Scale(new Vector3(UiScale, UiScale, 1f)); }

        static string ResLabel(int idx)
        {
            // Any index of 0 or below means native and is labelled with the monitor's size, so
            // ResChoices[0] is never read for its own values.
            if (idx <= 0) return "Native (" + Display.main.systemWidth + "x" + Display.main.systemHeight + ")";
            return ResChoices[idx].x + " x " + ResChoices[idx].y;
        }

        /// <summary>Apply the Display section of Settings (resolution, fullscreen, vsync).</summary>
        public static void ApplyDisplayPrefs()
        {
            // VSync defaults to on and is applied even in the editor; resolution changes are
            // skipped there.
            QualitySettings.vSyncCount = PlayerPrefs.GetInt("disp_vsync", 1);
            if (Application.isEditor) return;
            bool full = PlayerPrefs.GetInt("disp_fullscreen", 1) == 1;
            // A stale stored index is clamped into range, and index 0 takes the monitor's native
            // size.
            int ri = Mathf.Clamp(PlayerPrefs.GetInt("disp_res", 0), 0, ResChoices.Length - 1);
            int w = ri == 0 ? Display.main.systemWidth : ResChoices[ri].x;
            int h = ri == 0 ? Display.main.systemHeight : ResChoices[ri].y;
            // The resolution is set only when size or mode differs, which avoids a mode switch on
            // every call.
            if (Screen.width != w || Screen.height != h || Screen.fullScreen != full)
                Screen.SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        void OnGUI()
        {
            if (_party == null) return;
            // The scale matrix is set before any drawing, so every rect below is in design space.
            ApplyUiScale();
            // Mid-battle: the world is frozen — don't draw map/prompts, or the
            // 'E Talk' pill stays stuck on screen behind the fight UI.
            if (_battle != null && _battle.enabled) { DrawFade(); return; }
            // Co-op duel in progress — only the battle belongs on screen.
            if (CoopSession.Instance.HasBattle) { DrawCoopBattle(); return; }
            if (_ambient != null) _ambient.DrawUnderUI();
            // The weather controller is looked up each frame until one is found, and then it is
            // cached.
            if (_weather == null) _weather = FindFirstObjectByType<WeatherController>();
            if (_weather != null) _weather.DrawWeather();
            // GUI.skin is only usable inside OnGUI, so the styles are built lazily on the first
            // draw.
            if (_hudStyle == null) _hudStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                wordWrap = true,
            };
            if (_menuStyle == null) _menuStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                wordWrap = true,
            };
            // Saved so the open animation's matrix and alpha do not leak into the encounter flash
            // and fade drawn last.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color origColor = GUI.color;

            // Menu beautification — a soft scale-in + fade when a menu opens.
            if (_menu != Menu.None)
            {
                // The open animation lasts 0.13 s of unscaled time, so it still plays while game
                // time is paused.
                float t = Mathf.Clamp01((Time.unscaledTime - _menuOpenedAt) / 0.13f);
                if (t < 1f)
                {
                    float s = Mathf.Lerp(0.965f, 1f, t);
                    // The translation keeps the shrink centred: at t = 0, s is 0.965 and the
                    // origin moves inward by 1.75% of SW and SH.
                    GUI.matrix = GUI.matrix * Matrix4x4.TRS(
                        new Vector3(SW * 0.5f * (1 - s), SH * 0.5f * (1 - s), 0f),
                        Quaternion.identity, new Vector3(s, s, 1f));
                    GUI.color = new Color(1f, 1f, 1f, t);
                }
            }

            // Each menu draws alone; the HUD, prompts and toasts appear only when no menu is open.
            if (_menu == Menu.Shop) { DrawShop(); }
            else if (_menu == Menu.Inn) { DrawInn(); }
            else if (_menu == Menu.Blacksmith) { DrawBlacksmith(); }
            else if (_menu == Menu.Forge) { DrawForge(); }
            else if (_menu == Menu.Vendor) { DrawVendor(); }
            else if (_menu == Menu.Gear) { DrawGear(); }
            else if (_menu == Menu.Inventory) { DrawInventory(); }
            else if (_menu == Menu.Mystic) { DrawMystic(); }
            else if (_menu == Menu.Business) { DrawBusiness(); }
            else if (_menu == Menu.Market) { DrawMarket(); }
            else if (_menu == Menu.Contracts) { DrawContracts(); }
            else if (_menu == Menu.Armory) { DrawArmory(); }
            else if (_menu == Menu.Alchemy) { DrawAlchemy(); }
            else if (_menu == Menu.Brew) { DrawBrew(); }
            else if (_menu == Menu.Dialogue) { DrawDialogue(); }
            else if (_menu == Menu.Pause) { DrawPause(); }
            else if (_menu == Menu.Settings) { DrawSettings(); }
            else if (_menu == Menu.Leaderboard) { DrawLeaderboard(); }
            else if (_menu == Menu.Lobby) { DrawLobby(); }
            else if (_menu == Menu.Epilogue) { DrawEpilogue(); }
            else if (_menu == Menu.WorldMap) { DrawWorldMap(); }
            else if (_menu == Menu.Feedback) { DrawFeedback(); }
            else if (_menu == Menu.Empire) { DrawEmpire(); }
            else if (_menu == Menu.Rival) { DrawRival(); }
            else if (_menu == Menu.Quests) { DrawQuests(); }
            else if (_menu == Menu.Rift) { DrawRift(); }
            else if (_menu == Menu.Pet) { DrawPet(); }
            else if (_menu == Menu.Training) { DrawTraining(); }
            else
            {
                // HudHidden hides the main HUD and the prompt, but party frames, ally labels, the
                // chat wheel and toasts still draw.
                if (!HudHidden) { DrawLowHpWarning(); DrawMinimap(); DrawHud(); DrawObjectives(); DrawRegionBanner(); DrawQuestMarkers(); DrawPortalCompass(); DrawDoorBeacons(); DrawEnemyBadges(); }
                DrawPartyFrames();
                CoopSession.Instance.DrawAllyLabels();
                if (_quickChat) DrawQuickChat();
                if (!HudHidden && !string.IsNullOrEmpty(_promptLabel)) DrawPrompt(_promptLabel);
                DrawToasts();
            }

            GUI.matrix = oldMatrix;
            GUI.color = origColor;
            // Drawn after the matrix and colour are restored, so these sit on top of any menu and
            // are unaffected by the open animation.
            DrawEncounterFlash();
            DrawFade();
        }

        void DrawDialogue()
        {
            // Lays out a 640 by 172 panel, centred horizontally and 40 units above the bottom of
            // design space.
            EnsureInvStyles();
            float w = 640f;
            float h = 172f;
            float x = SW / 2f - w / 2f;
            float y = SH - h - 40f;
            DrawPanel(new Rect(x, y, w, h), new Color(0.1f, 0.09f, 0.08f, 0.97f), new Color(0.78f, 0.6f, 0.26f));
            if (!string.IsNullOrEmpty(_dialogueSpeaker))
            {
                // Speaker name plate
                DrawRect(new Rect(x + 16f, y + 12f, 210f, 28f), new Color(0.22f, 0.16f, 0.07f, 0.95f));
                DrawRect(new Rect(x + 16f, y + 12f, 210f, 2f), new Color(0.78f, 0.6f, 0.26f));
                GUI.Label(new Rect(x + 26f, y + 13f, 200f, 26f), _dialogueSpeaker, _invHead);
            }
            // The body style is copied from _invText on each call, so the shared style is not
            // changed.
            GUIStyle body = new GUIStyle(_invText) { fontSize = 16, wordWrap = true };
            GUI.Label(new Rect(x + 22f, y + 50f, w - 44f, h - 76f), _dialogueText, body);
            GUIStyle hint = new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleRight };
            GUI.Label(new Rect(x, y + h - 26f, w - 18f, 18f), "▸  E / Esc to close", hint);
        }
    }
}
