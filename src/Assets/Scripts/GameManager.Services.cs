/*
 * Draws the town service panels with Unity's immediate-mode GUI: the business overview and the
 * Steward shop, the outfitter, the mysterious trader, the skill trainer, and the toast messages
 * shown over the game. Each panel records any button click in local variables while it lays itself
 * out. After EndArea it applies at most one action, checking gold and limits again before changing
 * the shared _party state, so no list is changed while it is still being drawn. Both business
 * panels share CollectBusiness, and they call RebuildBusinessPlots only after a hire, an upgrade
 * or a purchase. Messages go through Toast, and DrawToasts draws them, fades them and drops them
 * once they expire.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    public partial class GameManager : MonoBehaviour
    {
        private void DrawEmpire()
        {
            GUILayout.BeginArea(BeginGuildPanel("◈   M Y   B U S I N E S S E S   ◈", 620, 560));
            float income = 0; int pending = 0;
            // The header totals are summed fresh on every draw from each business's own
            // GoldPerHour and PendingGold, so nothing is cached between frames.
            foreach (var b in _party.Businesses) { income += b.GoldPerHour; pending += b.PendingGold; }
            GUILayout.Label($"Gold  {_party.Gold}      Empire income  {income:0}g/h      Ready to collect  {pending}g", _invGold);
            GUILayout.Label("Your holdings appear as stalls around town — visit them, or manage everything here.", _invSmall);
            GUILayout.Space(6);

            // A value of -1 means no click this frame. Because the checks after EndArea form one
            // else-if chain, a single Collect click takes priority over Collect ALL, then hire,
            // then upgrade.
            int collectOne = -1, hireOne = -1, upgradeOne = -1; bool collectAll = false;
            _empireScroll = GUILayout.BeginScrollView(_empireScroll);
            if (_party.Businesses.Count == 0)
                GUILayout.Label("You own nothing yet. The Steward at the plaza sells enterprises.", _invText);
            for (int i = 0; i < _party.Businesses.Count; i++)
            {
                var b = _party.Businesses[i]; var d = b.Def;
                GUILayout.BeginVertical(_invCard);
                GUILayout.BeginHorizontal();
                GUILayout.Label(d.Name, _invHead, GUILayout.Width(180));
                // Only businesses at index 9 or later, meaning the tenth one onward, get the note
                // that no plot is left.
                GUILayout.Label($"Lv {b.Level}   ·   staff {b.Workers}/{b.MaxWorkers}" + (i >= 9 ? "   ·   (no plot: town is full)" : ""), _invText);
                GUILayout.EndHorizontal();
                // A refiner's rate is shown as a conversion, for example "3 Input → 1.5
                // Material/h", and the count is left out when InputUnits is 1. The "0.#" format
                // keeps at most one decimal, so 2.0 is shown as "2".
                string rate = b.IsRefiner
                    ? $"{(b.InputUnits > 1 ? b.InputUnits.ToString() + " " : "")}{d.Input} → {b.MaterialPerHour:0.#} {d.Material}/h"
                    : $"{b.GoldPerHour}g/h" + (string.IsNullOrEmpty(d.Material) ? "" : $" + {b.MaterialPerHour:0.#} {d.Material}/h");
                // The fill is accrued hours divided by the accrual cap, clamped to the range 0 to
                // 1. For example, 3 hours against a 6-hour cap gives 0.5, which is drawn as "bank
                // 50%".
                float frac = Mathf.Clamp01((float)(b.HoursAccrued() / Professions.BusinessCatalog.MaxAccrueHours));
                GUILayout.Label("rate  " + rate, _invText);
                // Reserves a 12-pixel row that stretches to the card width. The fill is inset by 1
                // pixel on each side, so its width is (width − 2) × frac.
                var barR = GUILayoutUtility.GetRect(10, 12, GUILayout.ExpandWidth(true));
                DrawRect(barR, new Color(0.05f, 0.05f, 0.06f, 0.9f));
                // At 0.99 or higher the fill turns red and the label asks the player to collect,
                // so a bank that is only a few minutes short of the cap already counts as full.
                DrawRect(new Rect(barR.x + 1, barR.y + 1, (barR.width - 2) * frac, barR.height - 2), frac >= 0.99f ? new Color(0.9f, 0.35f, 0.25f) : new Color(0.85f, 0.7f, 0.25f));
                GUI.Label(barR, frac >= 0.99f ? "  bank FULL — collect!" : $"  bank {frac * 100:0}%", _invSmall);
                // For a refiner, the ready amount is capped by how many batches the input stock
                // can pay for, using integer division. With 5 pending, 7 in stock and 3 units per
                // batch it shows min(5, 2) = 2, the same sum that CollectBusiness uses.
                GUILayout.Label(b.IsRefiner
                    ? $"+{Mathf.Min(b.PendingMaterial, _party.MaterialCount(d.Input) / b.InputUnits)} {d.Material} ready   (stock {_party.MaterialCount(d.Input)} {d.Input})"
                    : $"+{b.PendingGold}g ready" + (string.IsNullOrEmpty(d.Material) ? "" : $", +{b.PendingMaterial} {d.Material}"), _invText);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Collect", _invBtn)) collectOne = i;
                // GUI.enabled only greys out the button. The spend itself is guarded again when
                // the click is applied below.
                GUI.enabled = b.CanHire && _party.Gold >= b.NextWorkerCost;
                if (GUILayout.Button(b.CanHire ? $"Hire staff ({b.NextWorkerCost}g)" : "Staff full", _invBtn)) hireOne = i;
                GUI.enabled = _party.Gold >= b.UpgradeCost;
                if (GUILayout.Button($"Upgrade ({b.UpgradeCost}g)", _invBtn)) upgradeOne = i;
                // Resets GUI.enabled so the disabled state does not carry over to the next card or
                // to the footer buttons.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (_party.Businesses.Count > 0 && GUILayout.Button("Collect ALL", _invBtn, GUILayout.Height(28))) collectAll = true;
            if (GUILayout.Button("Close   (Esc)", _invBtn, GUILayout.Height(28))) CloseMenu();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            bool changed = false;
            // The lists and gold are changed only here, after the panel is closed. The index saved
            // during layout still points at the same business because the list does not change in
            // between.
            if (collectOne >= 0) CollectBusiness(_party.Businesses[collectOne]);
            else if (collectAll) { foreach (var b in _party.Businesses) CollectBusiness(b); }
            else if (hireOne >= 0)
            {
                var b = _party.Businesses[hireOne];
                // Checks hiring room and gold again before it deducts the cost and adds a worker.
                if (b.CanHire && _party.Gold >= b.NextWorkerCost) { _party.Gold -= b.NextWorkerCost; b.Workers++; Toast($"Hired a worker — {b.Def.Name} now has {b.Workers}."); changed = true; }
            }
            else if (upgradeOne >= 0)
            {
                var b = _party.Businesses[upgradeOne];
                if (_party.Gold >= b.UpgradeCost) { _party.Gold -= b.UpgradeCost; b.Level++; Toast($"{b.Def.Name} upgraded to Lv {b.Level}!"); changed = true; }
            }
            // Collecting never rebuilds the plots. Only a hire or an upgrade sets changed.
            if (changed) RebuildBusinessPlots();
        }

        private void CollectBusiness(Professions.Business b)
        {
            // gold and amount come from the business's own Collect, and the random rolls below may
            // then change them.
            var (gold, amount) = b.Collect();

            // Flavour: the odd good or bad pickup from a jammy or sloppy outfit.
            string flavour = null;
            // Random bonuses only apply to hauls above 5 gold or 2 material. The single roll gives
            // a 12% chance of +40%, an 8% chance of −30% and a 6% chance of +2 material, the last
            // only for businesses that have a Material. For example, 10 gold becomes 14 after a
            // bumper roll or 7 after spoilage.
            if (gold > 5 || amount > 2)
            {
                float roll = Random.value;
                if (roll < 0.12f) { gold = Mathf.RoundToInt(gold * 1.4f); amount = Mathf.RoundToInt(amount * 1.4f); flavour = $"A bumper stretch at the {b.Def.Name} (+40%)!"; }
                else if (roll < 0.2f) { gold = Mathf.RoundToInt(gold * 0.7f); amount = Mathf.RoundToInt(amount * 0.7f); flavour = $"Spoilage at the {b.Def.Name} (−30%)."; }
                else if (roll < 0.26f && !string.IsNullOrEmpty(b.Def.Material)) { _party.AddMaterial(b.Def.Material, 2); flavour = $"Your {b.Def.Name} staff set aside a little extra (+2 {b.Def.Material})."; }
            }

            // Gold is credited before any material is handled, and refiners take this step too.
            _party.Gold += gold;
            string mat = b.Def.Material; int matGained = 0;
            if (!string.IsNullOrEmpty(mat) && amount > 0)
            {
                // A refiner turns its pending amount into output only as far as its input stock
                // allows. With amount 4, a stock of 10 and 3 units per batch, made is min(4, 3) =
                // 3, so 9 inputs are spent and 1 is left.
                if (b.IsRefiner)
                {
                    int per = b.InputUnits;
                    int made = Mathf.Min(amount, _party.MaterialCount(b.Def.Input) / per);
                    if (made > 0) { _party.SpendMaterial(b.Def.Input, made * per); _party.AddMaterial(mat, made); }
                    matGained = made;   // stock ran dry → the difference is wasted (empty pantry)
                }
                else { matGained = amount; _party.AddMaterial(mat, matGained); }
            }

            // The toast lists only the parts that are above zero and stays up for 3.5 seconds
            // instead of 1.5 when there is flavour text. The +2 bonus from the roll is added
            // directly to the party and is not part of matGained, so it does not count toward this
            // total.
            if (gold > 0 || matGained > 0)
            {
                AudioManager.Instance.PlaySfx("gold");
                Toast("Collected " + (gold > 0 ? gold + "g" : "") + (gold > 0 && matGained > 0 ? " + " : "") + (matGained > 0 ? matGained + " " + mat : "") + $" from the {b.Def.Name}." + (flavour != null ? "  " + flavour : ""), flavour != null ? 3.5f : 1.5f);
            }
            else if (b.IsRefiner) Toast($"The {b.Def.Name} is idle — supply it with {b.Def.Input}.");
            else Toast($"The {b.Def.Name} has nothing ready yet.");
        }

        /// <summary>
        /// The Steward panel lists the businesses the player owns, with the same collect, hire and
        /// upgrade controls as the overview, followed by every catalog entry not yet owned. It
        /// applies clicks with the same deferred pattern and adds buying to it.
        /// </summary>
        private void DrawBusiness()
        {

            GUILayout.BeginArea(BeginGuildPanel("◈   S T E W A R D   ◈", 580, 560));
            GUILayout.Label($"Gold  {_party.Gold}        Guild  {Professions.Guild.RankName(_party.GuildStanding)}  ({_party.GuildStanding})", _invGold);
            GUILayout.Label("Enterprises earn gold + materials while you're away (banks up to 6h).", _invSmall);
            GUILayout.Space(6);

            // Shares _bizScroll with the outfitter and trader panels, so the scroll position
            // carries over between them.
            _bizScroll = GUILayout.BeginScrollView(_bizScroll);
            int collectOne = -1, hireOne = -1, upgradeOne = -1; int buyKind = -1; bool collectAll = false;

            if (_party.Businesses.Count == 0)
                GUILayout.Label("You own no businesses yet — buy one below to earn passive income.", _invText);
            else
            {
                GUILayout.Label("OWNED", _invHead);
                for (int i = 0; i < _party.Businesses.Count; i++)
                {
                    var b = _party.Businesses[i]; var d = b.Def;
                    GUILayout.BeginVertical(_invCard);
                    GUILayout.Label($"{d.Name}      Lv {b.Level}      Workers {b.Workers}/{b.MaxWorkers}", _invHead);
                    // Earning line varies by enterprise type.
                    string rate;
                    // Gives the same rate text as DrawEmpire but with wider spacing and "gold/h"
                    // written out.
                    if (!b.IsRefiner)
                        rate = $"{b.GoldPerHour} gold/h" + (string.IsNullOrEmpty(d.Material) ? "" : $"   + {b.MaterialPerHour:0.#} {d.Material}/h");
                    else
                    {
                        string yieldBit = b.InputUnits > 1 ? $"{b.InputUnits} " : "";
                        rate = $"{yieldBit}{d.Input} → {b.MaterialPerHour:0.#} {d.Material}/h";
                    }
                    GUILayout.Label("rate  " + rate, _invText);
                    string ready;
                    if (b.IsRefiner)
                    {
                        int stock = _party.MaterialCount(d.Input);
                        // The ready amount is capped by stock / InputUnits, just as in DrawEmpire.
                        ready = $"+{Mathf.Min(b.PendingMaterial, stock / b.InputUnits)} {d.Material}   (stock: {stock} {d.Input})";
                    }
                    else ready = $"+{b.PendingGold}g" + (string.IsNullOrEmpty(d.Material) ? "" : $", +{b.PendingMaterial} {d.Material}");
                    // The FULL tag depends on IsFull and is never shown for refiners.
                    GUILayout.Label("ready  " + ready + (b.IsFull && !b.IsRefiner ? "   (FULL!)" : ""), _invText);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Collect", _invBtn)) collectOne = i;
                    GUI.enabled = b.CanHire && _party.Gold >= b.NextWorkerCost;
                    if (GUILayout.Button(b.CanHire ? $"Hire ({b.NextWorkerCost}g)" : "Staff full", _invBtn)) hireOne = i;
                    GUI.enabled = _party.Gold >= b.UpgradeCost;
                    if (GUILayout.Button($"Upgrade ({b.UpgradeCost}g)", _invBtn)) upgradeOne = i;
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                }
                // Collect ALL is drawn only inside the owned branch, so it appears only when at
                // least one business is owned.
                if (GUILayout.Button("Collect ALL", _invBtn)) collectAll = true;
            }

            // Shop listing.
            GUILayout.Space(8);
            GUILayout.Label("FOR SALE", _invHead);
            foreach (var d in Professions.BusinessCatalog.All)
            {
                // Only unowned enterprises show.
                if (_party.OwnsBusiness(d.Kind)) continue;
                GUILayout.BeginVertical(_invCard);
                GUILayout.Label($"{d.Name}      {d.BuyPrice}g", _invHead);
                // Catalog entries use the fields of their definition, InputCount and MatPerHour.
                // An entry with a non-empty Input is shown in the conversion form.
                GUILayout.Label((!string.IsNullOrEmpty(d.Input)
                    ? $"{(d.InputCount > 1 ? d.InputCount.ToString() + " " : "")}{d.Input} → {d.MatPerHour:0.#} {d.Material}/h"
                    : $"{d.GoldPerHour}g/h" + (string.IsNullOrEmpty(d.Material) ? "" : $"   + {d.MatPerHour:0.#} {d.Material}/h"))
                    + $"   ·   {d.Desc}", _invText);
                GUI.enabled = _party.Gold >= d.BuyPrice;
                // The kind is saved as an int so that -1 can mean no purchase. It is cast back to
                // BusinessKind when the purchase is applied.
                if (GUILayout.Button($"Buy ({d.BuyPrice}g)", _invBtn)) buyKind = (int)d.Kind;
                GUI.enabled = true;
                GUILayout.EndVertical();
            }

            GUILayout.EndScrollView();
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();

            bool changed = false;
            if (collectOne >= 0) CollectBusiness(_party.Businesses[collectOne]);
            else if (collectAll) { foreach (var b in _party.Businesses) CollectBusiness(b); }
            else if (hireOne >= 0)
            {
                var b = _party.Businesses[hireOne];
                if (b.CanHire && _party.Gold >= b.NextWorkerCost) { _party.Gold -= b.NextWorkerCost; b.Workers++; Toast($"Hired a worker — {b.Def.Name} now has {b.Workers}."); changed = true; }
            }
            else if (upgradeOne >= 0)
            {
                var b = _party.Businesses[upgradeOne];
                if (_party.Gold >= b.UpgradeCost) { _party.Gold -= b.UpgradeCost; b.Level++; Toast($"{b.Def.Name} upgraded to Lv {b.Level}!"); changed = true; }
            }
            else if (buyKind >= 0)
            {
                var d = Professions.BusinessCatalog.Get((Professions.BusinessKind)buyKind);
                // The new business is added after the catalog loop has finished. Then changed is
                // set, so RebuildBusinessPlots gives it a stall.
                if (_party.Gold >= d.BuyPrice) { _party.Gold -= d.BuyPrice; _party.Businesses.Add(new Professions.Business((Professions.BusinessKind)buyKind)); Toast($"Bought the {d.Name} — its stall just opened in town!"); changed = true; }
            }
            if (changed) RebuildBusinessPlots();
        }

        /// <summary>
        /// The outfitter lists the gear in Loot.Stock and offers the next backpack size. Items
        /// above the hero's level are shown as plain labels that cannot be clicked.
        /// </summary>
        private void DrawArmory()
        {

            GUILayout.BeginArea(BeginGuildPanel("◈   O U T F I T T E R   ◈", 500, 470));
            GUILayout.Label($"Gold  {_party.Gold}        Bag  {_party.Wares.Count}/{_party.BagCapacity}", _invGold);
            GUILayout.Space(6);
            // buyIdx holds more than one kind of value: -1 means nothing, 0 or more is an index
            // into Stock, and -100 or less is a backpack tier stored as -100 − t. For example,
            // tier 2 is stored as -102 and read back as -100 − (-102) = 2.
            int buyIdx = -1;
            _bizScroll = GUILayout.BeginScrollView(_bizScroll);
            for (int i = 0; i < Professions.Loot.Stock.Length; i++)
            {
                var s = Professions.Loot.Stock[i]; var d = s.Ware;
                if (_party.Hero.Level < s.ReqLevel) { GUILayout.Label($"   · {d.Name}   (needs Level {s.ReqLevel})", _invSmall); continue; }
                GUI.enabled = _party.Gold >= s.Price && !_party.BagFull;
                if (GUILayout.Button($"Buy {d.Name}  {WareBonusText(d.Atk, d.Def, d.Hp)}  —  {s.Price}g", _invBtn)) buyIdx = i;
                GUI.enabled = true;
            }
            // Backpack upgrade — the one permanent inventory investment.
            int nextTier = -1;
            // Picks the first tier, in array order, whose slot count is higher than the current
            // capacity. If there is none, the backpack is shown as fully upgraded.
            for (int t = 0; t < Combat.PlayerParty.BackpackTiers.Length; t++)
                if (Combat.PlayerParty.BackpackTiers[t].slots > _party.BagCapacity) { nextTier = t; break; }
            if (nextTier >= 0)
            {
                var (slots, cost) = Combat.PlayerParty.BackpackTiers[nextTier];
                GUI.enabled = _party.Gold >= cost;
                if (GUILayout.Button($"⊕ Bigger Backpack — {slots} slots  —  {cost}g", _invBtn)) buyIdx = -100 - nextTier;
                GUI.enabled = true;
            }
            else GUILayout.Label("Backpack: fully upgraded!", _invSmall);
            GUILayout.EndScrollView();
            GUILayout.Label(_party.BagFull ? "Bag full! Sell or equip gear to make room." : "Bought gear lands in your bag — equip with G or I.", _invSmall);
            if (GUILayout.Button("Manage Gear  (G)", _invBtn)) OpenMenu(Menu.Gear);
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();

            // Resolve the click after the panel is drawn.
            if (buyIdx <= -100)
            {
                var (slots, cost) = Combat.PlayerParty.BackpackTiers[-100 - buyIdx];
                // Capacity is set to the tier's slot count, not increased by it.
                if (_party.Gold >= cost) { _party.Gold -= cost; _party.BagCapacity = slots; Toast($"Backpack upgraded to {slots} slots!"); }
            }
            else if (buyIdx >= 0)
            {
                var s = Professions.Loot.Stock[buyIdx];
                // Checks gold and bag space again before adding the item straight to Wares.
                if (_party.Gold >= s.Price && !_party.BagFull) { _party.Gold -= s.Price; _party.Wares.Add(s.Ware); Toast($"Bought {s.Ware.Name} (-{s.Price}g)"); }
            }
        }

        /// <summary>
        /// The trader sells level-gated items from MysticStock and buys every Crystal Shard the
        /// player holds at 25 gold each. It has the same buy-after-draw pattern as the outfitter.
        /// </summary>
        private void DrawMystic()
        {
            GUILayout.BeginArea(BeginGuildPanel("✦   M Y S T E R I O U S   T R A D E R   ✦", 520, 460));
            GUILayout.Label("\"Rare wonders, drawn from the deep places of the world...\"", _invSmall);
            GUILayout.Label($"Gold  {_party.Gold}        Bag  {_party.Wares.Count}/{_party.BagCapacity}", _invGold);
            GUILayout.Space(6);
            int buyIdx = -1;
            _bizScroll = GUILayout.BeginScrollView(_bizScroll);
            for (int i = 0; i < Professions.Loot.MysticStock.Length; i++)
            {
                var s = Professions.Loot.MysticStock[i]; var d = s.Ware;
                if (_party.Hero.Level < s.ReqLevel) { GUILayout.Label($"   · {d.Name}   (needs Level {s.ReqLevel})", _invSmall); continue; }
                GUI.enabled = _party.Gold >= s.Price && !_party.BagFull;
                if (GUILayout.Button($"Buy {d.Name}  {WareBonusText(d.Atk, d.Def, d.Hp)}  —  {s.Price}g", _invBtn)) buyIdx = i;
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
            if (_party.BagFull) GUILayout.Label("(bag full — make room to buy)", _invSmall);

            // Sell crystals for gold.
            int crystals = _party.MaterialCount("Crystal Shard");
            bool sellCrystals = false;
            GUILayout.Label($"Crystal Shards: {crystals}   (I'll pay 25g each)", _invText);
            GUI.enabled = crystals > 0;
            // The price in the label is worked out from the count taken this frame, so 4 shards
            // show +100g.
            if (GUILayout.Button($"Sell all crystals  (+{crystals * 25}g)", _invBtn)) sellCrystals = true;
            GUI.enabled = true;
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();
            if (buyIdx >= 0)
            {
                var s = Professions.Loot.MysticStock[buyIdx];
                // Because && stops at the first false test, TryAddWare is only called when the
                // gold is enough. Gold is deducted only if the item was actually added.
                if (_party.Gold >= s.Price && _party.TryAddWare(s.Ware)) { _party.Gold -= s.Price; Toast($"Acquired {s.Ware.Name} (-{s.Price}g)"); }
            }
            else if (sellCrystals && crystals > 0)
            {
                // Sells the amount counted during this draw, so the gold paid matches the label
                // the player clicked.
                _party.Gold += crystals * 25;
                _party.SpendMaterial("Crystal Shard", crystals);
                Toast($"Sold {crystals} crystal shards (+{crystals * 25}g)");
            }
        }

        /// <summary>
        /// Each skill appears in one of four states, checked in this order: mastered, upgradeable,
        /// locked by level or learnable. The level check only applies while the rank is 0, so a
        /// skill the hero already knows can be ranked up at any level.
        /// </summary>
        private void DrawTraining()
        {
            GUILayout.BeginArea(BeginGuildPanel("✦   B A T T L E   T R A I N E R   ✦", 560, 560));
            GUILayout.Label("\"Strength is bought with sweat and gold. Bring both.\"", _invSmall);
            GUILayout.Label($"Gold  {_party.Gold}        Level  {_party.Hero.Level}", _invGold);
            GUILayout.Space(6);
            string chosen = null;
            _trainScroll = GUILayout.BeginScrollView(_trainScroll);
            foreach (var s in Combat.Skills.All)
            {
                int rank = _party.SkillRank(s.Id);
                if (rank >= s.MaxRank) GUILayout.Label($"★ {s.Name} {Combat.Skills.Roman(rank)}   —   mastered", _invGold);
                else if (rank > 0)
                {
                    // RankCosts and RankBlurb are indexed by the current rank. Rank 1 reads entry
                    // 1, the price of rank II, and learning a skill at rank 0 reads entry 0.
                    int cost = s.RankCosts[rank];
                    GUI.enabled = _party.Gold >= cost;
                    if (GUILayout.Button($"Upgrade {s.Name} {Combat.Skills.Roman(rank)} → {Combat.Skills.Roman(rank + 1)}   ·   {s.RankBlurb[rank]}   —   {cost}g", _invBtn)) chosen = s.Id;
                    GUI.enabled = true;
                }
                else if (_party.Hero.Level < s.UnlockLevel) GUILayout.Label($"   · {s.Name}   —   requires Level {s.UnlockLevel}", _invSmall);
                else
                {
                    int c0 = s.RankCosts[0];
                    GUI.enabled = _party.Gold >= c0;
                    if (GUILayout.Button($"Learn {s.Name}   ·   {s.RankBlurb[0]}   —   {c0}g", _invBtn)) chosen = s.Id;
                    GUI.enabled = true;
                }
                GUILayout.Space(2);
            }
            GUILayout.EndScrollView();
            GUILayout.Space(4);
            GUILayout.Label("New heroes know Attack, Defend and Fireball. The rest is earned.", _invSmall);
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();

            if (chosen != null)
            {
                var s = Combat.Skills.Get(chosen);
                // Reads the rank and cost again when the click is applied. The cost of the next
                // step is always RankCosts[current rank].
                int rank = _party.SkillRank(chosen); int cost = s.RankCosts[rank];
                if (_party.Gold >= cost)
                {
                    _party.Gold -= cost;
                    // Writing rank + 1 both learns a new skill, going from 0 to 1, and raises a
                    // known one.
                    _party.SkillRanks[chosen] = rank + 1;
                    AudioManager.Instance.PlaySfx("levelup");
                    Toast(rank == 0 ? $"Learned {s.Name}!  (-{cost}g)" : $"{s.Name} is now rank {Combat.Skills.Roman(rank + 1)}!  (-{cost}g)");
                }
            }
        }

        private void DrawToasts()
        {
            // Goes backwards so that RemoveAt does not skip the entry that moves into the removed
            // slot.
            for (int i = _toasts.Count - 1; i >= 0; i--)
                if (Time.time >= _toasts[i].until) _toasts.RemoveAt(i);
            if (_toasts.Count == 0) return;
            // Builds the toast style once, on first use, from _invGold. EnsureInvStyles runs first
            // so that _invGold exists before it is copied.
            EnsureInvStyles();
            if (_toastStyle == null)
                _toastStyle = new GUIStyle(_invGold) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = false };
            // Newest on top, stacked from just above the HUD.
            float y = SH * 0.6f + (_toasts.Count - 1) * 40;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                string msg = _toasts[i].text;
                // Fade out over the last FadeSeconds.
                float alpha = Mathf.Clamp01((_toasts[i].until - Time.time) / FadeSeconds);
                _measure.text = msg;
                // The width is the measured text plus 40 pixels of padding, but never less than
                // 260, and x centres the panel on the screen.
                float w = Mathf.Max(260f, _toastStyle.CalcSize(_measure).x + 40f);
                float h = 34f;
                float x = SW / 2 - w / 2;
                // Saves GUI.color and restores it after drawing, so the fade does not change how
                // later GUI elements are tinted.
                var prev = GUI.color; GUI.color = new Color(1f, 1f, 1f, alpha);
                DrawPanel(new Rect(x, y, w, h), new Color(0.10f, 0.09f, 0.08f, 0.94f), new Color(0.78f, 0.6f, 0.26f));
                GUI.Label(new Rect(x, y, w, h), msg, _toastStyle);
                GUI.color = prev;
                y -= 40f;
            }
        }
    }
}
