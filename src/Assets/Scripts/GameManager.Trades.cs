/*
 * Draws the town's trade screens with Unity's immediate-mode GUI: the apothecary, blacksmith,
 * weapon/armour vendor, gear screen, market, job board and rival house, plus the placement of
 * business and rival sign-posts in the Town scene. Each Draw method runs on every GUI pass against
 * the shared _party state and ends by calling CloseMenu or OpenMenu when its buttons are pressed.
 * The vendor, gear, market and job-board screens only record which button was clicked while laying
 * out, then change gold, wares or materials after EndArea, so no list changes while it is being
 * iterated. DrawRival and RebuildBusinessPlots work together: a buyout records the rival as gone
 * and then rebuilds the plots so the town's signs match.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.SceneManagement;
using QuataZo.Combat;
using QuataZo.World;
using QuataZo.Professions;

namespace QuataZo
{
public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// The apothecary — potions and scrolls of passage. Closes with Esc.
    /// </summary>
    private void DrawShop()
    {
        GUILayout.BeginArea(BeginGuildPanel("◈   A P O T H E C A R Y   ◈", 380, 280));
        GUILayout.Label($"Gold  {_party.Gold}        Potions  {_party.Potions}", _invGold);
        GUILayout.Space(10);
        // The gold check follows the button, so a click the party can't afford simply does
        // nothing; the button is drawn either way.
        if (GUILayout.Button($"Buy Potion  —  {PotionPrice}g", _invBtn) && _party.Gold >= PotionPrice)
        { _party.Gold -= PotionPrice; _party.Potions++; }
        // Five potions bought together cost this flat amount instead of five separate PotionPrice
        // charges.
        const int fivePotionsPrice = 50;
        if (GUILayout.Button($"Buy 5 Potions  —  {fivePotionsPrice}g", _invBtn) && _party.Gold >= fivePotionsPrice)
        { _party.Gold -= fivePotionsPrice; _party.Potions += 5; }
        if (GUILayout.Button("Buy Scroll of Passage  —  60g   (T warps you to Town)", _invBtn) && _party.Gold >= 60)
        { _party.Gold -= 60; _party.PassageScrolls++; }
        GUILayout.Label($"Scrolls of Passage owned:  {_party.PassageScrolls}", _invSmall);
        GUILayout.Space(8);
        GUILayout.Label($"A potion restores {BattleSystem.PotionHeal} HP in battle.", _invSmall);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
        GUILayout.EndArea();
    }

    /// <summary>
    /// The town Blacksmith — the workshop. Spend ore to forge gear;
    /// recipes unlock with smith level.
    /// </summary>
    private void DrawBlacksmith()
    {
        PlayerParty p = _party;

        GUILayout.BeginArea(BeginGuildPanel("◈   B L A C K S M I T H   ◈", 520, 470));
        // Progress shows SmithXP modulo 100, e.g. 250 XP reads as 50/100.
        GUILayout.Label($"Smith Lv {p.SmithLevel}    ({p.SmithXP % 100}/100 to next)", _invGold);
        GUILayout.Label($"Ore — Iron {p.MaterialCount("Iron Ore")}   Silver {p.MaterialCount("Silver Ore")}   Mithril {p.MaterialCount("Mithril Ore")}   Froststeel {p.MaterialCount("Froststeel Ore")}", _invText);
        GUILayout.Space(6f);

        _bizScroll = GUILayout.BeginScrollView(_bizScroll);
        foreach (CraftRecipe r in Blacksmith.Recipes)
        {
            // Recipes above the smith's level are listed as a greyed label with their required
            // level, so they are shown but cannot be forged.
            if (p.SmithLevel < r.ReqLevel)
            { GUILayout.Label($"   · {r.Name}   (needs Smith Lv {r.ReqLevel})", _invSmall); continue; }
            // The button is greyed unless the bag holds enough of the recipe's input ore;
            // GUI.enabled is reset to true right after so later controls stay clickable.
            GUI.enabled = p.MaterialCount(r.Input) >= r.InputCount;
            if (GUILayout.Button($"Forge {r.Name}  ·  {r.InputCount} {r.Input}  →  {WareBonusText(r.Atk, r.Def, r.Hp)}", _invBtn))
                StartForge(r);
            GUI.enabled = true;
        }
        GUILayout.EndScrollView();

        if (GUILayout.Button("Manage Gear  (G)", _invBtn)) OpenMenu(Menu.Gear);
        if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
        GUILayout.EndArea();
    }

    /// <summary>
    /// A town merchant who buys the player's weapons or armour, one kind
    /// per merchant.
    /// </summary>
    private void DrawVendor()
    {
        PlayerParty p = _party;
        string sellKind = _vendorType == WareType.Weapon ? "weapons" : "armour";

        GUILayout.BeginArea(BeginGuildPanel("◈   " + _vendorTitle.ToUpper() + "   ◈", 460, 420));
        GUILayout.Label($"Buys {sellKind}.        Your gold  {p.Gold}", _invGold);
        GUILayout.Space(6f);

        // sellIdx remembers a single clicked ware; lots and coin total every ware of this vendor's
        // type for the sell-all button, e.g. two weapons worth 30g and 45g give "2 for 75g".
        int sellIdx = -1, lots = 0, coin = 0;
        bool any = false;
        _bizScroll = GUILayout.BeginScrollView(_bizScroll);
        for (int i = 0; i < p.Wares.Count; i++)
        {
            if (p.Wares[i].Type != _vendorType) continue;
            any = true; lots++; coin += p.Wares[i].Value;
            Ware w = p.Wares[i];
            if (GUILayout.Button($"Sell {w.Name}  ({WareBonusText(w.Atk, w.Def, w.Hp)})  —  {w.Value}g", _invBtn))
                sellIdx = i;
        }
        if (!any) GUILayout.Label($"You have no {sellKind} to sell. Forge some at the blacksmith first.", _invText);
        GUILayout.EndScrollView();

        // The && skips drawing the sell-all button when nothing of this type is in the bag.
        bool sellAll = any && GUILayout.Button($"Sell all {sellKind}  ({lots} for {coin}g)", _invBtn);
        if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
        GUILayout.EndArea();

        // Sell-all wins over a single-item click in the same frame; it credits the total summed
        // during this pass, then removes every ware of the vendor's type.
        if (sellAll)
        {
            p.Gold += coin;
            p.Wares.RemoveAll(wr => wr.Type == _vendorType);
        }
        else if (sellIdx >= 0)
        {
            p.Gold += p.Wares[sellIdx].Value;
            p.Wares.RemoveAt(sellIdx);
        }
    }


    /// <summary>
    /// Lists only the positive bonuses, e.g. (5, 0, 20) gives "+5 atk, +20 HP"; if all three are
    /// zero or below it returns "no bonus".
    /// </summary>
    static string WareBonusText(int atk, int def, int hp)
    {
        List<string> bits = new List<string>();
        if (atk > 0) bits.Add($"+{atk} atk");
        if (def > 0) bits.Add($"+{def} def");
        if (hp > 0) bits.Add($"+{hp} HP");
        return bits.Count > 0 ? string.Join(", ", bits) : "no bonus";
    }

    /// <summary>
    /// G — Gear: see what you have equipped, swap gear in and out.
    /// (Also reachable at the blacksmith.)
    /// </summary>
    private void DrawGear()
    {
        PlayerParty p = _party;
        Combatant h = p.Hero;

        GUILayout.BeginArea(BeginGuildPanel("◈   G E A R   ◈", 480, 450));
        GUILayout.Label($"ATK {h.Stats.attack}   DEF {h.Stats.defense}   Max HP {h.Stats.maxHP}", _invGold);
        GUILayout.Label($"equipped gear adds +{p.EquipAtk} atk, +{p.EquipDef} def, +{p.EquipHp} HP      ·      press I for the full screen", _invSmall);
        GUILayout.Space(6f);

        _bizScroll = GUILayout.BeginScrollView(_bizScroll);

        // --- worn gear ---
        int removeAt = -1;
        // Labels are read by equipment slot index, and that same index is cast to
        // PlayerParty.EquipPos when unequipping.
        string[] names = { "Weapon", "Shield", "Helmet", "Amulet", "Chest", "Legs", "Boots", "Gloves", "Ring I", "Ring II" };
        GUILayout.Label("EQUIPPED", _invHead);
        for (int s = 0; s < p.Equipped.Length; s++)
        {
            Ware? worn = p.Equipped[s];
            GUILayout.BeginHorizontal();
            GUILayout.Label(names[s] + ":  " + (worn.HasValue ? worn.Value.Name + "  (" + WareBonusText(worn.Value.Atk, worn.Value.Def, worn.Value.Hp) + ")" : "—"), worn.HasValue ? _invText : _invSmall);
            GUILayout.FlexibleSpace();
            if (worn.HasValue && GUILayout.Button("Unequip", _invBtn, GUILayout.Width(86)))
                removeAt = s;
            GUILayout.EndHorizontal();
        }

        // --- the bag ---
        GUILayout.Space(8f);
        GUILayout.Label("BAG", _invHead);
        int equipAt = -1;
        bool any = false;
        for (int i = 0; i < p.Wares.Count; i++)
        {
            Ware w = p.Wares[i];
            any = true;
            // Wares the hero cannot equip stay listed with their required level, but their Equip
            // button is disabled.
            bool ok = p.CanEquip(w);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{w.Name}  [{w.Slot}]  {WareBonusText(w.Atk, w.Def, w.Hp)}" + (ok ? "" : $"  (needs Lv {w.ReqLevel})"),
                Styled(RarityColor(w.Name)));
            GUILayout.FlexibleSpace();
            GUI.enabled = ok;
            if (GUILayout.Button("Equip", _invBtn, GUILayout.Width(70))) equipAt = i;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        if (!any) GUILayout.Label("(empty — forge or loot some gear)", _invSmall);
        GUILayout.EndScrollView();

        if (GUILayout.Button("Close   (Esc / G)", _invBtn)) CloseMenu();
        GUILayout.EndArea();

        // An unequip click takes priority over an equip click made in the same pass; both run
        // after the layout is finished.
        if (removeAt >= 0) p.Unequip((PlayerParty.EquipPos)removeAt);
        else if (equipAt >= 0) p.Equip(equipAt);
    }

    /// <summary>
    /// The Market — sell raw goods you can't use. Prices fall as you flood
    /// the market and recover over time; guild standing adds a bonus.
    /// </summary>
    private void DrawMarket()
    {
        PlayerParty p = _party;
        // Market pressure is decayed on every draw, before any price below is computed.
        p.DecayMarket();
        // gbon is a price multiplier; the header shows it as a percentage, so 1.1 reads as +10%.
        float gbon = Guild.MarketBonus(p.GuildStanding);

        GUILayout.BeginArea(BeginGuildPanel("◈   M A R K E T   ◈", 560, 500));
        GUILayout.Label($"Gold  {p.Gold}        Guild bonus  +{Mathf.RoundToInt((gbon - 1f) * 100f)}%", _invGold);
        GUILayout.Label("Sell raw goods for coin. Prices fall as you flood the market, and recover over time.", _invSmall);
        GUILayout.Space(8f);

        string sellOne = null, sellAll = null;
        bool any = false;

        _marketScroll = GUILayout.BeginScrollView(_marketScroll);
        // Only materials listed in Market.Base that the party holds get a row.
        foreach (KeyValuePair<string, int> kv in Market.Base)
        {
            int have = p.MaterialCount(kv.Key);
            if (have <= 0) continue;
            any = true;
            // The unit price combines that good's current pressure with the guild multiplier.
            int unit = Market.Price(kv.Key, p.Pressure(kv.Key), gbon);
            GUILayout.BeginHorizontal(_invCard);
            GUILayout.Label(kv.Key, _invHead, GUILayout.Width(150));
            GUILayout.Label($"×{have}", _invText, GUILayout.Width(54));
            GUILayout.Label($"@ {unit}g", _invGold, GUILayout.Width(78));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Sell 1", _invBtn, GUILayout.Width(64))) sellOne = kv.Key;
            if (GUILayout.Button("Sell all", _invBtn, GUILayout.Width(78))) sellAll = kv.Key;
            GUILayout.EndHorizontal();
        }
        if (!any)
            GUILayout.Label("You have no raw goods to sell. Gather, mine, or run a business.", _invText);
        GUILayout.EndScrollView();

        GUILayout.FlexibleSpace();
        int trophies = 0;
        foreach (string t in Market.TrophyNames) trophies += p.MaterialCount(t);
        // The trophy button is drawn only when at least one trophy is held, counting every name in
        // Market.TrophyNames.
        bool sellTrophies = trophies > 0 && GUILayout.Button($"★  Sell every trophy   (×{trophies})", _invBtn, GUILayout.Height(30f));
        if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
        GUILayout.EndArea();

        // One action per pass, in this order: sell all trophies, sell one, sell all of a good.
        // Sound and toast only play when SellToMarket reports earnings above zero.
        if (sellTrophies)
        {
            int earned = 0;
            foreach (string t in Market.TrophyNames)
            {
                int q = p.MaterialCount(t);
                // Trophies are sold one name at a time and their earnings added together, so each
                // SellToMarket call applies its own pricing.
                if (q > 0) earned += p.SellToMarket(t, q);
            }
            if (earned > 0)
            { AudioManager.Instance.PlaySfx("gold"); Toast($"★ Trophies sold for {earned}g!"); }
        }
        else if (sellOne != null)
        {
            int earned = p.SellToMarket(sellOne, 1);
            if (earned > 0) { AudioManager.Instance.PlaySfx("gold"); Toast($"Sold 1 {sellOne} for {earned}g."); }
        }
        else if (sellAll != null)
        {
            int earned = p.SellToMarket(sellAll, p.MaterialCount(sellAll));
            if (earned > 0) { AudioManager.Instance.PlaySfx("gold"); Toast($"Sold {sellAll} for {earned}g."); }
        }
    }

    /// <summary>
    /// The job board — guild contracts and standing rank.
    /// Fulfilling a contract spends materials from your bag for gold +
    /// standing.
    /// </summary>
    private void DrawContracts()
    {
        PlayerParty p = _party;
        // The board is topped up every time it is drawn, and again after a contract is fulfilled.
        p.RefillContracts();

        GUILayout.BeginArea(BeginGuildPanel("◈   J O B   B O A R D   ◈", 560, 500));
        // When standing has reached the next threshold, the header shows "(max rank)" instead of
        // the next target.
        int next = Guild.NextThreshold(p.GuildStanding);
        GUILayout.Label($"{Guild.RankName(p.GuildStanding)}   ·   {p.GuildStanding} standing" +
                        (p.GuildStanding < next ? $"   (next rank at {next})" : "   (max rank)"), _invGold);
        GUILayout.Label("Deliver goods from your bag to earn gold + guild standing.", _invSmall);
        GUILayout.Space(8f);

        int fulfil = -1;
        for (int i = 0; i < p.Contracts.Count; i++)
        {
            Contract c = p.Contracts[i];
            bool have = p.CanFulfill(c);
            GUILayout.BeginHorizontal(_invCard);
            GUILayout.BeginVertical();
            GUILayout.Label(c.Title, _invHead);
            GUILayout.Label($"reward  {c.RewardGold}g   +{c.RewardStanding} standing      have {p.MaterialCount(c.Material)}/{c.Count}", _invText);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // Fulfill is enabled only when CanFulfill agrees; the button text switches to "Need
            // more" otherwise.
            GUI.enabled = have;
            if (GUILayout.Button(have ? "Fulfill" : "Need more", _invBtn, GUILayout.Width(104), GUILayout.Height(38)))
                fulfil = i;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
        if (p.Contracts.Count == 0)
            GUILayout.Label("(no contracts available)", _invText);

        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
        GUILayout.EndArea();

        if (fulfil >= 0)
        {
            // The contract is read before Fulfill so the toast can show its reward even after the
            // board changes.
            Contract c = p.Contracts[fulfil];
            if (p.Fulfill(c))
            {
                AudioManager.Instance.PlaySfx("gold");
                Toast($"Contract done: +{c.RewardGold}g, +{c.RewardStanding} standing!");
                p.RefillContracts();
            }
        }
    }

    /// <summary>
    /// Place sign-posted plots on the town's vacant lots, one per plot.
    /// </summary>
    void RebuildBusinessPlots()
    {
        // Plots are placed only in the scene named "Town" and only once the interactables list
        // exists.
        if (SceneManager.GetActiveScene().name != "Town") return;
        if (_interactables == null) return;

        // Earlier plot, rival and visiting-merchant entries are removed first, so calling this
        // again, as a buyout does, replaces the signs instead of duplicating them.
        _interactables.RemoveAll(it => it.kind == Menu.Empire);
        _interactables.RemoveAll(it => it.kind == Menu.Rival);
        _interactables.RemoveAll(it => it.kind == Menu.Dialogue && it.speaker == "Visiting Merchant");

        // BusinessPlots.Build decides the layout from the party, the solid map, the solid marker
        // and the co-op session's world shops.
        List<BusinessPlots.PlotInfo> plan = BusinessPlots.Build(_party, _solid, SolidMarker(), CoopSession.Instance.WorldShops);
        foreach (BusinessPlots.PlotInfo info in plan)
        {
            // A plot with dialog text becomes a talkable sign with the speaker "Visiting
            // Merchant"; that speaker name is what the cleanup above matches on.
            if (info.dialog != null)   // a co-op friend's idea, running a stall in your town
            {
                _interactables.Add(new Interactable
                {
                    pos = info.signPos, radius = 1.6f, kind = Menu.Dialogue, label = info.label,
                    text = info.dialog, speaker = "Visiting Merchant",
                });
                continue;
            }
            // Other plots open the Empire menu when they carry a business index of 0 or more, and
            // the Rival menu otherwise, with the rival's index attached.
            _interactables.Add(new Interactable
            {
                pos = info.signPos, radius = 1.6f,
                kind = info.bizIndex >= 0 ? Menu.Empire : Menu.Rival,
                label = info.label, index = info.rivalIndex,
            });
        }
    }

    /// <summary>
    /// A rival house — who they are, how strong they've grown, and the
    /// two ways to fight it: sabotage (chance-based, gold-priced, with a
    /// cooldown) or buying them out (guaranteed, expensive).
    /// </summary>
    private void DrawRival()
    {
        RivalDef[] all = Rivals.All;
        // An out-of-range rival selection closes the menu rather than drawing.
        if (_rivalSel < 0 || _rivalSel >= all.Length) { CloseMenu(); return; }
        RivalDef r = all[_rivalSel];
        PlayerParty p = _party;

        GUILayout.BeginArea(BeginGuildPanel("✦   R I V A L   H O U S E   ✦", 480, 430));
        GUILayout.Space(6f);
        GUILayout.Label($"{r.Name}", _invHead);
        GUILayout.Label(r.Blurb, _invText);
        GUILayout.Space(8f);

        string kinds = "";
        // Builds a comma-separated list of the catalog names of the businesses this house runs.
        foreach (BusinessKind k in r.Kinds) kinds += (kinds == "" ? "" : ", ") + BusinessCatalog.Get(k).Name;
        GUILayout.Label($"Runs:  {kinds}", _invText);
        GUILayout.Label($"Floods the market with:  {string.Join(", ", r.Goods)}  (your sale prices suffer)", _invText);
        GUILayout.Space(8f);

        int str = Rivals.Strength(p, r.Id);
        Rect sbar = GUILayoutUtility.GetRect(0, 16f, GUILayout.ExpandWidth(true));
        // Strength is a percentage drawn as a fill fraction; above 65 the bar turns redder.
        DrawBar(sbar, str / 100f, str > 65 ? new Color(0.70f, 0.25f, 0.20f) : new Color(0.75f, 0.55f, 0.20f), $"House strength  {str}%");

        GUILayout.Space(6f);
        GUILayout.Label("Hire saboteurs to weaken the house — each strike cuts their market flooding AND their asking price. Careful: caught saboteurs cost you guild standing.", _invSmall);
        GUILayout.FlexibleSpace();

        int sabCost = Rivals.SabotageCost(r);
        double cd = Rivals.SabotageCooldownLeft(p, r.Id);
        // Sabotage is clickable only when its cooldown has run out, house strength is above 25,
        // and the party can afford it.
        GUI.enabled = cd <= 0 && str > 25 && p.Gold >= sabCost;
        // The label gives precedence to the strength floor, then the cooldown shown in whole
        // minutes, then the price and success odds.
        if (GUILayout.Button(str <= 25 ? "The house can sink no lower" :
                             cd > 0 ? $"Saboteurs regrouping…  ({cd:0}m)" :
                             $"☠  Hire saboteurs  —  {sabCost}g  ({Rivals.SabotageSuccessChance:P0} odds)", _invBtn, GUILayout.Height(30)))
        {
            // Rivals.Sabotage applies the outcome and returns the message; a message containing
            // "CAUGHT" picks the hurt sound instead of the sword sound.
            string msg = Rivals.Sabotage(p, r);
            AudioManager.Instance.PlaySfx(msg.Contains("CAUGHT") ? "hurt" : "sword");
            Toast(msg, 5f);
            // The outcome is saved at once, after the strike has been applied.
            GameSession.Instance.SaveGame();
        }

        GUI.enabled = true;
        GUILayout.Space(4f);
        int price = Rivals.BuyoutPrice(p, r);
        GUI.enabled = p.Gold >= price;
        // BuyoutPrice can fall below the house's listed cost; the label then shows both prices.
        string priceNote = price < r.BuyoutCost ? $"{price}g  (was {r.BuyoutCost}g)" : $"{price}g";
        if (GUILayout.Button($"Buy out {r.Name}  —  {priceNote}", _invBtn, GUILayout.Height(34)))
        {
            // A buyout takes the gold, records the rival as gone, grants 15 guild standing,
            // rebuilds the town plots so the house's sign updates, saves, and closes the menu.
            p.Gold -= price;
            p.RivalsGone.Add(r.Id);
            p.GuildStanding += 15;
            AudioManager.Instance.PlaySfx("gold");
            Toast(r.Name + " sells out to you" + (price < r.BuyoutCost ? " — at a broken man's price" : "") + ". The guild takes note (+15 standing).", 4f);
            RebuildBusinessPlots();
            GameSession.Instance.SaveGame();
            CloseMenu();
        }

        GUI.enabled = true;
        if (GUILayout.Button("Leave   (Esc)", _invBtn, GUILayout.Height(28f))) CloseMenu();
        GUILayout.EndArea();
    }
}
}
