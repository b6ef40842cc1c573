/*
 * Builds a layered walk-cycle sprite for a party member from the wares the party has equipped.
 * Init reads each slot's art name and turns the loadout into an ordered list of layers. It blends
 * those layers into one sheet, slices the sheet into four sets of directional frames and hands
 * them to a walk animator. It then subscribes Rebuild so the frames are rebuilt and swapped
 * whenever the equipment changes. Finished frame sets live in a static cache shared by every
 * instance and keyed by the layer list. The held weapon is a child sprite that is drawn in code
 * once per kind.
 */
using System.Collections.Generic;
using QuataZo.Combat;
using QuataZo.Professions;
using UnityEngine;

namespace QuataZo.World
{
    /// <summary>
    /// Layered party member sprite. An LPC walk-cycle base (male body) sits under
    /// layers taken from the equipped wares' <c>art</c>. Base and equipped layers are
    /// composited into one 576x256 sheet. The sheet is rebuilt when equipment changes
    /// and drives SpriteWalkAnimator. Missing parts are skipped.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class HeroPaperdoll : MonoBehaviour
    {
        /// <summary>
        /// Resources path prefix that is put in front of every part name before loading.
        /// </summary>
        private const string WC = "LPC/lpc_entry/png/walkcycle/";

        /// <summary>
        /// Fallback layers that BuildRecipe uses when the boots, legs or chest slot has no art; the
        /// hair layer is always added.
        /// </summary>
        private const string DEF_FEET = "FEET_shoes_brown";
        private const string DEF_LEGS = "LEGS_pants_greenish";
        private const string DEF_TORSO = "TORSO_leather_armor_shirt_white";
        private const string HAIR = "HEAD_hair_blonde";

        // Composited frame sets, keyed by layer recipe.
        private static readonly Dictionary<string, Sprite[][]> _cache = new Dictionary<string, Sprite[][]>();

        private SpriteRenderer _sr;
        /// <summary>
        /// Stays null until Init composes at least one part, and Rebuild uses it as its guard.
        /// </summary>
        private SpriteWalkAnimator _anim;
        private PlayerParty _party;
        private SpriteRenderer _weaponSr;

        // Held weapon: procedurally drawn sprites, each built once.
        private static Sprite _blade, _staff;

        /// <summary>
        /// Returns null and does nothing more when no part could be loaded, so a failed Init leaves
        /// no animator, no subscription and no weapon child.
        /// </summary>
        public SpriteWalkAnimator Init(PlayerParty party, float fps = 8f)
        {
            _sr = GetComponent<SpriteRenderer>();
            _party = party;

            Compose(out var up, out var left, out var down, out var right);
            if (down == null) return null;

            _anim = GetComponent<SpriteWalkAnimator>() ?? gameObject.AddComponent<SpriteWalkAnimator>();
            _anim.Setup(_sr, up, left, down, right, fps);

            // The subscription happens only after a successful compose, and OnDestroy removes it
            // again.
            if (_party != null) _party.EquipmentChanged += Rebuild;
            UpdateHeldWeapon();
            return _anim;
        }

        // Unsubscribe from equipment changes when this sprite goes away.
        private void OnDestroy()
        {
            if (_party != null) _party.EquipmentChanged -= Rebuild;
        }

        public void Rebuild()
        {
            if (_anim == null) return; // not composed (no body part)
            Compose(out var up, out var left, out var down, out var right);
            _anim.SwapFrames(up, left, down, right);
            UpdateHeldWeapon();
        }

        private void UpdateHeldWeapon()
        {
            Ware? w = _party == null ? null : _party.Equipped[(int)PlayerParty.EquipPos.Weapon];
            bool held = w.HasValue;

            // The child renderer is created once and reused; it sits right of and below the body,
            // tilted 35 degrees clockwise, and draws one order above it.
            if (_weaponSr == null)
            {
                var go = new GameObject("HeldWeapon");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0.16f, -0.12f, 0f);
                go.transform.localRotation = Quaternion.Euler(0f, 0f, -35f);
                _weaponSr = go.AddComponent<SpriteRenderer>();
                _weaponSr.sortingOrder = 1;
            }

            _weaponSr.enabled = held;
            if (!held) return;
            // A weapon counts as magic when Mag is positive and at least Atk. For example, Mag 5
            // and Atk 5 gives the staff, while Mag 0 and Atk 0 gives the sword.
            bool magic = w.Value.Mag > 0 && w.Value.Mag >= w.Value.Atk;
            _weaponSr.sprite = BladeSprite(magic);
        }

        private static Sprite BladeSprite(bool magic)
        {
            // Each kind is drawn once and then shared by every hero.
            if (magic && _staff != null) return _staff;
            if (!magic && _blade != null) return _blade;

            // Pixels are indexed as y*W+x with row 0 at the bottom. The pivot at 15% height falls
            // about 3 pixels up, and at 32 pixels per unit the 22-pixel sprite is roughly 0.69
            // units tall.
            int W = 6, H = 22;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new Color32[W * H];
            var clear = new Color32(0, 0, 0, 0);
            for (int i = 0; i < px.Length; i++) px[i] = clear;

            if (!magic)
            {   // iron sword, crossguard, leather grip
                var hi = new Color32(200, 205, 215, 255);
                var sh = new Color32(150, 155, 170, 255);
                var gold = new Color32(196, 152, 62, 255);
                var grip = new Color32(96, 64, 40, 255);
                // The sword is stacked from the bottom: pommel at row 0, grip at rows 1 to 4,
                // crossguard at row 5, blade at rows 6 to 20 and tip at row 21.
                for (int y = 6; y < 21; y++)
                { px[y * W + 2] = hi; px[y * W + 3] = sh; }
                px[21 * W + 2] = sh;                              // tip
                for (int x = 0; x < 6; x++) px[5 * W + x] = gold; // crossguard
                for (int y = 1; y < 5; y++)
                { px[y * W + 2] = grip; px[y * W + 3] = grip; }
                px[2] = gold; px[3] = gold;                       // pommel
            }
            else
            {   // staff: wood shaft with a glowing orb
                var wood = new Color32(120, 84, 48, 255);
                var orb = new Color32(120, 200, 255, 255);
                var glow = new Color32(220, 245, 255, 255);
                for (int y = 0; y < 19; y++)
                { px[y * W + 2] = wood; px[y * W + 3] = wood; }
                px[19 * W + 2] = orb; px[19 * W + 3] = orb;
                px[20 * W + 2] = glow; px[20 * W + 3] = orb;
                px[21 * W + 2] = orb;
            }

            tex.SetPixels32(px);
            tex.Apply();
            var sp = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.15f), 32f);
            if (magic) _staff = sp; else _blade = sp;
            return sp;
        }

        /// <summary>
        /// Maps a chest part to the shoulder layer that goes with it; any other chest gets no arm
        /// layer.
        /// </summary>
        private static string ArmsFor(string chest)
        {
            switch (chest)
            {
                case "TORSO_plate_armor_torso":   return "TORSO_plate_armor_arms_shoulders";
                case "TORSO_leather_armor_torso": return "TORSO_leather_armor_shoulders";
                default: return null; // no separate arm layer
            }
        }

        // Equipped ware -> its art part name (null when empty or without art).
        private string ArtFor(PlayerParty.EquipPos pos)
        {
            if (_party == null) return null;
            var w = _party.Equipped[(int)pos];
            // A slot with empty art is treated like an empty slot, so BuildRecipe's defaults
            // apply.
            return (w.HasValue && !string.IsNullOrEmpty(w.Value.Art)) ? w.Value.Art : null;
        }

        private void Compose(out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right)
        {
            // Arguments follow BuildRecipe's parameter order of boots, legs, chest, gloves, helm
            // and shield.
            CompositeLayers(BuildRecipe(
                ArtFor(PlayerParty.EquipPos.Boots),
                ArtFor(PlayerParty.EquipPos.Legs),
                ArtFor(PlayerParty.EquipPos.Chest),
                ArtFor(PlayerParty.EquipPos.Gloves),
                ArtFor(PlayerParty.EquipPos.Helmet),
                ArtFor(PlayerParty.EquipPos.Shield)),
                out up, out left, out down, out right);
        }

        /// <summary>
        /// Ordered layer part names for a loadout (null = default basics):
        /// base under gear, arms under gloves, helm over hair, shield last.
        /// </summary>
        public static List<string> BuildRecipe(string boots, string legs, string chest,
                                               string gloves, string helm, string shield)
        {
            // List order is draw order, because later parts are blended over earlier ones. With
            // every slot null the result is five layers: body, default feet, default legs, default
            // torso and hair.
            var parts = new List<string> { "BODY_male" };
            parts.Add(boots ?? DEF_FEET);
            parts.Add(legs ?? DEF_LEGS);
            string c = chest ?? DEF_TORSO;
            parts.Add(c);
            // The arm layer is looked up after the default is applied, and the default torso has
            // none.
            string arms = ArmsFor(c);
            if (arms != null) parts.Add(arms);
            if (!string.IsNullOrEmpty(gloves)) parts.Add(gloves);
            parts.Add(HAIR);
            if (!string.IsNullOrEmpty(helm)) parts.Add(helm);
            if (!string.IsNullOrEmpty(shield)) parts.Add(shield);
            return parts;
        }

        /// <summary>Composite an explicit layer recipe into up/left/down/right frame sets.</summary>
        public static bool ComposeRecipe(List<string> layers, out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right)
        {
            CompositeLayers(layers, out up, out left, out down, out right);
            // Down is non-null only when at least one part loaded.
            return down != null;
        }

        /// <summary>Held-weapon sprite (procedurally drawn).</summary>
        public static Sprite WeaponSprite(bool magic) { return BladeSprite(magic); }

        private static void CompositeLayers(List<string> parts, out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right)
        {
            up = left = down = right = null;
            // Identical recipes give identical keys, so heroes with the same loadout share the
            // same sprites; entries are never removed.
            string key = string.Join("|", parts);
            Sprite[][] cached;
            if (_cache.TryGetValue(key, out cached))
            {
                up = cached[0]; left = cached[1]; down = cached[2]; right = cached[3];
                return;
            }

            const int W = 576, H = 256;
            // Color defaults to transparent black, so layers blend onto an empty canvas.
            var blend = new Color[W * H]; // all clear
            bool any = false;

            foreach (var name in parts)
            {
                // Each part's pixels are read and indexed one to one against the 576x256 buffer,
                // so every part uses the same sheet layout.
                var px = ReadPart(WC + name, W, H);
                if (px == null) continue; // missing part: skip
                any = true;
                for (int i = 0; i < blend.Length; i++)
                {
                    Color p = px[i];
                    // Almost fully transparent source pixels leave the buffer as it is.
                    if (p.a <= 0.001f) continue;
                    Color q = blend[i];
                    // Straight-alpha over blend: a source at 0.5 alpha over an opaque pixel gives
                    // alpha 1 and a colour that is half source and half existing.
                    float oa = p.a + q.a * (1f - p.a);
                    if (oa <= 0.001f) blend[i] = new Color(0, 0, 0, 0);
                    else blend[i] = new Color(
                        (p.r * p.a + q.r * q.a * (1f - p.a)) / oa,
                        (p.g * p.a + q.g * q.a * (1f - p.a)) / oa,
                        (p.b * p.a + q.b * q.a * (1f - p.a)) / oa, oa);
                }
            }
            // When no part loaded, every output stays null and nothing is cached, so the next call
            // tries loading again.
            if (!any) return;

            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels(blend);
            tex.Apply();
            // Walk-cycle sheet rows from the top: up, left, down, right.
            up = Slice(tex, 0);
            left = Slice(tex, 1);
            down = Slice(tex, 2);
            right = Slice(tex, 3);
            _cache[key] = new[] { up, left, down, right };
        }

        private static Sprite[] Slice(Texture2D tex, int rowFromTop)
        {
            const int frame = 64;
            var sp = new Sprite[9];
            // Sprite rects start at the bottom left, so the top row starts at y 192 and the fourth
            // row at y 0.
            float y = tex.height - (rowFromTop + 1) * frame;
            // Nine 64-pixel frames fill the 576-pixel width, and at 64 pixels per unit each frame
            // is one world unit, centred.
            for (int i = 0; i < 9; i++)
                sp[i] = Sprite.Create(tex, new Rect(i * frame, y, frame, frame), new Vector2(0.5f, 0.5f), 64f);
            return sp;
        }

        private static Color[] ReadPart(string resPath, int w, int h)
        {
            var src = Resources.Load<Texture2D>(resPath);
            // A missing part is logged and returns null, and CompositeLayers then skips it.
            if (src == null) { Debug.LogWarning("HeroPaperdoll: missing part " + resPath); return null; }
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            // Copying through a temporary render texture and reading it back lets pixels be read
            // from imports that are not CPU-readable.
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var r = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            r.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            r.Apply();
            // Restoring the previous active render texture keeps this readback from redirecting
            // other rendering.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = r.GetPixels();
            // Only the colour array is kept, so the readback texture is destroyed straight away.
            Destroy(r);
            return px;
        }
    }
}
