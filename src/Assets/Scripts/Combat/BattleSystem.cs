/*
 * Runs a turn-based fight between the party's hero, an optional pet and one enemy, and draws it
 * every frame with OnGUI. Begin resets the per-battle state and starts an opening round. After
 * that, each player choice (a menu button, or Update when auto-battle is on) starts TakeTurn,
 * which resolves the hero's action, then the pet's strike, then the enemy's reply, then
 * BeginRoundRoutine for the next round. _phase controls input: the menu accepts commands only in
 * PlayerInput, shows a wait label during Resolving, and shows the outcome and a Continue button in
 * BattleOver. The combat code stores timestamps and FloatNum entries, and the drawing methods read
 * these to animate hits, projectiles, gold and the level-up banner.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using QuataZo.Professions;

namespace QuataZo.Combat
{
    /// <summary>Turn-based battle drawn with OnGUI.</summary>
    public class BattleSystem : MonoBehaviour
    {
        /// <summary>
        /// MP costs are checked in two places: AbilityRow disables a button when the hero's MP is
        /// short, and TakeTurn spends the MP through TrySpendMP, handing the turn back if the spend
        /// fails.
        /// </summary>
        const int FireballMPCost = 5, FireballPower = 6;
        const int IceMPCost = 7, IcePower = 12;
        const int MeteorMPCost = 14, MeteorPower = 24;
        const int HealMPCost = 8;
        const int HasteMPCost = 6, ShieldMPCost = 6, EmpowerMPCost = 6;
        /// <summary>
        /// Public, so other classes can read these amounts; here they set the potion heals and the
        /// labels on the Item menu.
        /// </summary>
        public const int PotionHeal = 25, GreaterHeal = 60;
        const int ManaRestore = 15;
        /// <summary>
        /// Compared with Random.value in the Run case, so an escape succeeds about 60% of the time.
        /// </summary>
        const float RunChance = 0.6f;

        enum Phase { PlayerInput, Resolving, BattleOver }
        enum PlayerAction { Attack, PowerStrike, Flurry, Defend, Haste, Shield, Empower, Fireball, IceLance, Meteor, HealSpell, UseHeal, UseGreater, UseMana, Run }

        /// <summary>
        /// Each counter is the number of rounds left. TickDots counts down poison and burn, and
        /// EnemyActRoutine counts down stun. Any lets DrawAilChips skip drawing when a side has no
        /// ailments.
        /// </summary>
        class Ail { public int poison, burn, stun; public bool Any { get { return poison>0 || burn>0 || stun>0; } } }
        /// <summary>
        /// One set per side. Begin replaces both, so ailments never carry over into the next
        /// battle.
        /// </summary>
        private Ail _heroSt = new Ail(), _enemySt = new Ail();
        enum CmdMenu { Main, Magic, Skills, Item }
        /// <summary>
        /// Picks which submenu OnGUI draws. Every action button sets it back to Main before
        /// starting a turn.
        /// </summary>
        private CmdMenu _cmd = CmdMenu.Main;
        /// <summary>
        /// Set by Defend. Mitigate clears it on the first hit it reduces, so it halves one incoming
        /// hit rather than a whole round.
        /// </summary>
        private bool _defending;
        /// <summary>
        /// BeginRoundRoutine decrements these at the start of each new round. A buff cast with N
        /// turns covers the enemy's reply in the casting round and N-1 more rounds. With N = 1 it
        /// ends before the next round's turn-order check.
        /// </summary>
        private int _hasteTurns, _shieldTurns, _empowerTurns; // round-based buffs/debuffs
        /// <summary>
        /// Used only by the turn-order panel in OnGUI, to mark which side is acting.
        /// </summary>
        private int _turnActor; // 1 = the hero, 2 = the enemy (whoever is acting right now)

        private PlayerParty _party;
        private Combatant _hero;
        private Combatant _enemy;

        private Phase _phase;
        /// <summary>
        /// Auto-battle state read by Update. _prevPhase lets Update detect the frame on which
        /// PlayerInput opens.
        /// </summary>
        private bool _auto;
        private float _autoNextAt;
        private Phase _prevPhase;
        /// <summary>
        /// Cleared at each round start and set by EnemyActRoutine. TakeTurn checks it so an enemy
        /// that opened the round because it was faster does not act a second time.
        /// </summary>
        private bool _enemyActedThisRound;
        private bool _fled;
        /// <summary>
        /// Guards the victory rewards. CheckEnd runs several times per turn, but XP, gold and loot
        /// are granted only on the first call that sees the enemy dead.
        /// </summary>
        private bool _resolved;
        private string _outcome = "";
        /// <summary>
        /// Log trims this to the last eight lines, and OnGUI shows the newest five.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// The -10 start values put these timestamps well in the past, so each effect's age check
        /// fails until combat code writes a real time.
        /// </summary>
        private float _slashFxStart = -10f;        // when the sword slash began (time)
        private float _enemyAnimStart = -10f;      // when the enemy strike began
        private float _enemyDeathTime = -10f;
        private float _enemyHitTime = -10f;        // when the enemy last took damage (flash + shake)
        private float _heroHitTime = -10f;         // when the hero last took damage
        private float _goldBurstStart = -10f;      // when the gold sparkle burst began
        private float _petAnimStart = -10f;        // when the pet's lunge began
        private readonly List<FloatNum> _floats = new List<FloatNum>(); // rising combat numbers
        /// <summary>
        /// A rising number. t0 is its spawn time; gold entries last longer and show "+N Gold", and
        /// crit entries show in yellow with "!".
        /// </summary>
        private struct FloatNum { public float t0; public Vector2 pos; public int amount; public bool crit; public bool onEnemy; public bool gold; }
        /// <summary>
        /// Compared against Time.unscaledTime. CheckEnd sets it to 2.2 seconds ahead when the hero
        /// levels up.
        /// </summary>
        private float _levelUpUntil;               // shows the LEVEL UP banner until this time
        private string _levelUpText = "LEVEL UP!";
        private Texture2D _bnrTex;                 // level-up banner texture
        /// <summary>
        /// Called when the Continue button is clicked on the BattleOver screen.
        /// </summary>
        private System.Action _onFinished;
        private Combatant _pet;         // optional battle companion
        /// <summary>
        /// Begin does not clear _pet, so a pet set before one battle stays for later battles until
        /// SetPet is called again.
        /// </summary>
        public void SetPet(Combatant pet) { _pet = pet; }

        private GUIStyle _style;

        /// <summary>
        /// Must be called before OnGUI draws anything, because OnGUI returns early while _hero is
        /// null. Resets menus, buffs, ailments, flags and effect timers, then starts the opening
        /// round.
        /// </summary>
        public void Begin(PlayerParty party, Combatant enemy, System.Action onFinished)
        {
            _party = party;
            _hero = party.Hero;
            _enemy = enemy;
            _onFinished = onFinished;

            // This only holds briefly: StartCoroutine below runs RoundStartRoutine up to its first
            // yield before returning, and that switches to Resolving, so input stays locked until
            // the opening round finishes.
            _phase = Phase.PlayerInput;
            _cmd = CmdMenu.Main;
            _defending = false;
            _hasteTurns = 0; _shieldTurns = 0; _empowerTurns = 0;
            _turnActor = 1;
            _heroSt = new Ail(); _enemySt = new Ail();
            _fled = false;
            _resolved = false;
            _outcome = "";
            _log.Clear();
            _fireballActive = false;
            _slashFxStart = -10f;
            _enemyAnimStart = -10f;
            _enemyDeathTime = -10f;
            _petAnimStart = -10f;
            _goldBurstStart = -10f;
            _heroAnim = HeroAnim.None;
            _floats.Clear();
            Log("A wild " + _enemy.Name + " ambushes you!");

            StartCoroutine(RoundStartRoutine());
        }

        /// <summary>
        /// The opening round, which has no player action: ailments tick and a faster enemy may
        /// strike first. Then input opens, unless that strike already ended the battle.
        /// </summary>
        IEnumerator RoundStartRoutine()
        {
            _phase = Phase.Resolving;
            yield return BeginRoundRoutine();
            if (_phase != Phase.BattleOver) _phase = Phase.PlayerInput;
        }

        /// <summary>
        /// Shared start of every round. Buffs tick down, poison and burn deal damage, and then a
        /// faster enemy acts before the hero can choose. Callers must check _phase afterwards,
        /// because a tick or the enemy's strike can end the battle.
        /// </summary>
        IEnumerator BeginRoundRoutine()
        {
            _enemyActedThisRound = false;
            // new round: spells tick down their durations
            if (_hasteTurns > 0) _hasteTurns--;
            if (_shieldTurns > 0) _shieldTurns--;
            if (_empowerTurns > 0) _empowerTurns--;

            // ailments: poison & burn tick once per round
            yield return TickDots();
            if (CheckEnd()) yield break;

            // enemy movement: if enemy is faster, they act first this round
            if (_enemy.IsAlive && _enemy.Stats.speed > HeroSpeed())
            {
                _turnActor = 2;
                // EnemyActRoutine sets _enemyActedThisRound, which makes TakeTurn skip the enemy
                // later in this round.
                yield return EnemyActRoutine();
                // The result is ignored because a loss has already set _phase to BattleOver, which
                // both callers check before reopening input.
                CheckEnd();
            }
            _turnActor = 1;
        }

        /// <summary>
        /// Enemy damage per round is poison at 4% of max HP (at least 2) plus burn at 6% (at least
        /// 3). Example: an enemy with 100 max HP that has both takes 4 + 6 = 10; at 30 max HP it
        /// takes 2 + 3 = 5, because the minimums win. The hero's burn uses 5% instead of 6%.
        /// </summary>
        IEnumerator TickDots()
        {
            if (_enemy.IsAlive && (_enemySt.poison > 0 || _enemySt.burn > 0))
            {
                int dot = 0;
                if (_enemySt.poison > 0) { dot += Mathf.Max(2, Mathf.RoundToInt(_enemy.Stats.maxHP * 0.04f)); _enemySt.poison--; }
                if (_enemySt.burn > 0) { dot += Mathf.Max(3, Mathf.RoundToInt(_enemy.Stats.maxHP * 0.06f)); _enemySt.burn--; }
                // Each counter was already decremented above, so a 3-round ailment deals damage in
                // exactly three round starts.
                _enemy.TakeDamage(dot);
                OnEnemyDamaged(dot, false);
                Log($"The {_enemy.Name} takes {dot} from its wounds.");
                yield return Pace(0.3f);
            }
            if (_hero.IsAlive && (_heroSt.poison > 0 || _heroSt.burn > 0))
            {
                int dot = 0;
                if (_heroSt.poison > 0) { dot += Mathf.Max(2, Mathf.RoundToInt(_hero.Stats.maxHP * 0.04f)); _heroSt.poison--; }
                if (_heroSt.burn > 0) { dot += Mathf.Max(3, Mathf.RoundToInt(_hero.Stats.maxHP * 0.05f)); _heroSt.burn--; }
                _hero.TakeDamage(dot); OnHeroDamaged(dot, false);
                AudioManager.Instance.PlaySfx("hurt");
                Log($"You take {dot} from your ailments.");
                yield return Pace(0.3f);
            }
        }

        /// <summary>
        /// Resolves one player command and then the rest of the round. An action that can't be paid
        /// for gives back the turn; any other action runs pet, enemy and next-round start, with
        /// CheckEnd after each stage so a death stops the sequence at once.
        /// </summary>
        IEnumerator TakeTurn(PlayerAction action)
        {
            _phase = Phase.Resolving;
            _turnActor = 1;
            // Cleared by the branches that fail for lack of MP or items. The turn is then handed
            // back with no enemy reply and no round tick.
            bool consumed = true;

            switch (action)
            {
                case PlayerAction.Attack:
                    StartHeroAnim(HeroAnim.Slash);
                    // The wait comes before the damage so the slash animation plays before the
                    // number appears.
                    yield return Pace(0.33f);
                    {
                        bool crit;
                        // EmpMul scales the result after the damage calculation. Example: 20
                        // physical damage under Empower becomes round(26.0) = 26.
                        int dmg = Mathf.RoundToInt(DamageCalculator.Physical(_hero, _enemy, out crit) * EmpMul);
                        _enemy.TakeDamage(dmg);
                        AudioManager.Instance.PlaySfx("sword");
                        OnEnemyDamaged(dmg, crit);
                        // Starts the 0.26-second slash arc that DrawSlashFx draws over the enemy.
                        _slashFxStart = Time.unscaledTime;
                        Log($"You strike the {_enemy.Name} for {dmg}{(crit ? " (CRIT!)" : "")}.");
                    }
                    yield return Pace(0.35f);
                    break;

                case PlayerAction.PowerStrike:
                    StartHeroAnim(HeroAnim.Slash);
                    yield return Pace(0.36f);
                    {
                        bool crit;
                        // Power Strike costs no MP; its multiplier comes from the skill rank and
                        // is stacked with Empower.
                        int dmg = Mathf.RoundToInt(DamageCalculator.Physical(_hero, _enemy, out crit) * Skills.PowerStrikeMul(_party.SkillRank("power")) * EmpMul);
                        _enemy.TakeDamage(dmg);
                        AudioManager.Instance.PlaySfx("sword");
                        OnEnemyDamaged(dmg, crit);
                        _slashFxStart = Time.unscaledTime;
                        Log($"POWER STRIKE hits the {_enemy.Name} for {dmg}{(crit ? " (CRIT!)" : "")}!");
                    }
                    yield return Pace(0.35f);
                    break;

                case PlayerAction.Defend:
                    // Consumed by the next Mitigate call, which is normally the enemy's reply this
                    // round.
                    _defending = true;
                    Log("You raise your guard — incoming damage halved this round.");
                    yield return Pace(0.25f);
                    break;

                case PlayerAction.Fireball:
                    if (!_hero.TrySpendMP(FireballMPCost))
                    {
                        Log("Not enough MP for Fireball!");
                        consumed = false;
                    }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        AudioManager.Instance.PlaySfx("fire");
                        // The projectile fields are read by DrawProjectiles. The two centers come
                        // from the latest DrawCombatants frame, so the shot follows the positions
                        // currently on screen.
                        _fireballActive = true;       // fire streaks from hero to enemy
                        _fireballStart = Time.unscaledTime;
                        _fireballFrom = _heroCenter;
                        _fireballTo = _enemyCenter;
                        yield return Pace(0.45f);
                        bool crit;
                        // Magic damage gets its base power from the fire skill rank, then is
                        // multiplied by Empower.
                        int dmg = Mathf.RoundToInt(DamageCalculator.Magic(_hero, _enemy, Skills.FireballPower(_party.SkillRank("fire")), out crit) * EmpMul);
                        _enemy.TakeDamage(dmg);
                        OnEnemyDamaged(dmg, crit);
                        Log($"You cast Fireball for {dmg}{(crit ? " (CRIT!)" : "")}!  (MP {_hero.MP}/{_hero.Stats.maxMP})");
                        // A burn is applied only to a surviving enemy, with a 60% chance.
                        // Mathf.Max means a new burn never shortens a longer one already running.
                        if (_enemy.IsAlive && Random.value < 0.6f)
                        {
                            _enemySt.burn = Mathf.Max(_enemySt.burn, 3);
                            Log($"The {_enemy.Name} is set ABLAZE!");
                        }
                        yield return Pace(0.25f);
                    }
                    break;

                case PlayerAction.IceLance:
                    if (!_hero.TrySpendMP(IceMPCost))
                    {
                        Log("Not enough MP for Ice Lance!");
                        consumed = false;
                    }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        AudioManager.Instance.PlaySfx("fire");
                        _fireballActive = true;
                        _fireballStart = Time.unscaledTime;
                        _fireballFrom = _heroCenter;
                        _fireballTo = _enemyCenter;
                        yield return Pace(0.45f);
                        bool crit;
                        // Same projectile and damage path as Fireball; the power comes from the
                        // ice rank.
                        int dmg = Mathf.RoundToInt(DamageCalculator.Magic(_hero, _enemy, Skills.IcePower(_party.SkillRank("ice")), out crit) * EmpMul);
                        _enemy.TakeDamage(dmg);
                        OnEnemyDamaged(dmg, crit);
                        Log($"You cast Ice Lance for {dmg}{(crit ? " (CRIT!)" : "")}!  (MP {_hero.MP}/{_hero.Stats.maxMP})");
                        // A 40% freeze sets stun to at least 1. The enemy's next EnemyActRoutine
                        // uses it up and skips that action.
                        if (_enemy.IsAlive && Random.value < 0.4f)
                        {
                            _enemySt.stun = Mathf.Max(_enemySt.stun, 1);
                            Log($"The {_enemy.Name} is FROZEN solid — it'll lose its turn!");
                        }
                        yield return Pace(0.25f);
                    }
                    break;

                case PlayerAction.HealSpell:
                    if (!_hero.TrySpendMP(HealMPCost))
                    {
                        Log("Not enough MP to Heal!");
                        consumed = false;
                    }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        yield return Pace(0.3f);
                        // The heal is the hero's magic stat plus a rank bonus. AbilityDesc shows
                        // the same sum on the button.
                        int amt = _hero.Stats.magic + Skills.HealBonus(_party.SkillRank("heal"));
                        _hero.Heal(amt);
                        AudioManager.Instance.PlaySfx("levelup");
                        Log($"You cast Heal (+{amt} HP). HP {_hero.HP}/{_hero.Stats.maxHP}.  (MP {_hero.MP}/{_hero.Stats.maxMP})");
                        yield return Pace(0.25f);
                    }
                    break;

                case PlayerAction.UseHeal:
                    // The Item menu already disables empty potion buttons; this check also returns
                    // the turn if the count is zero.
                    if (_party.Potions <= 0) { Log("No healing potions left!"); consumed = false; }
                    else
                    {
                        _party.Potions--;
                        _hero.Heal(PotionHeal);
                        Log($"You drink a Healing Potion (+{PotionHeal} HP). HP {_hero.HP}/{_hero.Stats.maxHP}.");
                        yield return Pace(0.35f);
                    }
                    break;

                case PlayerAction.UseGreater:
                    if (_party.GreaterPotions <= 0) { Log("No greater potions left!"); consumed = false; }
                    else
                    {
                        _party.GreaterPotions--;
                        _hero.Heal(GreaterHeal);
                        Log($"You drink a Greater Potion (+{GreaterHeal} HP). HP {_hero.HP}/{_hero.Stats.maxHP}.");
                        yield return Pace(0.35f);
                    }
                    break;

                case PlayerAction.UseMana:
                    if (_party.ManaPotions <= 0) { Log("No mana potions left!"); consumed = false; }
                    else
                    {
                        _party.ManaPotions--;
                        // Clamped, so drinking at 40/45 MP gives 45, not 55.
                        _hero.MP = Mathf.Min(_hero.Stats.maxMP, _hero.MP + ManaRestore);
                        Log($"You drink a Mana Potion (+{ManaRestore} MP). MP {_hero.MP}/{_hero.Stats.maxMP}.");
                        yield return Pace(0.35f);
                    }
                    break;

                case PlayerAction.Flurry:
                {
                    // The hit count comes from the flurry rank. The loop stops early once the
                    // enemy dies, and each hit deals at least 1 even if the calculation rounds to
                    // 0.
                    int hits = Skills.FlurryHits(_party.SkillRank("flurry"));
                    Log($"FLURRY — a rapid {hits}-hit combo!");
                    for (int h = 0; h < hits && _enemy.IsAlive; h++)
                    {
                        StartHeroAnim(HeroAnim.Slash);
                        yield return Pace(0.22f);
                        bool crit;
                        int dmg = Mathf.Max(1, Mathf.RoundToInt(DamageCalculator.Physical(_hero, _enemy, out crit) * Skills.FlurryMul(_party.SkillRank("flurry")) * EmpMul));
                        _enemy.TakeDamage(dmg);
                        AudioManager.Instance.PlaySfx("sword");
                        OnEnemyDamaged(dmg, crit);
                        _slashFxStart = Time.unscaledTime;
                        Log($"  hit {h + 1}: {dmg}{(crit ? " CRIT!" : "")}");
                        yield return Pace(0.16f);
                    }
                    break;
                }

                case PlayerAction.Meteor:
                    if (!_hero.TrySpendMP(MeteorMPCost))
                    {
                        Log("Not enough MP for Meteor!");
                        consumed = false;
                    }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        AudioManager.Instance.PlaySfx("fire");
                        _fireballActive = true;
                        _fireballStart = Time.unscaledTime;
                        _fireballFrom = _heroCenter;
                        _fireballTo = _enemyCenter;
                        // A longer wind-up than the other spells before Meteor's damage lands.
                        yield return Pace(0.55f);
                        bool crit;
                        int dmg = Mathf.RoundToInt(DamageCalculator.Magic(_hero, _enemy, Skills.MeteorPower(_party.SkillRank("meteor")), out crit) * EmpMul);
                        _enemy.TakeDamage(dmg);
                        OnEnemyDamaged(dmg, true);
                        _enemyHitTime = Time.unscaledTime;
                        Log($"METEOR crashes down for {dmg}{(crit ? " (CRIT!)" : "")}!  (MP {_hero.MP}/{_hero.Stats.maxMP})");
                        yield return Pace(0.3f);
                    }
                    break;

                case PlayerAction.Haste:
                    if (!_hero.TrySpendMP(HasteMPCost)) { Log("Not enough MP for Haste!"); consumed = false; }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        // The buff length comes from the skill rank; casting again resets the
                        // count rather than adding to it.
                        _hasteTurns = Skills.BuffTurns(_party.SkillRank("haste"));
                        AudioManager.Instance.PlaySfx("levelup");
                        Log("HASTE — your speed surges; you'll act first for a few rounds.");
                        yield return Pace(0.3f);
                    }
                    break;

                case PlayerAction.Shield:
                    if (!_hero.TrySpendMP(ShieldMPCost)) { Log("Not enough MP for Shield!"); consumed = false; }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        _shieldTurns = Skills.BuffTurns(_party.SkillRank("shield"));
                        AudioManager.Instance.PlaySfx("levelup");
                        Log("SHIELD — a ward cuts incoming damage by 35% for several rounds.");
                        yield return Pace(0.3f);
                    }
                    break;

                case PlayerAction.Empower:
                    if (!_hero.TrySpendMP(EmpowerMPCost)) { Log("Not enough MP for Empower!"); consumed = false; }
                    else
                    {
                        StartHeroAnim(HeroAnim.Cast);
                        _empowerTurns = Skills.BuffTurns(_party.SkillRank("emp"));
                        AudioManager.Instance.PlaySfx("levelup");
                        Log("EMPOWER — your blows hit 30% harder for several rounds.");
                        yield return Pace(0.3f);
                    }
                    break;

                case PlayerAction.Run:
                    // A successful escape ends the battle directly, with no CheckEnd call, so no
                    // rewards are granted and the enemy does not reply. A failed attempt uses up
                    // the turn.
                    if (Random.value < RunChance)
                    {
                        _fled = true;
                        _outcome = "You fled the battle.";
                        Log(_outcome);
                        _phase = Phase.BattleOver;
                        yield break;
                    }
                    Log("You couldn't escape!");
                    yield return Pace(0.25f);
                    break;
            }

            // Returning to input here skips the pet, the enemy and the round tick, so a failed
            // spell or potion costs nothing.
            if (!consumed) { _phase = Phase.PlayerInput; yield break; }

            if (CheckEnd()) yield break;

            // pet acts alongside the hero
            if (_pet != null && _enemy.IsAlive) { yield return PetActRoutine(); if (CheckEnd()) yield break; }

            // enemy turn (unless it already acted on a fast opener this round)
            if (!_enemyActedThisRound)
            {
                yield return EnemyActRoutine();
                if (CheckEnd()) yield break;
            }

            // round over → next round
            yield return BeginRoundRoutine();
            if (_phase != Phase.BattleOver) _phase = Phase.PlayerInput;
        }

        // ---------- helpers ----------
        private int Mitigate(int dmg)
        {
            // Defend is applied first, then Shield. Example: 20 damage becomes 20/2 = 10, then
            // round(6.5) = 6, since RoundToInt rounds halves to even. Each step keeps at least 1
            // damage.
            if (_defending) { dmg = Mathf.Max(1, dmg / 2); _defending = false; }
            if (_shieldTurns > 0) dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * 0.65f));
            return dmg;
        }
        /// <summary>
        /// Haste adds a flat 6 speed. Both the opener check and the turn-order panel use this
        /// value.
        /// </summary>
        private int HeroSpeed() { return _hero.Stats.speed + (_hasteTurns > 0 ? 6 : 0); }
        /// <summary>
        /// Multiplies the hero's outgoing damage only; pet damage doesn't use it.
        /// </summary>
        private float EmpMul { get { return _empowerTurns > 0 ? 1.30f : 1f; } }
        private string BuffStr()
        {
            string s = "";
            if (_hasteTurns > 0) s += " [HAST]";
            if (_shieldTurns > 0) s += " [SHLD]";
            if (_empowerTurns > 0) s += " [EMP]";
            return s;
        }

        /// <summary>
        /// The pet's strike deals 60% of its physical damage against the enemy, at least 1.
        /// _petAnimStart starts its 0.5-second lunge in DrawCombatants.
        /// </summary>
        IEnumerator PetActRoutine()
        {
            _petAnimStart = Time.unscaledTime;
            yield return Pace(0.22f);
            bool crit;
            int pdmg = Mathf.Max(1, Mathf.RoundToInt(DamageCalculator.Physical(_pet, _enemy, out crit) * 0.6f));
            _enemy.TakeDamage(pdmg); AudioManager.Instance.PlaySfx("sword");
            OnEnemyDamaged(pdmg, crit);
            Log($"{_pet.Name} savages the {_enemy.Name} for {pdmg}{(crit ? " (CRIT!)" : "")}!");
            yield return Pace(0.3f);
        }

        IEnumerator EnemyActRoutine()
        {
            // Marked as acted before the stun check, so a frozen enemy still counts as having had
            // its turn this round.
            if (!_enemy.IsAlive) yield break;
            _enemyActedThisRound = true;
            _turnActor = 2;
            // frozen — miss the turn
            if (_enemySt.stun > 0) { _enemySt.stun--; Log($"The {_enemy.Name} is frozen and cannot act!"); yield return Pace(0.45f); yield break; }
            _enemyAnimStart = Time.unscaledTime;
            yield return Pace(0.25f);

            // boss enemies (ones with a guaranteed drop) unleash far stronger attacks
            bool boss = _enemy.GuaranteedDrop != null;
            // One roll picks the attack. A boss uses the element attack below 0.38, a strike from
            // 0.38 to 0.62 and a basic hit otherwise (38% / 24% / 38%). A normal enemy strikes
            // below 0.28 and hits normally otherwise (28% / 72%).
            float roll = Random.value;
            bool crit;

            // BOSS ONLY: a devastating element attack that leaves
            // you burning or poisoned
            if (boss && roll < 0.38f)
            {
                AudioManager.Instance.PlaySfx("fire");
                // 1.9 times physical damage. It is shown as a crit number whatever the
                // calculation's crit flag.
                int dmg = Mathf.RoundToInt(DamageCalculator.Physical(_enemy, _hero, out crit) * 1.9f);
                dmg = Mitigate(dmg);
                _hero.TakeDamage(dmg); AudioManager.Instance.PlaySfx("hurt");
                OnHeroDamaged(dmg, true);
                // A coin flip between 3 rounds of burn and 3 rounds of poison. Max keeps a longer
                // ailment already running.
                if (Random.value < 0.5f) { _heroSt.burn = Mathf.Max(_heroSt.burn, 3); Log($"{_enemy.Name} unleashes INFERNO for {dmg} — you're BURNING!"); }
                else { _heroSt.poison = Mathf.Max(_heroSt.poison, 3); Log($"{_enemy.Name} looses a VENOM BURST for {dmg} — you're POISONED!"); }
            }
            else
            {
                // A strike is then split 50/50 between a heavy 1.4x blow and a normal-damage bite
                // that applies the enemy's ailment.
                float strikeChance = boss ? 0.62f : 0.28f;
                if (roll < strikeChance)
            {
                // heavier blow
                if (Random.value < 0.5f)
                {
                    int dmg = Mathf.RoundToInt(DamageCalculator.Physical(_enemy, _hero, out crit) * 1.4f);
                    // Every enemy hit passes through Mitigate, so Defend and Shield reduce heavy
                    // blows and element attacks too.
                    dmg = Mitigate(dmg);
                    _hero.TakeDamage(dmg);
                    AudioManager.Instance.PlaySfx("hurt");
                    OnHeroDamaged(dmg, crit);
                    Log($"The {_enemy.Name} lands a HEAVY blow for {dmg}!");
                }
                else
                {
                    int dmg = DamageCalculator.Physical(_enemy, _hero, out crit);
                    dmg = Mitigate(dmg);
                    _hero.TakeDamage(dmg);
                    AudioManager.Instance.PlaySfx("hurt");
                    OnHeroDamaged(dmg, crit);
                    // monster ailments by kind
                    switch (_enemy.BiteAilment)
                    {
                        case Combatant.Bite.Burn:
                            _heroSt.burn = Mathf.Max(_heroSt.burn, 3);
                            Log($"The {_enemy.Name} sears you for {dmg} — you're BURNING!");
                            break;
                        case Combatant.Bite.Frost:
                            _heroSt.poison = Mathf.Max(_heroSt.poison, 3);
                            Log($"The {_enemy.Name} bites deep for {dmg} — FROSTBITE sets in!");
                            break;
                        default:
                            _heroSt.poison = Mathf.Max(_heroSt.poison, 3);
                            Log($"The {_enemy.Name} bites for {dmg} — you're POISONED!");
                            break;
                    }
                }
            }
            else
            {
                int dmg = DamageCalculator.Physical(_enemy, _hero, out crit);
                dmg = Mitigate(dmg);
                _hero.TakeDamage(dmg);
                AudioManager.Instance.PlaySfx("hurt");
                OnHeroDamaged(dmg, crit);
                Log($"The {_enemy.Name} hits you for {dmg}{(crit ? " (CRIT!)" : "")}.  HP {_hero.HP}/{_hero.Stats.maxHP}.");
            }
            }
            yield return Pace(0.35f);
        }

        /// <summary>
        /// Returns true and sets BattleOver once either side is dead. The enemy is checked first,
        /// so a round in which both fall counts as a win.
        /// </summary>
        private bool CheckEnd()
        {
            if (!_enemy.IsAlive)
            {
                if (!_resolved)
                {
                    _resolved = true;
                    // XP is scaled by the level gap and never falls below 1. Example: an XPReward
                    // of 40 with a gap scale of 0.5 gives 20. Any scale below 1 adds the "too
                    // easy" note to the outcome.
                    float gap = Combatant.XPGapScale(_hero.Level, _enemy.Level);
                    int xp = Mathf.Max(1, Mathf.RoundToInt(_enemy.XPReward * gap));
                    // GainXP returns the number of levels gained, which decides whether the banner
                    // shows and what it says.
                    int ups = _hero.GainXP(xp);
                    _party.Gold += _enemy.GoldReward;
                    _goldBurstStart = Time.unscaledTime;
                    _goldBurstPos = _enemyCenter;
                    // The gold total appears as a rising number at the enemy's drawn position,
                    // next to the sparkle burst.
                    _floats.Add(new FloatNum { t0 = Time.unscaledTime, pos = _enemyCenter, amount = _enemy.GoldReward, gold = true });

                    if (ups > 0)
                    {
                        _levelUpUntil = Time.unscaledTime + 2.2f;
                        // Several levels from one fight are named in the banner, e.g. "LEVEL UP!
                        // +2 LEVELS".
                        _levelUpText = ups > 1 ? $"LEVEL UP!  +{ups} LEVELS" : "LEVEL UP!";
                        AudioManager.Instance.PlaySfx("levelup");
                    }

                    _outcome = $"Victory! Defeated the {_enemy.Name}: +{xp} XP, +{_enemy.GoldReward} gold."
                               + (gap < 1f ? "  (too easy — hunt tougher prey for full XP)" : "")
                               + (ups > 0 ? $"  Reached Level {_hero.Level}!" : "");

                    // loot — tougher foes, better odds; the guaranteed special weapon is separate (below)
                    float lootBoost = _enemy.Name.StartsWith("Champion") ? 2f
                                    : _enemy.Name.StartsWith("Elite") ? 1.5f : 1f;
                    // A null result means no random drop this time. A full bag loses the item and
                    // says so in the outcome.
                    Ware? drop = Loot.RollDrop(_enemy.Level, lootBoost);
                    if (drop != null)
                    {
                        if (_party.TryAddWare(drop.Value)) { _outcome += "\nDropped: " + drop.Value.Name + "!  (equip with G)"; Log($"The {_enemy.Name} dropped a {drop.Value.Name}!"); }
                        else { _outcome += "\nDropped " + drop.Value.Name + " — but your bag was full!"; Log("Bag full — couldn't pick up the " + drop.Value.Name + "."); }
                    }

                    // trophy — material for a craft recipe (sell at the Market too)
                    if (!string.IsNullOrEmpty(_enemy.Trophy) && Random.value < _enemy.TrophyChance)
                    {
                        _party.AddMaterial(_enemy.Trophy, 1);
                        _outcome += "\nTrophy: " + _enemy.Trophy + " ×1  (sell it at the Market)";
                        Log($"You claim a {_enemy.Trophy}.");
                    }

                    // enemies with a guaranteed drop always hand over their unique weapon.
                    if (_enemy.GuaranteedDrop != null)
                    {
                        var g = _enemy.GuaranteedDrop.Value;
                        if (_party.TryAddWare(g)) { _outcome += "\n★ " + _enemy.Name + " dropped the " + g.Name + "! ★"; Log($"★ Rare drop: {g.Name}!"); }
                        else { _outcome += "\n" + g.Name + " dropped — but your bag is full! (clear space, it's worth it)"; Log("Bag full — couldn't take the " + g.Name + "!"); }
                    }
                    Log(_outcome);
                    AudioManager.Instance.PlaySfx("victory");
                    if (ups > 0) Log($"LEVEL UP! You are now level {_hero.Level}. Stats rose and HP/MP restored!");
                }
                // Runs on every call that sees a dead enemy, after rewards have been granted once.
                _phase = Phase.BattleOver;
                return true;
            }
            if (!_hero.IsAlive)
            {
                _outcome = "You were defeated...";
                Log(_outcome);
                _phase = Phase.BattleOver;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read from current HP, not from _outcome. After a successful escape both sides are alive,
        /// so this is false and LastBattleFled is true.
        /// </summary>
        public bool LastBattleWon { get { return _enemy != null && !_enemy.IsAlive && _hero != null && _hero.IsAlive; } }
        public bool LastBattleFled { get { return _fled; } }

        /// <summary>
        /// Keeps only the newest eight lines by dropping the oldest.
        /// </summary>
        private void Log(string line)
        {
            _log.Add(line);
            if (_log.Count > 8) _log.RemoveAt(0);
        }

        // ---------- rendering ----------
        // Combatant-centric anims (decoupled from GameObjects)
        private enum HeroAnim { None, Slash, Cast }
        private HeroAnim _heroAnim = HeroAnim.None;
        private float _heroAnimStart;
        /// <summary>
        /// Sprite arrays are loaded on the first DrawCombatants call and kept for this component's
        /// lifetime.
        /// </summary>
        private Sprite[] _heroSlash, _heroCast;
        private Sprite _heroPortrait; private bool _heroPortraitTried;
        private Vector2 _enemyCenter, _heroCenter;
        const float FrameTime = 0.07f, FlashTime = 0.18f;
        private bool _heroAnimLoaded;

        /// <summary>
        /// Restarts the hero's slash or cast from frame 0. DrawCombatants resets it to None once
        /// the frames run out.
        /// </summary>
        private void StartHeroAnim(HeroAnim a) { _heroAnim = a; _heroAnimStart = Time.unscaledTime; }

        // -------- combat feedback: enemy/hero react when struck (flash + shake + rising number)
        private void OnEnemyDamaged(int dmg, bool crit)
        {
            _enemyHitTime = Time.unscaledTime;
            _floats.Add(new FloatNum { t0 = Time.unscaledTime, pos = _enemyCenter, amount = dmg, crit = crit, onEnemy = true });
        }
        private void OnHeroDamaged(int dmg, bool crit)
        {
            _heroHitTime = Time.unscaledTime;
            _floats.Add(new FloatNum { t0 = Time.unscaledTime, pos = _heroCenter, amount = dmg, crit = crit, onEnemy = false });
        }
        /// <summary>
        /// Draws enemy, pet and hero with their animations and small bars. It also writes
        /// _enemyCenter and _heroCenter, which the combat code reads for projectile paths and
        /// number positions, so those stay zero until the first OnGUI frame.
        /// </summary>
        private void DrawCombatants()
        {
            // The hero's sheets are loaded only once; the flag is set even if a load returns null.
            if (!_heroAnimLoaded)
            {
                // hero battle sheets: slash and cast
                _heroSlash = LpcArt.LoadFrames("Sprites/Hero2", 27, 0, 6, 13, 39);
                _heroCast = LpcArt.LoadFrames("Sprites/Hero2", 0, 0, 7, LpcArt.HeroCols, LpcArt.HeroRows);
                _heroAnimLoaded = true;
            }


            // enemy (idle sway + attack lunge)
            Rect enemyBox = new Rect(GameManager.SW - 200f - 60f, 60f, 200f, 200f);
            // The enemy's target point sits 30 px below the top of its box, not at the box center.
            _enemyCenter = new Vector2(enemyBox.center.x, enemyBox.y + 30f);
            Sprite spr = _enemy.Portrait;
            bool hasFrames = _enemy.PortraitFrames != null && _enemy.PortraitFrames.Length != 0;
            if (hasFrames)
            {
                float efps = (_enemy.PortraitFps > 0f) ? _enemy.PortraitFps : 6f;
                // The frame is chosen from time, not a counter. Example: at 6 fps and 2.5 s,
                // floor(15) % 4 frames = frame 3. The fps falls back to 6 when none is set.
                int eframe = Mathf.FloorToInt(Time.unscaledTime * efps) % _enemy.PortraitFrames.Length;
                if (_enemy.PortraitFrames[eframe] != null) spr = _enemy.PortraitFrames[eframe];
            }
            // Animated enemies sway up to 8 px up and down; a single static portrait gets no sway.
            float sway = hasFrames ? (Mathf.Sin(Time.unscaledTime * 2f) * 8f) : 0f; // sprites: sway via code; Kenney portraits already bob
            Rect eRect = new Rect(enemyBox.x, enemyBox.y + sway, 200f, 200f);
            float eAtk = Time.unscaledTime - _enemyAnimStart;
            // A 0.5-second lunge toward the hero. sin(progress x pi) rises from 0 to 45 px at 0.25
            // s and returns to 0.
            if (eAtk >= 0f && eAtk < 0.5f)
            {
                Vector2 dir = _heroCenter - _enemyCenter;
                // If the two centers are less than 1 px apart, a fixed down-left direction is used
                // instead of normalizing a near-zero vector.
                dir = (dir.sqrMagnitude > 1f) ? dir.normalized : new Vector2(-0.4f, 1f);
                float off = Mathf.Sin(eAtk / 0.5f * Mathf.PI) * 45f; // down to the hero and back
                eRect.x += dir.x * off; eRect.y += dir.y * off;
                // step through the attack frames during the lunge
                if (_enemy.AttackFrames != null && _enemy.AttackFrames.Length > 0)
                {
                    // Spreads the attack frames across the lunge. The index is clamped so the
                    // final instant can't pass the last frame.
                    int af = Mathf.Min(_enemy.AttackFrames.Length - 1,
                        Mathf.FloorToInt(eAtk / 0.5f * _enemy.AttackFrames.Length));
                    if (_enemy.AttackFrames[af] != null) spr = _enemy.AttackFrames[af];
                }
            }
            if (!_enemy.IsAlive && _enemy.DeathFrames != null && _enemy.DeathFrames.Length > 0)
            {
                // The death start is latched on the first frame the dead enemy is drawn. Frames
                // then advance every 0.15 s and hold on the last one, and the rect drops any sway
                // or lunge offset.
                if (_enemyDeathTime < 0f) _enemyDeathTime = Time.unscaledTime;
                int df = Mathf.Min(_enemy.DeathFrames.Length - 1, Mathf.FloorToInt((Time.unscaledTime - _enemyDeathTime) / 0.15f));
                if (_enemy.DeathFrames[df] != null) spr = _enemy.DeathFrames[df];
                eRect = new Rect(enemyBox.x, enemyBox.y, 200f, 200f);
            }
            if (spr != null)
            {
                Color eCol = GUI.color;
                // GUI.color is saved and restored around the tint so it doesn't leak into later
                // draws. DrawSpriteFX may replace the tint with the hit flash for 0.18 s.
                if (_enemy.Tint != Color.white) GUI.color = _enemy.Tint; // per-enemy tint
                DrawSpriteFX(eRect, spr, _enemyHitTime);
                GUI.color = eCol;
            }
            else
            {
                // With no sprite, a texture picked by enemy name is drawn instead, shaken but not
                // tinted.
                Texture2D etex = Art.GetTexture(EnemyKey(_enemy.Name));    // Kenney portrait fallback
                if (etex != null) GUI.DrawTexture(ShakeRect(eRect, _enemyHitTime), etex, ScaleMode.ScaleToFit, true);
            }
            GUI.Label(new Rect(enemyBox.x, enemyBox.y - 24f, 200f, 22f), $"{_enemy.Name}  Lv {_enemy.Level}", _bSmall);
            // Enemy HP fraction for the overhead bar. The header bar in OnGUI guards the divisor
            // with Mathf.Max.
            DrawBar(new Rect(enemyBox.x + 30f, enemyBox.yMax - 6f, 140f, 16f), (float)_enemy.HP / _enemy.Stats.maxHP, new Color(0.85f, 0.2f, 0.2f));

            // the pet stands beside the hero and lunges at the foe
            if (_pet != null)
            {
                Sprite psp = _pet.Portrait;
                if (_pet.PortraitFrames != null && _pet.PortraitFrames.Length > 0)
                {
                    float pfps = _pet.PortraitFps > 0f ? _pet.PortraitFps : 6f;
                    Sprite pf = _pet.PortraitFrames[Mathf.FloorToInt(Time.unscaledTime * pfps) % _pet.PortraitFrames.Length];
                    if (pf != null) psp = pf;
                }
                if (psp != null)
                {
                    // The pet is drawn at a fixed spot beside the hero, lunging up to 55 px toward
                    // the enemy for 0.5 s after PetActRoutine starts.
                    Rect pr = new Rect(GameManager.SW - 90f - 420f, GameManager.SH - 90f - 130f, 90f, 90f);
                    float pAtk = Time.unscaledTime - _petAnimStart;
                    if (pAtk >= 0f && pAtk < 0.5f)
                    {
                        float off = Mathf.Sin(pAtk / 0.5f * Mathf.PI) * 55f;
                        Vector2 pd = (_enemyCenter - new Vector2(pr.center.x, pr.center.y)).normalized;
                        pr.x += pd.x * off; pr.y += pd.y * off;
                    }
                    // A hit time of -10 means the pet never flashes or shakes.
                    DrawSpriteFX(pr, psp, -10f);
                    GUI.Label(new Rect(pr.x - 15f, pr.yMax - 4f, 120f, 18f), _pet.Name, new GUIStyle(_bSmall) { alignment = TextAnchor.MiddleCenter });
                }
            }

            // hero portrait (idle; plays slash / cast overlay)
            if (!_heroPortraitTried)
            {
                // hero battle portrait
                _heroPortrait = LpcArt.LoadFrame("Sprites/Hero2", 10, 0, LpcArt.HeroCols, LpcArt.HeroRows);
                _heroPortraitTried = true;
            }
            Rect heroBox = new Rect(GameManager.SW - 150f - 400f, GameManager.SH - 150f - 150f, 150f, 150f);
            _heroCenter = new Vector2(heroBox.center.x, heroBox.y + 20f);
            Sprite hSpr = _heroPortrait;
            Vector2 lunge = Vector2.zero;
            // Slash frames advance every 0.1 s and the anim ends after the last one. Without slash
            // frames, a 0.32-second sine lunge of up to 75 px stands in.
            if (_heroAnim == HeroAnim.Slash)
            {
                if (_heroSlash != null)
                {
                    int sidx = Mathf.FloorToInt((Time.unscaledTime - _heroAnimStart) / 0.1f);
                    if (sidx >= _heroSlash.Length) _heroAnim = HeroAnim.None; else { hSpr = _heroSlash[sidx]; lunge = new Vector2(15f, -22f); }
                }
                else
                {
                    float prog = (Time.unscaledTime - _heroAnimStart) / 0.32f;
                    if (prog >= 1f) _heroAnim = HeroAnim.None; else { float sw = Mathf.Sin(prog * Mathf.PI) * 75f; lunge = new Vector2(sw * 0.5f, -sw); }
                }
            }
            else if (_heroAnim == HeroAnim.Cast)
            {
                // The cast advances at FrameTime (0.07 s) per frame, or ends at once if no cast
                // frames were loaded.
                if (_heroCast == null) { _heroAnim = HeroAnim.None; }
                else
                {
                    int cidx = Mathf.FloorToInt((Time.unscaledTime - _heroAnimStart) / FrameTime);
                    if (cidx >= _heroCast.Length) _heroAnim = HeroAnim.None; else hSpr = _heroCast[cidx];
                }
            }
            // slash: bigger cell so the swing reads at portrait size, foot held put
            Rect heroRect;
            // During a sprite slash the hero is drawn in a 240 px cell anchored 30 px below the
            // box bottom, so the swing fits without shifting the feet.
            if (_heroAnim == HeroAnim.Slash && _heroSlash != null)
                heroRect = new Rect(heroBox.x - 55f + lunge.x, heroBox.yMax - 240f + 30f + lunge.y, 240f, 240f);
            else
                heroRect = new Rect(heroBox.x + lunge.x, heroBox.y + lunge.y, 150f, 150f);
            if (hSpr != null) DrawSpriteFX(heroRect, hSpr, _heroHitTime);
            else
            {
                Texture2D htex = Art.GetTexture("hero"); // Kenney portrait fallback
                if (htex != null) GUI.DrawTexture(ShakeRect(heroRect, _heroHitTime), htex, ScaleMode.ScaleToFit, true);
            }
            DrawBar(new Rect(heroBox.x + 15f, heroBox.yMax + 6f, 120f, 14f), (float)_hero.HP / _hero.Stats.maxHP, new Color(0.3f, 0.8f, 0.3f));
            // A hero with zero max MP shows an empty bar instead of dividing by zero.
            float mpFrac = (_hero.Stats.maxMP > 0) ? ((float)_hero.MP / _hero.Stats.maxMP) : 0f;
            DrawBar(new Rect(heroBox.x + 15f, heroBox.yMax + 24f, 120f, 10f), mpFrac, new Color(0.3f, 0.5f, 0.9f));
        }

        // ---------- combat FX ----------
        // draws a sprite with a hit feel: lean-shake + red flash right after a strike
        private void DrawSpriteFX(Rect screen, Sprite sp, float hitTime)
        {
            float age = Time.unscaledTime - hitTime;
            Color saved = GUI.color;
            if (age < FlashTime)
            {
                float s = 1f - (age / FlashTime);
                screen.x += Mathf.Sin(age * 80f) * 6f * s;           // shake
                GUI.color = Color.Lerp(Color.white, new Color(1f, 0.4f, 0.4f), s); // red flash → white
            }
            DrawSprite(screen, sp);
            GUI.color = saved;
        }
        /// <summary>
        /// The same shake as DrawSpriteFX without the tint, for the fallback textures drawn with
        /// GUI.DrawTexture.
        /// </summary>
        private static Rect ShakeRect(Rect rect, float hitTime)
        {
            float age = Time.unscaledTime - hitTime;
            if (age < FlashTime)
            {
                float s = 1f - (age / FlashTime);
                rect.x += Mathf.Sin(age * 80f) * 6f * s;
            }
            return rect;
        }

        // damage / gold numbers that rise off the struck spot and fade
        private GUIStyle _floatStyle;
        /// <summary>
        /// Walks the list backward so RemoveAt doesn't skip entries. Damage numbers last 0.9 s and
        /// gold 1.5 s, rising 45 px and fading out. Example: a damage number at 0.45 s has p = 0.5,
        /// so it has risen 22.5 px at half alpha.
        /// </summary>
        private void DrawFloats()
        {
            if (_floats.Count == 0) return;
            // Created on first use inside OnGUI, where GUI.skin is available.
            if (_floatStyle == null) _floatStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            float now = Time.unscaledTime;
            for (int i = _floats.Count - 1; i >= 0; i--)
            {
                FloatNum f = _floats[i];
                float dur = f.gold ? 1.5f : 0.9f;
                float age = now - f.t0;
                if (age > dur) { _floats.RemoveAt(i); continue; }
                float p = age / dur;
                Color c = GUI.color;
                string txt;
                Color col;
                if (f.gold) { txt = "+" + f.amount + " Gold"; col = new Color(1f, 0.85f, 0.25f, 1f - p); }
                else if (f.crit) { txt = f.amount + "!"; col = new Color(1f, 0.85f, 0.2f, 1f - p); }
                else { txt = f.amount.ToString(); col = new Color(1f, 1f, 1f, 1f - p); }
                GUI.color = col;
                float rise = 45f * p;
                GUI.Label(new Rect(f.pos.x - 60f, f.pos.y - rise - 16f, 120f, 32f), txt, _floatStyle);
                GUI.color = c;
            }
        }

        // ===== gold sparkles after a win =====
        private Vector2 _goldBurstPos;
        /// <summary>
        /// Eight sparkles fly out at speeds of 120, 160 or 200 (i % 3) and fall back under a 240
        /// px/s² pull. Their alpha is 1.2 - age, clamped, so they stay fully opaque for the first
        /// 0.2 s of the one-second burst.
        /// </summary>
        private void DrawGoldBurst()
        {
            float age = Time.unscaledTime - _goldBurstStart;
            if (age < 0f || age > 1.0f) return;
            // Shares the static ember texture with DrawProjectiles; whichever draws first builds
            // it.
            if (_fireballTex == null) _fireballTex = BuildFireball();
            Color sc = GUI.color;
            GUI.color = new Color(1f, 0.84f, 0.25f, Mathf.Clamp01(1.2f - age));
            // a golden burst of coins bursting outward and arcing down
            for (int i = 0; i < 8; i++)
            {
                float a = i / 8f * Mathf.PI * 2f;
                float sp = 120f + (i % 3) * 40f;
                float dx = Mathf.Cos(a) * sp * 0.6f;
                float dy = -Mathf.Abs(Mathf.Sin(a)) * sp - 60f;
                float x = _goldBurstPos.x + dx * age;
                float y = _goldBurstPos.y + dy * age + 240f * age * age; // gravity
                GUI.DrawTexture(new Rect(x - 6f, y - 6f, 12f, 12f), _fireballTex); // reuse the ember texture as a gold sparkle
            }
            GUI.color = sc;
        }
        /// <summary>
        /// Draws only the sprite's own rect by turning it into 0-1 texture coordinates, then fits
        /// it inside the target box. Example: a 64x32 sprite in a 200x200 box is drawn 200x100,
        /// offset 50 px down.
        /// </summary>
        private static void DrawSprite(Rect screen, Sprite sp)
        {
            Texture2D t = sp.texture;
            Rect r = sp.rect;
            Rect uv = new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height);
            float spriteAspect = r.width / r.height, boxAspect = screen.width / screen.height;
            Rect d; // preserve aspect, centered
            if (spriteAspect > boxAspect)
            {
                float h = screen.width / spriteAspect; d = new Rect(screen.x, screen.y + (screen.height - h) * 0.5f, screen.width, h);
            }
            else
            {
                float w = screen.height * spriteAspect; d = new Rect(screen.x + (screen.width - w) * 0.5f, screen.y, w, screen.height);
            }
            GUI.DrawTextureWithTexCoords(d, t, uv);
        }

        /// <summary>
        /// The fill fraction is clamped to 0-1, so an over- or under-full value never draws past
        /// the bar's ends.
        /// </summary>
        private static void DrawBar(Rect r, float frac, Color fill)
        {
            Color saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = fill;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(frac), r.height), Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// Maps an enemy name to a fallback texture key; any name other than the two listed uses
        /// "goblin".
        /// </summary>
        private static string EnemyKey(string name)
        {
            switch (name)
            {
                case "Troll": return "troll";
                case "Dragon": return "dragon";
                default: return "goblin";
            }
        }

        // ---- sword-slash arc drawn over the struck enemy ----
        private Vector2 _fireballFrom, _fireballTo;
        private bool _fireballActive;
        private float _fireballStart;
        /// <summary>
        /// Over 0.26 s the arc grows from 90 to 225 px, fades out and turns from -50 to -10 degrees
        /// around its center. GUI.matrix is saved and restored so the rotation doesn't affect later
        /// draws.
        /// </summary>
        private void DrawSlashFx()
        {
            float age = Time.unscaledTime - _slashFxStart;
            if (age < 0f || age > 0.26f) return;
            if (_slashTex == null) _slashTex = BuildSlashArc();
            float t = age / 0.26f;
            float size = 150f * Mathf.Lerp(0.6f, 1.5f, t);
            Rect r = new Rect(_enemyCenter.x - size / 2f, _enemyCenter.y - size / 2f + 20f, size, size);
            Color saved = GUI.color;
            Matrix4x4 mtx = GUI.matrix;
            GUI.color = new Color(1f, 1f, 1f, 1f - t);
            GUIUtility.RotateAroundPivot(-50f + t * 40f, r.center);
            GUI.DrawTexture(r, _slashTex);
            GUI.matrix = mtx;
            GUI.color = saved;
        }
        private static Texture2D _slashTex;
        /// <summary>
        /// Builds a crescent of the pixels inside a radius-30 circle at (32,30) and outside a
        /// radius-30 circle at (32,16). Alpha ramps to full over 3 px from either edge. The static
        /// field caches it for all instances.
        /// </summary>
        private static Texture2D BuildSlashArc()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Vector2 center = new Vector2(32f, 30f);
            Vector2 excl = new Vector2(32f, 16f);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    Vector2 q = new Vector2(x + 0.5f, y + 0.5f);
                    float d = Vector2.Distance(q, center);
                    float dEx = Vector2.Distance(q, excl);
                    float a = 0f;
                    if (d < 30f && dEx > 30f) a = Mathf.Clamp01(Mathf.Min(30f - d, dEx - 30f) / 3f); // ring slice
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            return tex;
        }

        // ---- magic projectiles (skill spells) ----
        private void DrawProjectiles()
        {
            if (!_fireballActive) return;
            float dur = 0.5f;
            float t = (Time.unscaledTime - _fireballStart) / dur;
            if (t >= 1f) { _fireballActive = false; return; }
            if (_fireballTex == null) _fireballTex = BuildFireball();
            float animT = Time.unscaledTime;
            Color saved = GUI.color;
            // animated flame trail — stacked, flickering embers
            for (int layer = 6; layer >= 1; layer--)
            {
                // Clamped at 0 so the back trail layers wait at the hero until the head has moved
                // far enough.
                float lt = Mathf.Max(0f, t - layer * 0.045f);
                Vector2 lc = Vector2.Lerp(_fireballFrom, _fireballTo, lt);
                lc.x += Mathf.Sin(animT * 25f + layer * 1.7f) * 3f;
                lc.y += Mathf.Cos(animT * 22f + layer * 2.3f) * 3f;
                float pf = 1f + 0.3f * Mathf.Sin(animT * 35f + layer);
                GUI.color = new Color(1f, 0.3f, 0.05f, (1f - layer / 7f) * 0.5f);
                Blob(lc, (38f - layer * 4f) * pf);
            }
            // the pulsing fireball core: red → orange → hot center
            Vector2 c = Vector2.Lerp(_fireballFrom, _fireballTo, t);
            GUI.color = new Color(1f, 0.25f, 0.05f, 0.85f);
            Blob(c, 58f * (1f + 0.18f * Mathf.Sin(animT * 40f)));
            GUI.color = new Color(1f, 0.55f, 0.1f, 0.9f);
            Blob(c, 40f * (1f + 0.22f * Mathf.Sin(animT * 47f + 2f)));
            GUI.color = new Color(1f, 0.9f, 0.5f, 1f);
            Blob(c, 22f * (1f + 0.25f * Mathf.Sin(animT * 53f + 4f)));
            GUI.color = saved;
        }
        private void Blob(Vector2 c, float size) { GUI.DrawTexture(new Rect(c.x - size / 2f, c.y - size / 2f, size, size), _fireballTex); }
        private static Texture2D _fireballTex;
        /// <summary>
        /// A radial 32x32 ember: a pale core out to 0.35 of the radius, orange to 0.7, then a red
        /// rim. Alpha is (1 - d)², so it fades smoothly to clear at the edge.
        /// </summary>
        private static Texture2D BuildFireball()
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Vector2 center = new Vector2(16f, 16f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / 16f;
                    Color col;
                    if (d < 0.35f) col = new Color(1f, 0.95f, 0.6f);        // hot core
                    else if (d < 0.7f) col = new Color(1f, 0.55f, 0.1f);    // orange
                    else col = new Color(0.9f, 0.25f, 0.05f);               // red rim
                    // alpha falloff
                    col.a = Mathf.Clamp01(1f - d);
                    // Squaring the alpha makes the edge falloff sharper. Example: at half radius
                    // the alpha is 0.25, not 0.5.
                    col.a *= col.a;
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            return tex;
        }


        /// <summary>
        /// The 2.2 here matches the duration set in CheckEnd, so t climbs from 0 to 1 over the
        /// first FlashTime (0.18 s) of the banner. The panel fades in as it slides down 28 px.
        /// </summary>
        private void DrawLevelUpBanner()
        {
            if (Time.unscaledTime > _levelUpUntil) return;
            float remaining = _levelUpUntil - Time.unscaledTime;
            float t = Mathf.Clamp01((2.2f - remaining) / FlashTime);  // 0..1 as it appears
            float offsetY = (1f - t) * 28f;                     // slides in from above
            if (_bnrTex == null) { _bnrTex = new Texture2D(1, 1); _bnrTex.SetPixel(0, 0, Color.white); _bnrTex.Apply(); }
            float w = 540f, h = 72f;
            float x = GameManager.SW / 2f - w / 2f;
            float y = GameManager.SH * 0.20f + offsetY;
            Color saved = GUI.color;
            // dark banner panel + gold edges
            GUI.color = new Color(0f, 0f, 0f, 0.5f * t);
            GUI.DrawTexture(new Rect(x, y + 12f, w, h - 24f), _bnrTex);
            GUI.color = new Color(1f, 0.82f, 0.3f, t);
            GUI.DrawTexture(new Rect(x, y + 12f, w, 2f), _bnrTex);
            GUI.DrawTexture(new Rect(x, y + h - 14f, w, 2f), _bnrTex);
            GUI.color = saved;
            // headline text, pulsing gently
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 10f);
            GUIStyle big = new GUIStyle(GUI.skin.label) { fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            big.normal.textColor = new Color(1f, 0.85f * pulse, 0.3f, t);
            GUI.Label(new Rect(x, y, w, h), _levelUpText, big);
        }
        // ---------- UI ----------
        private Texture2D _uiTex;
        private GUIStyle _bTitle, _bText, _bSmall, _bBtn, _bLog, _bChip, _bBig;

        /// <summary>
        /// The 1x1 texture is checked on its own; the other styles are created together once, with
        /// _bTitle marking that they are done. _bChip and _bBig are created later by their own
        /// callers.
        /// </summary>
        void EnsureBattleStyles()
        {
            if (_uiTex == null) { _uiTex = new Texture2D(1, 1); _uiTex.SetPixel(0, 0, Color.white); _uiTex.Apply(); }
            if (_bTitle != null) return;
            _bTitle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
            _bTitle.normal.textColor = new Color(1f, 0.84f, 0.42f);
            _bText = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _bText.normal.textColor = new Color(0.92f, 0.9f, 0.84f);
            _bSmall = new GUIStyle(GUI.skin.label) { fontSize = 11 };
            _bSmall.normal.textColor = new Color(0.75f, 0.72f, 0.66f);
            _bLog = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            _bLog.normal.textColor = new Color(0.88f, 0.86f, 0.8f);
            _bBtn = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 6, 4, 4), wordWrap = true };
        }

        /// <summary>
        /// Fills a rect with a flat color and restores GUI.color afterward.
        /// </summary>
        void BRect(Rect r, Color c) { Color s = GUI.color; GUI.color = c; GUI.DrawTexture(r, _uiTex); GUI.color = s; }

        // ===== BATTLE SPEED =====
        public static bool Swift
        {
            // Saved in PlayerPrefs under "battle_swift", so the setting lasts across sessions and
            // applies to every battle.
            get { return PlayerPrefs.GetInt("battle_swift", 0) == 1; }
            set { PlayerPrefs.SetInt("battle_swift", value ? 1 : 0); }
        }
        /// <summary>Beat-pacer: every sequenced beat in the battle routines runs at
        /// Swift speed when the toggle is on.</summary>
        static WaitForSeconds Pace(float s) { return new WaitForSeconds(Swift ? s * 0.55f : s); }
        void BPanel(Rect r)
        {
            PixelUI.DrawPanel(r, new Color(0.10f, 0.09f, 0.08f, 0.96f), new Color(0.78f, 0.6f, 0.26f));
        }

        /// <summary>
        /// Chips are laid out right to left from the given right edge, in the order freeze, poison,
        /// burn, each showing its remaining rounds.
        /// </summary>
        void DrawAilChips(float right, float y, Ail a)
        {
            if (a == null || !a.Any) return;
            float x = right;
            if (a.stun > 0) x = AilChip(x, y, "FRZ " + a.stun, new Color(0.32f, 0.58f, 0.88f));
            if (a.poison > 0) x = AilChip(x, y, "PSN " + a.poison, new Color(0.32f, 0.66f, 0.30f));
            if (a.burn > 0) x = AilChip(x, y, "BRN " + a.burn, new Color(0.88f, 0.42f, 0.14f));
        }
        /// <summary>
        /// Draws a 46x15 chip ending at the given right edge and returns the next right edge, 4 px
        /// further left.
        /// </summary>
        float AilChip(float right, float y, string txt, Color c)
        {
            if (_bChip == null) { _bChip = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }; _bChip.normal.textColor = Color.white; }
            float w = 46f, h = 15f;
            float x = right - w;
            BRect(new Rect(x, y, w, h), new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 0.95f));
            BRect(new Rect(x, y, w, 1.5f), c); BRect(new Rect(x, y + h - 1.5f, w, 1.5f), c); BRect(new Rect(x, y, 1.5f, h), c); BRect(new Rect(x + w - 1.5f, y, 1.5f, h), c);
            GUI.Label(new Rect(x, y, w, h), txt, _bChip);
            return x - 4f;
        }

        /// <summary>
        /// The fill is inset 1 px inside a dark background, and the label is drawn over the bar.
        /// </summary>
        void BBar(Rect r, float frac, Color fill, string label)
        {
            BRect(r, new Color(0.04f, 0.04f, 0.05f, 0.95f));
            BRect(new Rect(r.x + 1, r.y + 1, (r.width - 2) * Mathf.Clamp01(frac), r.height - 2), fill);
            GUI.Label(new Rect(r.x + 7, r.y - 2, r.width, r.height + 4), label, _bSmall);
        }

        // ---------- AUTO-BATTLE ----------
        void Update()
        {
            // when a new turn opens, schedule the next auto move
            if (_phase == Phase.PlayerInput && _prevPhase != Phase.PlayerInput) _autoNextAt = Time.time + 0.45f;
            _prevPhase = _phase;

            // Auto-battle only acts while input is open and a battle has been started.
            if (!_auto || _phase != Phase.PlayerInput || _hero == null || _enemy == null) return;
            // safety: stop auto-battling when badly hurt
            if (_hero.HP * 100 < _hero.Stats.maxHP * 35)
            {
                _auto = false;
                Log("✦ Auto-battle OFF — you're badly hurt!");
                return;
            }
            if (Time.time >= _autoNextAt)
            {
                _cmd = CmdMenu.Main;
                // TakeTurn sets Resolving before its first yield, so the check above stops a
                // second turn from starting on the next frame.
                StartCoroutine(TakeTurn(PlayerAction.Attack));
            }
        }

        /// <summary>
        /// Draw order sets layering: the dimmed backdrop, combatants, effects, numbers and banner
        /// first, then the HUD panels on top.
        /// </summary>
        private void OnGUI()
        {
            if (_hero == null) return;
            PixelUI.ApplyFont(); GameManager.ApplyUiScale();
            EnsureBattleStyles();

            BRect(new Rect(0, 0, GameManager.SW, GameManager.SH), new Color(0.03f, 0.03f, 0.06f, 0.62f));
            DrawCombatants();
            DrawSlashFx();
            DrawProjectiles();
            DrawGoldBurst();
            DrawFloats();
            DrawLevelUpBanner();

            float cw = GameManager.SW, ch = GameManager.SH;

            // ---- enemy header (compact, top-center) ----
            float ew = 440f, ex = cw / 2 - ew / 2, ey = 22f;
            BPanel(new Rect(ex, ey, ew, 60));
            GUI.Label(new Rect(ex + 14, ey + 6, ew - 28, 22), _enemy.Name + "   ·   Lv " + _enemy.Level, _bTitle);
            DrawAilChips(ex + ew - 14, ey + 8, _enemySt);
            // Mathf.Max guards the division for an enemy with zero max HP.
            BBar(new Rect(ex + 14, ey + 32, ew - 28, 18), (float)_enemy.HP / Mathf.Max(1, _enemy.Stats.maxHP), new Color(0.82f, 0.22f, 0.22f), "HP  " + _enemy.HP + " / " + _enemy.Stats.maxHP);

            // ---- hero block (bottom-left, HUD-style stacked bars) ----
            float hw = 300f, hh = 132f, hx = 24f, hy = ch - hh - 24f;
            BPanel(new Rect(hx, hy, hw, hh));
            GUI.Label(new Rect(hx + 14, hy + 8, hw - 28, 22), _hero.Name + "   ·   Lv " + _hero.Level, _bTitle);
            DrawAilChips(hx + hw - 14, hy + 10, _heroSt);
            float bx = hx + 14, bw = hw - 28, by = hy + 36;
            BBar(new Rect(bx, by, bw, 16), (float)_hero.HP / Mathf.Max(1, _hero.Stats.maxHP), new Color(0.82f, 0.22f, 0.22f), "HP  " + _hero.HP + " / " + _hero.Stats.maxHP);
            BBar(new Rect(bx, by + 20, bw, 16), _hero.Stats.maxMP > 0 ? (float)_hero.MP / _hero.Stats.maxMP : 0f, new Color(0.26f, 0.46f, 0.92f), "MP  " + _hero.MP + " / " + _hero.Stats.maxMP);
            BBar(new Rect(bx, by + 40, bw, 14), (float)_hero.XP / Mathf.Max(1, _hero.XPToNext), new Color(0.86f, 0.7f, 0.22f), "XP  " + _hero.XP + " / " + _hero.XPToNext);
            GUI.Label(new Rect(bx, by + 58, bw, 16), "◈ " + _party.Gold + "g   ·   Potions " + (_party.Potions + _party.GreaterPotions + _party.ManaPotions) + (_defending ? "   ·   GUARDING" : "") + BuffStr(), _bSmall);

            // ---- battle log (bottom-center) ----
            float mw = 360f, mh = 110f, mx = cw / 2 - mw / 2, my = ch - mh - 24f;
            BPanel(new Rect(mx, my, mw, mh));
            // Shows the newest lines, oldest first, taking up to five of the eight kept lines.
            int show = Mathf.Min(5, _log.Count);
            for (int i = 0; i < show; i++)
                GUI.Label(new Rect(mx + 12, my + 8 + i * 19, mw - 24, 18), _log[_log.Count - show + i], _bLog);

            // ---- victory / defeat (center banner) ----
            if (_phase == Phase.BattleOver)
            {
                bool won = LastBattleWon;
                // An escape overrides the win/loss check, since after fleeing both sides are alive
                // and LastBattleWon is false.
                string head = _fled ? "ESCAPED" : (won ? "V I C T O R Y" : "D E F E A T E D");
                Color hc = _fled ? new Color(0.85f, 0.85f, 0.6f) : (won ? new Color(1f, 0.84f, 0.42f) : new Color(0.95f, 0.4f, 0.4f));
                if (_bBig == null) _bBig = new GUIStyle(_bTitle) { fontSize = 46, alignment = TextAnchor.MiddleCenter };
                _bBig.normal.textColor = hc;
                float w = 480f, x = cw / 2 - w / 2, y = ch * 0.30f;
                BPanel(new Rect(x, y, w, 78));
                BRect(new Rect(x + 20, y + 62, w - 40, 2), hc);
                GUI.Label(new Rect(x, y + 12, w, 54), head, _bBig);
            }

            // ---- turn order (top-left) ----
            float qw = 210f, qh = 64f, qx = 24f, qy = 24f;
            BPanel(new Rect(qx, qy, qw, qh));
            GUI.Label(new Rect(qx + 12, qy + 5, qw - 20, 16), "TURN ORDER", _bSmall);
            // Uses >= to match BeginRoundRoutine, where the enemy opens only when strictly faster.
            bool heroFirst = HeroSpeed() >= _enemy.Stats.speed;
            string[] names = heroFirst ? new[] { _hero.Name, _enemy.Name } : new[] { _enemy.Name, _hero.Name };
            int[] order = heroFirst ? new[] { 1, 2 } : new[] { 2, 1 };
            for (int i = 0; i < 2; i++)
            {
                // The marker follows _turnActor and is hidden once the battle is over.
                bool act = (order[i] == _turnActor) && _phase != Phase.BattleOver;
                var rr = new Rect(qx + 14, qy + 23 + i * 18, qw - 24, 18);
                GUI.Label(rr, (i + 1) + ".  " + names[i] + (act ? "   ◀ now" : ""), act ? _bTitle : _bText);
            }

            // ---- action menu (bottom-right) ----
            float pw = 300f, ph = 322f, px = cw - pw - 24f, py = ch - ph - 24f;
            BPanel(new Rect(px, py, pw, ph));
            GUILayout.BeginArea(new Rect(px + 12, py + 10, pw - 24, ph - 20));

            if (_phase == Phase.BattleOver)
            {
                GUILayout.Label(_outcome, _bText);
                GUILayout.FlexibleSpace();
                // Continue does nothing if no callback was given to Begin.
                if (GUILayout.Button("Continue", _bBtn, GUILayout.Height(34))) { if (_onFinished != null) _onFinished(); }
            }
            else if (_phase != Phase.PlayerInput)
            {
                GUILayout.Label(_auto ? "✦ auto…" : "...", _bTitle);
            }
            else if (_cmd == CmdMenu.Main)
            {
                // Starting TakeTurn switches _phase to Resolving at once, so the next OnGUI frame
                // shows the wait label instead of these buttons.
                if (GUILayout.Button("◆  Attack", _bBtn)) StartCoroutine(TakeTurn(PlayerAction.Attack));
                if (GUILayout.Button("✦  Magic", _bBtn)) _cmd = CmdMenu.Magic;
                if (GUILayout.Button("◈  Skills", _bBtn)) _cmd = CmdMenu.Skills;
                if (GUILayout.Button("▼  Defend", _bBtn)) StartCoroutine(TakeTurn(PlayerAction.Defend));
                if (GUILayout.Button("♥  Item  (" + (_party.Potions + _party.GreaterPotions + _party.ManaPotions) + ")", _bBtn)) _cmd = CmdMenu.Item;
                if (GUILayout.Button("➤  Run", _bBtn)) StartCoroutine(TakeTurn(PlayerAction.Run));
                if (GUILayout.Button(_auto ? "✦  Auto-battle: ON" : "✦  Auto-battle: off", _bBtn)) { _auto = !_auto; if (_auto) Log("Auto-battle ON — attacking each round (stops if you get badly hurt)."); }
            }
            else if (_cmd == CmdMenu.Magic)
            {
                GUILayout.Label($"MP {_hero.MP}/{_hero.Stats.maxMP}", _bSmall);
                AbilityRow("fire", FireballMPCost, PlayerAction.Fireball);
                AbilityRow("ice", IceMPCost, PlayerAction.IceLance);
                AbilityRow("heal", HealMPCost, PlayerAction.HealSpell);
                AbilityRow("meteor", MeteorMPCost, PlayerAction.Meteor);
                if (GUILayout.Button("‹ Back", _bBtn)) _cmd = CmdMenu.Main;
            }
            else if (_cmd == CmdMenu.Skills)
            {
                GUILayout.Label($"MP {_hero.MP}/{_hero.Stats.maxMP}", _bSmall);
                if (GUILayout.Button("Defend   (halve next hit)", _bBtn)) { _cmd = CmdMenu.Main; StartCoroutine(TakeTurn(PlayerAction.Defend)); }
                AbilityRow("power", 0, PlayerAction.PowerStrike);
                AbilityRow("flurry", 0, PlayerAction.Flurry);
                AbilityRow("haste", HasteMPCost, PlayerAction.Haste);
                AbilityRow("shield", ShieldMPCost, PlayerAction.Shield);
                AbilityRow("emp", EmpowerMPCost, PlayerAction.Empower);
                if (GUILayout.Button("‹ Back", _bBtn)) _cmd = CmdMenu.Main;
            }
            else if (_cmd == CmdMenu.Item)
            {
                // GUI.enabled greys out potions the party has none of, and is set back to true so
                // the Back button stays clickable.
                GUI.enabled = _party.Potions > 0;
                if (GUILayout.Button($"Healing Potion  +{PotionHeal}  (x{_party.Potions})", _bBtn)) { _cmd = CmdMenu.Main; StartCoroutine(TakeTurn(PlayerAction.UseHeal)); }
                GUI.enabled = _party.GreaterPotions > 0;
                if (GUILayout.Button($"Greater Potion  +{GreaterHeal}  (x{_party.GreaterPotions})", _bBtn)) { _cmd = CmdMenu.Main; StartCoroutine(TakeTurn(PlayerAction.UseGreater)); }
                GUI.enabled = _party.ManaPotions > 0;
                if (GUILayout.Button($"Mana Potion  +{ManaRestore}  (x{_party.ManaPotions})", _bBtn)) { _cmd = CmdMenu.Main; StartCoroutine(TakeTurn(PlayerAction.UseMana)); }
                GUI.enabled = true;
                if (GUILayout.Button("‹ Back", _bBtn)) _cmd = CmdMenu.Main;
            }
            GUILayout.EndArea();
        }

        // a trained ability → a real turn choice; an untrained one → why and where
        void AbilityRow(string id, int mpCost, PlayerAction act)
        {
            SkillDef d = Skills.Get(id);
            int rank = _party.SkillRank(id);
            if (rank > 0)
            {
                string rom = d.MaxRank > 1 ? " " + Skills.Roman(rank) : "";
                string mp = mpCost > 0 ? $"{mpCost} MP   " : "";
                // Skills with zero cost are always enabled; the others need the hero's current MP
                // to cover the cost.
                GUI.enabled = mpCost <= 0 || _hero.MP >= mpCost;
                if (GUILayout.Button(d.Name + rom + "   " + mp + AbilityDesc(id, rank), _bBtn))
                { _cmd = CmdMenu.Main; StartCoroutine(TakeTurn(act)); }
                GUI.enabled = true;
            }
            else
                GUILayout.Label(_hero.Level >= d.UnlockLevel
                    ? "   · " + d.Name + " — learn at the Town trainer"
                    : $"   · {d.Name} — trainer, Lv {d.UnlockLevel}", _bSmall);
        }
        /// <summary>
        /// Short effect text per skill id. Heal, power and flurry read their numbers from the
        /// current rank, so the button matches what TakeTurn will do.
        /// </summary>
        string AbilityDesc(string id, int r)
        {
            switch (id)
            {
                case "fire": return "(burn)";
                case "ice": return "(freeze)";
                case "meteor": return "(massive)";
                case "heal": return $"(+{_hero.Stats.magic + Skills.HealBonus(r)} HP)";
                case "power": return $"({Skills.PowerStrikeMul(r):0.0}× hit)";
                case "flurry": return $"({Skills.FlurryHits(r)} fast hits)";
                case "haste": return "(+speed)";
                case "shield": return "(-35% dmg)";
                case "emp": return "(+30% dmg)";
                default: return "";
            }
        }
    }
}
