/*
 * Draws the game's immediate-mode menus on GameManager: the inventory screen, the forge timing
 * meter and the alchemist panel, plus the shared rectangle, bar, tooltip and colour helpers they
 * use. Every style and the 1x1 textures are built lazily by EnsureInvStyles, so each drawing entry
 * point calls it before touching any _inv style. DrawInventory only records which button was
 * clicked while it lays out the panel, then applies at most one change to the party after
 * everything is drawn and returns. Sold gear goes into a buyback list capped at five entries, and
 * the sale price is 70% of the item's value, rounded.
 */
using System.Linq;
using QuataZo.Combat;
using QuataZo.Professions;
using UnityEngine;

namespace QuataZo
{
    public partial class GameManager
    {
        /// <summary>
        /// Paints a solid rectangle by tinting one shared white pixel texture, so any colour can be
        /// drawn without making a texture per colour.
        /// </summary>
        private void DrawRect(Rect r, Color c)
        {
            // Built once on first use; the pixel is white so the tint set in GUI.color becomes the
            // exact colour drawn.
            if (_uiTex == null) { _uiTex = new Texture2D(1, 1); _uiTex.SetPixel(0, 0, Color.white); _uiTex.Apply(); }
            var prev = GUI.color;
            // The alpha is multiplied by the current GUI.color alpha, so an outer fade still
            // applies, e.g. an outer alpha of 0.5 and c.a of 0.8 draws at 0.4.
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, _uiTex);
            // Restoring the previous colour keeps the tint from leaking into later GUI calls this
            // frame.
            GUI.color = prev;
        }

        // ======================================================== INVENTORY
        private void EnsureInvStyles()
        {
            // The font is applied on every call, but the styles below are built only once.
            PixelUI.ApplyFont();
            // All the styles are created together in this method, so a non-null _invTitle means
            // the rest exist as well.
            if (_invTitle != null) return;
            _invTitle = new GUIStyle(GUI.skin.label)
            { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _invTitle.normal.textColor = new Color(1f, 0.84f, 0.42f);
            _invHead = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _invHead.normal.textColor = new Color(1f, 0.80f, 0.35f);
            _invText = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _invText.normal.textColor = new Color(0.90f, 0.88f, 0.82f);
            _invSmall = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            _invSmall.normal.textColor = new Color(0.72f, 0.70f, 0.64f);
            _invGold = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _invGold.normal.textColor = new Color(1f, 0.85f, 0.35f);
            _invBtn = new GUIStyle(GUI.skin.button) { fontSize = 12, wordWrap = true };
            // A single dark, 60%-opaque pixel that _invCard stretches as its background.
            _cardTex = new Texture2D(1, 1); _cardTex.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.06f, 0.60f)); _cardTex.Apply();
            _invCard = new GUIStyle
            {
                padding = new RectOffset(10, 10, 7, 7), margin = new RectOffset(0, 0, 4, 4)
            };
            _invCard.normal.background = _cardTex;
        }

        // A modal, fantasy-styled panel with a gold title bar — reused by the
        // inventory, forge and alchemist so they all read as one place.
        private Rect BeginGuildPanel(string title, float pw, float ph)
        {
            // BeginGuildPanel can be the first UI drawn in a frame, so it makes sure the title
            // style exists.
            EnsureInvStyles();
            // Keeps an 8px margin on each side of the screen, e.g. on an 800px-wide screen a 840
            // request shrinks to 784.
            pw = Mathf.Min(pw, SW - 16f); ph = Mathf.Min(ph, SH - 16f);
            // Dims the whole screen behind the modal panel.
            DrawRect(new Rect(0, 0, SW, SH), new Color(0, 0, 0, 0.78f));
            float px = SW / 2f - pw / 2f, py = SH / 2f - ph / 2f;
            DrawPanel(new Rect(px, py, pw, ph), new Color(0.11f, 0.10f, 0.09f, .99f), new Color(0.78f, 0.60f, 0.26f));
            GUI.Label(new Rect(px, py + 10, pw, 30), title, _invTitle);
            DrawRect(new Rect(px + 26, py + 46, pw - 52, 2f), new Color(0.60f, 0.45f, 0.20f, .85f));
            // Starts below the divider and insets 22px on both sides; callers pass this rect to
            // GUILayout.BeginArea and must close it with EndArea.
            return new Rect(px + 22, py + 56, pw - 44, ph - 72);   // content area
        }

        // A framed panel in the given background and border colours.
        private void DrawPanel(Rect r, Color bg, Color border) { PixelUI.DrawPanel(r, bg, border); }

        // A small capsule bar (HP/MP/XP), like a Final Fantasy HUD gauge.
        private void DrawBar(Rect r, float frac, Color fill, string label)
        {
            // The dark track is drawn first so the coloured fill sits on top of it.
            DrawRect(r, new Color(0.04f, 0.04f, 0.05f, 0.95f));
            // The fill keeps a 1px inset and its fraction is clamped, so frac 1.5 draws a full bar
            // and a negative frac draws nothing.
            DrawRect(new Rect(r.x + 1, r.y + 1, (r.width - 2) * Mathf.Clamp01(frac), r.height - 2), fill);
            // Uses _invSmall, so EnsureInvStyles must have run earlier in the frame.
            GUI.Label(new Rect(r.x + 7, r.y - 1, r.width, r.height + 3), label, _invSmall);
        }

        // Rarity color for an item name (or any string): legendary/epic > uncommon/rare > common.
        private static Color RarityColor(string name)
        {
            // Checks run in order and match on the name's prefix; any name without a listed prefix
            // falls through to the parchment colour. The name must not be null.
            if (name.StartsWith("Masterwork") || name.StartsWith("Mithril")) return new Color(1f, 0.78f, 0.30f);  // gold
            if (name.StartsWith("Fine") || name.StartsWith("Silver")) return new Color(0.50f, 0.80f, 1f);     // blue
            if (name.StartsWith("Crude")) return new Color(0.70f, 0.70f, 0.70f);                                  // worn grey
            return new Color(0.92f, 0.90f, 0.84f);                                                                // common parchment
        }

        // Hover tooltip for a bag item: shows its stats and the difference to what's worn in that slot.
        private void DrawItemTooltip(Ware item, Vector2 at, PlayerParty p)
        {
            EnsureInvStyles();
            // The item is compared with whatever is worn in the equipment position its slot maps
            // to.
            var pos  = PlayerParty.PosFor(item.Slot);
            bool has = p.Equipped[(int)pos] != null;
            // Equipped holds nullable wares; when the position is empty, the current stats below
            // become zeros.
            var cur  = has ? p.Equipped[(int)pos].Value : default;

            // These three arrays are parallel, so index i refers to the same stat in each.
            string[] names   = { "ATK","DEF","HP","MAG","SPD" };
            int[]    incoming = { item.Atk, item.Def, item.Hp, item.Mag, item.Spd };
            int[]    current  = { has ? cur.Atk : 0, has ? cur.Def : 0, has ? cur.Hp : 0, has ? cur.Mag : 0, has ? cur.Spd : 0 };

            // Only stats that are non-zero on either item get a row, and the row count is known
            // before drawing so the panel height fits.
            int rows = 0; for (int i = 0; i < 5; i++) if (incoming[i] != 0 || current[i] != 0) rows++;
            float ttW = 240, rowH = 18;
            // Fixed header and footer space plus one row per stat, e.g. two rows give 76 + 36 + 46
            // = 158px.
            float ttH = 76 + rows * rowH + 18 + 16 + 12;
            // Offsets the tooltip from the cursor but clamps it to stay 8px inside the right and
            // bottom screen edges.
            float ttX = Mathf.Min(at.x + 16, SW - ttW - 8);
            float ttY = Mathf.Min(at.y + 12, SH - ttH - 8);
            DrawPanel(new Rect(ttX, ttY, ttW, ttH), new Color(0.08f, 0.07f, 0.06f, .99f), new Color(0.78f, 0.60f, 0.26f));

            float y = ttY + 8;
            GUI.Label(new Rect(ttX + 12, y, ttW - 24, 20), item.Name, Styled(RarityColor(item.Name))); y += 20;
            // The level requirement is appended only when it is above zero.
            GUI.Label(new Rect(ttX + 12, y, ttW - 24, 16), $"{item.Slot}" + (item.ReqLevel > 0 ? $"   ·   requires Lv {item.ReqLevel}" : ""), _invSmall); y += 18;
            DrawRect(new Rect(ttX + 12, y, ttW - 24, 1), new Color(0.5f, 0.4f, 0.2f, .7f)); y += 6;
            for (int i = 0; i < 5; i++)
            {
                if (incoming[i] == 0 && current[i] == 0) continue;
                GUI.Label(new Rect(ttX + 12, y, 110, rowH), $"{names[i]}   +{incoming[i]}", _invText);
                // Difference against the worn piece, e.g. incoming ATK 5 against 3 shows a green
                // "▲ +2", and incoming 2 shows a red "▼ -1".
                int d = incoming[i] - current[i];
                // No difference is shown when the slot is empty or the values are equal.
                if (has && d != 0)
                {
                    Color c = d > 0 ? new Color(0.50f, 0.90f, 0.40f) : new Color(0.95f, 0.45f, 0.40f);
                    GUI.Label(new Rect(ttX + 12 + 112, y, ttW - 130, rowH), d > 0 ? $"▲ +{d}" : $"▼ {d}", Styled(c));
                }
                y += rowH;
            }
            y += 4;
            GUI.Label(new Rect(ttX + 12, y, ttW - 24, 16), $"value  {item.Value}g", _invSmall); y += 16;
            // cur.Name is read only when something is worn, because cur is a default value
            // otherwise.
            GUI.Label(new Rect(ttX + 12, y, ttW - 24, 16), has ? "compared to: " + cur.Name : "(that slot is empty)", _invSmall);
        }

        /// <summary>
        /// Full-screen inventory, drawn each GUI pass while the menu is open; it reads _party and
        /// the _buyback list and changes them only after all drawing is done.
        /// </summary>
        private void DrawInventory()
        {
            var p    = _party;
            var hero = p.Hero;
            EnsureInvStyles();

            // Lazily grab the LPC idle spritesheet for the hero portrait.
            if (_heroPortrait == null
                && LpcArt.TryLoadWalk("Sprites/Hero2", out _, out _, out var idleFrames, out _, LpcArt.HeroCols, LpcArt.HeroRows))
                _heroPortrait = idleFrames != null && idleFrames.Length > 0 ? idleFrames[0] : null;

            // Dim the world.
            DrawRect(new Rect(0, 0, SW, SH), new Color(0, 0, 0, 0.80f));

            // 840x600 panel.
            const float pw = 840, ph = 600;
            // The fixed-size panel is centred on the screen.
            float px = SW / 2f - pw / 2f, py = SH / 2f - ph / 2f;
            DrawPanel(new Rect(px, py, pw, ph), new Color(0.11f, 0.10f, 0.09f, .99f), new Color(0.78f, 0.60f, 0.26f));
            GUI.Label(new Rect(px, py + 12, pw, 34), "❖   I N V E N T O R Y   ❖", _invTitle);
            DrawRect(new Rect(px + 26, py + 50, pw - 52, 2f), new Color(0.60f, 0.45f, 0.20f, .85f));

            // Left column: character summary.
            float lx = px + 24, ly = py + 64;
            const float leftW = 244;
            DrawPanel(new Rect(lx, ly, leftW, ph - 96), new Color(0.06f, 0.06f, 0.07f, .7f), new Color(0.42f, 0.34f, 0.17f));

            // The hero's sprite — same art you see in the world, front and centre.
            Rect card = new Rect(lx + leftW/2f - 48, ly + 14, 96, 116);
            DrawRect(new Rect(card.x - 3, card.y - 3, card.width + 6, card.height + 6), new Color(0.78f, 0.60f, 0.26f));
            DrawRect(card, new Color(0.13f, 0.15f, 0.20f, 1f));
            // Draw the LPC hero's current idle/walk sprite (falls back to the portrait).
            var heroSprite = _heroSpriteR != null ? _heroSpriteR.sprite : _heroPortrait;
            // Neither the world sprite nor the portrait may be available, in which case the card
            // stays an empty frame.
            if (heroSprite != null)
            {
                var t = heroSprite.texture; var r = heroSprite.rect;
                // Sprites can be sub-rects of a larger sheet, so the pixel rect is turned into
                // 0..1 texture coordinates, e.g. x 64 on a 256-wide texture becomes 0.25.
                GUI.DrawTextureWithTexCoords(card, t, new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height));
            }
            GUI.Label(new Rect(lx, ly + 134, leftW, 22), hero.Name.ToUpperInvariant() + "  —  Level " + hero.Level, new GUIStyle(_invHead) { alignment = TextAnchor.MiddleCenter });

            float rx = lx + 14;
            float barW = leftW - 28;
            float by = ly + 160;
            // Max(1, …) avoids dividing by zero; the MP bar below uses an explicit > 0 test and
            // shows empty when there is no MP pool.
            DrawBar(new Rect(rx, by, barW, 16), (float)hero.HP / Mathf.Max(1, hero.Stats.maxHP), new Color(0.82f, 0.22f, 0.22f), "HP  " + hero.HP + "/" + hero.Stats.maxHP);
            DrawBar(new Rect(rx, by + 22, barW, 16), hero.Stats.maxMP > 0 ? (float)hero.MP / hero.Stats.maxMP : 0, new Color(0.26f, 0.46f, 0.92f), "MP  " + hero.MP + "/" + hero.Stats.maxMP);
            DrawBar(new Rect(rx, by + 44, barW, 16), (float)hero.XP / Mathf.Max(1, hero.XPToNext), new Color(0.86f, 0.70f, 0.22f), "XP  " + hero.XP + "/" + hero.XPToNext);

            float statsY = by + 74;
            // The equipment bonus is shown only when it is positive.
            GUI.Label(new Rect(rx, statsY,      barW, 20), "ATK  " + hero.Stats.attack + (p.EquipAtk > 0 ? "  (+" + p.EquipAtk + ")" : ""), _invText);
            GUI.Label(new Rect(rx, statsY + 20, barW, 20), "DEF  " + hero.Stats.defense + (p.EquipDef > 0 ? "  (+" + p.EquipDef + ")" : ""), _invText);
            GUI.Label(new Rect(rx, statsY + 40, barW, 20), "SPD  " + hero.Stats.speed + (p.EquipSpd > 0 ? " (+" + p.EquipSpd + ")" : "") + "   MAG  " + hero.Stats.magic + (p.EquipMag > 0 ? " (+" + p.EquipMag + ")" : ""), _invText);
            GUI.Label(new Rect(rx, statsY + 66, barW, 22), "◈  " + p.Gold + " gold", _invGold);
            GUI.Label(new Rect(rx, statsY + 90, barW, 18), "Smithing Lv " + p.SmithLevel + "      Alchemy Lv " + p.AlchemyLevel, _invSmall);

            // ------------------------------------------------ Equipped slot board.
            float erx = lx + leftW + 18;   // right column starts here
            float ery = py + 64;
            // The right column spans from erx to the panel's right inner edge, which sits 24px
            // inside px + pw.
            float erw = (pw - 24) - (erx - px);
            // Clicks are recorded as indices here and acted on at the end of the method, so the
            // lists are not changed while they are being drawn.
            int   removeIdx = -1;          // gear-piece index to send back to the bag
            int   equipIdx  = -1;          // bag index to put on
            int   sellIdx   = -1;          // bag index to sell to a shopkeeper

            GUI.Label(new Rect(erx, ery, erw, 20), "EQUIPPED  —  click a slot to remove", _invHead);

            // 10 gear slots in two columns of five.
            string[] slotNames = { "Weapon","Shield","Helmet","Amulet","Chest","Legs","Boots","Gloves",
                                   "Ring I","Ring II" };
            float sgW = erw / 2f - 8, sgH = 21;
            float sgy = ery + 24;
            // Slots 0–4 form the left column and 5–9 the right; the index s is later cast to
            // EquipPos, so this order must match that enum.
            for (int s = 0; s < 10; s++)
            {
                float sgx = erx + (s < 5 ? 0 : sgW + 16);
                float slotY = sgy + (s % 5) * sgH;
                var slotWare = p.Equipped[s];
                DrawRect(new Rect(sgx, slotY, sgW, sgH - 3), new Color(0.05f, 0.05f, 0.06f, .60f));
                GUI.Label(new Rect(sgx + 4, slotY, 52, sgH), slotNames[s], _invSmall);
                if (slotWare != null)
                {
                    GUI.Label(new Rect(sgx + 56, slotY, sgW - 80, sgH), slotWare.Value.Name, Styled(RarityColor(slotWare.Value.Name)));
                    if (GUI.Button(new Rect(sgx + sgW - 22, slotY, 20, sgH - 4), "✕", _invBtn)) removeIdx = s;
                }
                else
                    GUI.Label(new Rect(sgx + 56, slotY, sgW - 60, sgH), "—", _invSmall);
            }
            // Five slot rows plus a 10px gap below them.
            float botY = sgy + 5 * sgH + 10;

            // -------------------------------------------------- Bag.
            // The hover tooltip is drawn after this loop so it sits on top of every row.
            GUI.Label(new Rect(erx, botY, erw, 20), $"BAG  —  gear  {p.Wares.Count}/{p.BagCapacity}" + (p.BagFull ? "   (FULL)" : ""), new GUIStyle(_invHead) { normal = { textColor = p.BagFull ? new Color(1f, 0.40f, 0.35f) : _invHead.normal.textColor } });
            Rect bagArea = new Rect(erx, botY + 22, erw, 130);
            DrawPanel(bagArea, new Color(0.05f, 0.05f, 0.06f, .6f), new Color(0.35f, 0.28f, 0.14f));
            // One row per item, with equip and sell buttons.
            float bagRow = 24;
            int hoverIdx = -1;
            // The mouse position is captured outside the scroll view; inside it
            // Event.current.mousePosition is in scrolled content coordinates, which the row test
            // uses.
            Vector2 mse  = Event.current.mousePosition;
            _invBagScroll = GUI.BeginScrollView(new Rect(bagArea.x + 4, bagArea.y + 4, bagArea.width - 8, bagArea.height - 8), _invBagScroll,
                new Rect(0, 0, bagArea.width - 28, p.Wares.Count * bagRow));
            for (int i = 0; i < p.Wares.Count; i++)
            {
                var w = p.Wares[i];
                float ry = i * bagRow;
                string stats = (w.Atk > 0 ? "+" + w.Atk + "atk " : "") +
                               (w.Def > 0 ? "+" + w.Def + "def " : "") +
                               (w.Hp > 0 ? "+" + w.Hp + "hp " : "") +
                               (w.Mag > 0 ? "+" + w.Mag + "mag " : "") +
                               (w.Spd > 0 ? "+" + w.Spd + "spd" : "");
                var rowRect = new Rect(0, ry, bagArea.width - 28, bagRow);
                // The second check uses the unscrolled position, so rows scrolled out of the
                // visible area never count as hovered.
                if (rowRect.Contains(Event.current.mousePosition) && bagArea.Contains(mse)) hoverIdx = i;
                GUI.Label(new Rect(2, ry, bagArea.width - 244, bagRow), w.Name + "  " + stats, Styled(RarityColor(w.Name)));
                bool can = p.CanEquip(w);
                if (!can) GUI.Label(new Rect(bagArea.width - 240, ry, 44, bagRow), "Lv " + w.ReqLevel, Styled(new Color(0.90f, 0.40f, 0.35f)));
                // Disables only the Equip button when CanEquip fails; re-enabling right after
                // keeps Sell clickable.
                GUI.enabled = can;
                if (GUI.Button(new Rect(bagArea.width - 194, ry + 1, 58, bagRow - 4), "Equip", _invBtn)) equipIdx = i;
                GUI.enabled = true;
                // The label price uses the same formula as the sale below, e.g. a value of 10
                // sells for 7, and 15 gives 10.5, which RoundToInt rounds to the even 10.
                if (GUI.Button(new Rect(bagArea.width - 130, ry + 1, 92, bagRow - 4), "Sell " + Mathf.RoundToInt(w.Value * 0.7f) + "g", _invBtn)) sellIdx = i;
            }
            GUI.EndScrollView();
            // Drawn after the scroll view ends, over the empty bag area.
            if (p.Wares.Count == 0)
                GUI.Label(new Rect(bagArea.x + 10, bagArea.y + 12, bagArea.width, 20), "(empty — forge or loot some gear)", _invSmall);

            // -------------------------------------------------- Materials + Consumables side-by-side.
            float matTop = bagArea.yMax + 12;
            float matW   = erw / 2f - 6;
            float infoY  = py + ph - 40;
            GUI.Label(new Rect(erx, matTop, matW, 20), "MATERIALS", _invHead);
            // Counts only materials with a positive amount so the scroll content height matches
            // the rows drawn; Max(1) keeps the height non-zero when there are none.
            int matRows = 0; foreach (var kvp in p.Materials) if (kvp.Value > 0) matRows++;
            // Fills down to infoY, which sits 40px above the panel's bottom edge.
            Rect matArea = new Rect(erx, matTop + 22, matW, infoY - (matTop + 22));
            _invMatScroll = GUI.BeginScrollView(matArea, _invMatScroll,
                new Rect(0, 0, matW - 24, Mathf.Max(1, matRows) * 18));
            int mrow = 0;
            // Uses the same positive-amount filter as the count above, so rows and content height
            // agree.
            foreach (var kvp in p.Materials) if (kvp.Value > 0)
            {
                GUI.Label(new Rect(8, mrow * 18, matW - 32, 18), kvp.Key + " × " + kvp.Value, _invText);
                mrow++;
            }
            if (mrow == 0) GUI.Label(new Rect(8, 0, matW - 32, 18), "(none gathered yet)", _invSmall);
            GUI.EndScrollView();

            float consX = erx + matW + 12;
            GUI.Label(new Rect(consX, matTop, matW, 20), "CONSUMABLES", _invHead);
            GUI.Label(new Rect(consX + 8, matTop + 22, matW, 18), "Healing Potion × " + p.Potions, _invText);
            GUI.Label(new Rect(consX + 8, matTop + 40, matW, 18), "Greater Potion × " + p.GreaterPotions + "     Mana × " + p.ManaPotions, _invText);
            GUI.Label(new Rect(consX + 8, matTop + 58, matW, 18), "Scroll of Passage × " + p.PassageScrolls + "   (T = to Town)", _invText);

            // ---------------------------------------------- Buyback (if any).
            int buyIdx = -1;
            // The buyback section appears only after something has been sold.
            if (_buyback.Count > 0)
            {
                float bby = matTop + 84;
                GUI.Label(new Rect(consX, bby, matW, 20), "BUYBACK", _invHead);
                // Keeps at least 20px of height even when little room is left above infoY.
                Rect bbArea = new Rect(consX, bby + 22, matW, Mathf.Max(20f, infoY - (bby + 22)));
                _invBuybackScroll = GUI.BeginScrollView(bbArea, _invBuybackScroll,
                    new Rect(0, 0, matW - 24, _buyback.Count * 20));
                // iterate newest first
                int row = 0;
                // Sales are appended at the end, so walking backwards lists the newest first;
                // buyIdx keeps the real list index, not the row number.
                for (int i = _buyback.Count - 1; i >= 0; i--)
                {
                    var e = _buyback[i];
                    GUI.Label(new Rect(8, row * 20, matW - 120, 18), e.Ware.Name, Styled(RarityColor(e.Ware.Name)));
                    // Buying back is disabled when gold is short or the bag is full.
                    GUI.enabled = p.Gold >= e.Price && !p.BagFull;
                    if (GUI.Button(new Rect(matW - 110, row * 20, 84, 18), "Return " + e.Price + "g", _invBtn)) buyIdx = i;
                    GUI.enabled = true;
                    row++;
                }
                GUI.EndScrollView();
            }

            // ------------------------------------------------ Help line + close hint.
            GUI.Label(new Rect(px, py + ph - 26, pw, 20), "[ I ] / [ Esc ] close      •      Equip to wear (look changes!)      •      Sell here for 70%", new GUIStyle(_invSmall) { alignment = TextAnchor.MiddleCenter });
            // Draw the tooltip now, after every panel, so it overlaps the equipped/materials panels.
            if (hoverIdx >= 0 && hoverIdx < p.Wares.Count) DrawItemTooltip(p.Wares[hoverIdx], mse, p);

            // Act on any click this frame (modal, so it's safe to mutate stats here).
            if (removeIdx >= 0) { p.Unequip((PlayerParty.EquipPos)removeIdx); return; }
            // Each branch returns, so at most one change happens per frame, and the recorded
            // indices are still valid because nothing changed during drawing.
            if (equipIdx  >= 0) { p.Equip(equipIdx); return; }
            // Pays the same rounded 70%, records the ware and price for buyback, drops the oldest
            // entry once there are more than five, and removes the ware from the bag only after
            // reading it.
            if (sellIdx   >= 0) { int price = Mathf.RoundToInt(p.Wares[sellIdx].Value * 0.7f); p.Gold += price; _buyback.Add((p.Wares[sellIdx], price)); if (_buyback.Count > 5) _buyback.RemoveAt(0); p.Wares.RemoveAt(sellIdx); AudioManager.Instance.PlaySfx("gold"); return; }
            // Reached only when no other action fired; it charges back the stored sale price and
            // removes that buyback entry.
            if (buyIdx >= 0) { var e = _buyback[buyIdx]; p.Gold -= e.Price; p.Wares.Add(e.Ware); _buyback.RemoveAt(buyIdx); AudioManager.Instance.PlaySfx("gold"); Toast(e.Ware.Name + " returned to your bag."); }
        }

        // A text style in the given colour, cached per colour.
        private GUIStyle Styled(Color c) { if (!_styledCache.TryGetValue(c, out var s)) { s = new GUIStyle(_invText); s.normal.textColor = c; _styledCache[c] = s; } return s; }

        // The blacksmith's strike phase — the classic timing meter.
        private void DrawForge()
        {
            // Draws only the forge meter; the hammer position, strikes left and flash text are
            // read from fields.
            EnsureInvStyles();
            var win = new Rect(SW / 2f - 230, SH / 2f - 105, 460, 210);
            DrawPanel(win, new Color(0.10f, 0.09f, 0.08f, .97f), new Color(0.78f, 0.60f, 0.26f));

            GUILayout.BeginArea(new Rect(win.x + 16, win.y + 12, 428, 60));
            GUILayout.Label("Forging  " + _forgeRecipe.Name, _invHead);
            GUILayout.Label(string.Format("Strike near the centre!    Strikes left: {0}", _strikesLeft), _invText);
            GUILayout.EndArea();

            // The meter: a bar, a centre target band, and a hammer sweeping it.
            float barW = 380, barH = 28;
            float barX = win.x + 40, barY = win.y + 96;
            DrawRect(new Rect(barX, barY, barW, barH), new Color(0.12f, 0.12f, 0.12f, .95f));
            // centre target band
            float tW = barW * 0.16f;
            // The green target band is 16% of the bar, centred, e.g. 60.8px wide on the 380px bar.
            DrawRect(new Rect(barX + barW * 0.5f - tW / 2, barY, tW, barH), new Color(0.25f, 0.85f, 0.35f, .7f));
            // hammer marker
            float hx = barX + _hammerPos * barW;
            // _hammerPos is used as a fraction of the bar width, so 0.5 puts the marker on the
            // centre of the band.
            DrawRect(new Rect(hx - 3, barY - 5, 6, barH + 10), Color.white);

            GUILayout.BeginArea(new Rect(win.x + 16, barY + 46, 428, 70));
            // The strike message shows until _strikeFlashUntil; a single space keeps the line
            // height so the layout does not jump.
            GUILayout.Label(_strikeFlash != null && Time.time < _strikeFlashUntil ? _strikeFlash : " ", _invGold);
            GUILayout.Label("SPACE / E to strike      Esc to bail", _invSmall);
            GUILayout.EndArea();
        }

        private void DrawAlchemy()
        {
            var p = _party;
            // The content rect from BeginGuildPanel opens this layout area, which is closed by the
            // EndArea at the end of the method.
            GUILayout.BeginArea(BeginGuildPanel("◈   A L C H E M I S T   ◈", 500, 440));
            // Shows XP within the current 100-point step, e.g. 250 XP shows 50/100.
            GUILayout.Label(string.Format("Alchemy Lv {0}    ({1}/100 to next)", p.AlchemyLevel, p.AlchemyXP % 100), _invGold);
            GUILayout.Label(string.Format("Herbs — Sunleaf {0}   Bloodroot {1}", p.MaterialCount("Sunleaf"), p.MaterialCount("Bloodroot")), _invText);
            GUILayout.Label(string.Format("Potions — Heal {0}   Greater {1}   Mana {2}", p.Potions, p.GreaterPotions, p.ManaPotions), _invText);
            GUILayout.Space(6);
            _bizScroll = GUILayout.BeginScrollView(_bizScroll);
            foreach (var recipe in Alchemy.Recipes)
            {
                // Recipes above the player's alchemy level are listed as locked text with no
                // button.
                if (p.AlchemyLevel < recipe.ReqLevel)
                {
                    GUILayout.Label($"   · {recipe.Name}   (needs Alchemy Lv {recipe.ReqLevel})", _invSmall);
                    continue;
                }
                // Disables the brew button when there aren't enough inputs, and re-enables the GUI
                // right after the button.
                GUI.enabled = p.MaterialCount(recipe.Input) >= recipe.InputCount;
                string line = string.Format("Brew {0}  ·  {1} {2}  →  {3}× {4}", recipe.Name, recipe.InputCount, recipe.Input, recipe.OutputCount, BrewRecipe.KindName(recipe.Kind));
                if (GUILayout.Button(line, _invBtn)) StartBrew(recipe);
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
            // Closing goes through CloseMenu; the layout area is still ended below on the same
            // pass.
            if (GUILayout.Button("Close   (Esc)", _invBtn)) CloseMenu();
            GUILayout.EndArea();
        }
    }
}
