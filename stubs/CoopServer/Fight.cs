// A plain stand-in for the game's co-op server: the party's shared turn-based fight.
using System.Text.Json;

namespace CoopServer
{
    /// <summary>Heroes act in party order, then the foe strikes; a battleState goes out after
    /// every turn. A dungeon is four rooms in a row, the last one held by its warden.</summary>
    class Fight
    {
        /// <summary>Each dungeon: its name, then room and foe by turns.</summary>
        public static readonly string[][] Dungeons =
        {
            new[] { "The Sunken Crypt", "Flooded Stair", "Crypt Ghoul", "Ossuary", "Bone Archer", "Chapel of Bones", "Grave Wight", "Mordrath's Vault", "Mordrath the Drowned" },
            new[] { "The Emberdeep Mine", "Cart Tunnels", "Tunnel Rat King", "Collapsed Shaft", "Rock Biter", "Forge Cavern", "Slag Golem", "Ironscale's Hoard", "Ironscale" },
            new[] { "The Bog Barrow", "Reed Gate", "Mire Lurker", "Sunken Mound", "Barrow Shade", "Barrow Hall", "Peat Golem", "The King's Rest", "The Bog King" },
            new[] { "The Hollow Halls", "Echoing Hall", "Hollow Sentinel", "Gallery of Masks", "Masked Shade", "Hall of Mirrors", "Mirror Wraith", "The Hollow Throne", "The Hollow Regent" },
            new[] { "The Cinder Depths", "Ash Steps", "Cinder Imp", "Magma Run", "Magma Crawler", "Smoulder Vault", "Ash Wraith", "Heart of Cinders", "Pyrrhax the Cinder Wyrm" },
        };
        static readonly string[] Bosses = { "Gravemaw the Devourer", "The Ashen Colossus", "Thornqueen Sylvra", "Frostfang Alpha" };

        class Side
        {
            public Hero hero;
            public int hp, maxHp, mp, maxMp, burn, xp, gold;
            public bool defending, dead;
        }

        readonly Party _party;
        readonly int _dungeon, _lv, _n;
        readonly List<Side> _sides;
        string _foe;
        int _foeHp, _foeMax, _foeAtk, _foeDef, _foeXp, _foeGold, _stage, _round, _turn;
        bool _over, _won;

        /// <summary>A fight for the party's online heroes; dungeon -1 is a boss fight.</summary>
        public Fight(Party party, int dungeon)
        {
            _party = party;
            _dungeon = dungeon;
            _sides = party.Members.Where(h => h.Online).Select(h => new Side { hero = h, hp = h.MaxHp, maxHp = h.MaxHp, mp = h.MaxMp, maxMp = h.MaxMp }).ToList();
            _n = _sides.Count;
            _lv = Math.Max(1, R(_sides.Average(s => s.hero.Level)));
        }

        public void Begin()
        {
            var log = new List<string>();
            if (_dungeon >= 0) Stage(log);
            else
            {
                Foe(Bosses[Random.Shared.Next(Bosses.Length)], 1.0);
                log.Add(_foe + " rises to meet a party of " + _n + "!");
            }
            Send(log);
        }

        static int R(double v) { return (int)Math.Round(v); }

        /// <summary>A foe of the party's level, tougher and richer for a bigger party.</summary>
        void Foe(string name, double mul)
        {
            double more = 1 + 0.25 * (_n - 1);
            _foe = name;
            _foeMax = _foeHp = R((30 + 12 * _lv) * (0.3 + 0.7 * _n) * mul);
            _foeAtk = R((5 + 2 * _lv) * more * (0.5 + mul / 2));
            _foeDef = R(3 + 1.1 * _lv);
            _foeXp = R((25 + 10 * _lv) * mul * more);
            _foeGold = R((20 + 8 * _lv) * mul * more);
            _round = 1;
            _turn = NextHero(0);
        }

        void Stage(List<string> log)
        {
            var d = Dungeons[_dungeon];
            Broadcast(new { t = "dungeonStage", name = d[0], stageIndex = _stage, stageCount = 4, stageName = d[1 + 2 * _stage] });
            Foe(d[2 + 2 * _stage], _stage == 3 ? 1.0 : 0.6);
            log.Add("Room " + (_stage + 1) + " of 4 — " + d[1 + 2 * _stage] + ": " + _foe + (_stage == 3 ? ", warden of " + d[0] + ", awakens!" : " bars the way!"));
        }

        bool Active(Side s) { return !s.dead && s.hero.Online && s.hero.Party == _party; }

        int NextHero(int from)
        {
            for (int i = from; i < _sides.Count; i++) if (Active(_sides[i])) return i;
            return -1;
        }

        /// <summary>The game's soft armour, and 85–100% of the blow.</summary>
        static int Roll(double power, int armour, double k)
        {
            return Math.Max(1, R(power * k / (k + armour) * (0.85 + 0.15 * Random.Shared.NextDouble())));
        }

        static int Heal(Side s, int amount)
        {
            int got = Math.Min(amount, s.maxHp - s.hp);
            s.hp += got;
            return got;
        }

        /// <summary>One hero's turn: "attack", "magic" (5 MP), "heal" (8 MP), "defend" or "item".</summary>
        public void Act(Hero hero, string action)
        {
            var s = _sides[_turn];
            string no = _over || s.hero != hero ? "It's not your turn."
                : (action == "magic" && s.mp < 5) || (action == "heal" && s.mp < 8) ? "Not enough MP!" : null;
            var log = new List<string>();
            int d;
            switch (no == null ? action : "")
            {
                case "attack":
                    _foeHp -= d = Roll(hero.Atk, _foeDef, 28);
                    log.Add(hero.Name + " strikes " + _foe + " for " + d + ".");
                    break;
                case "magic":
                    s.mp -= 5;
                    _foeHp -= d = Roll(hero.Mag + 6, _foeDef, 48);
                    log.Add(hero.Name + " hurls a Fireball at " + _foe + " for " + d + "!");
                    break;
                case "heal":
                    s.mp -= 8;
                    var t = _sides.Where(Active).OrderBy(x => (double)x.hp / x.maxHp).First();
                    log.Add(hero.Name + " casts Heal" + (t == s ? "" : " on " + t.hero.Name) + " (+" + Heal(t, hero.Mag + 6) + " HP).");
                    break;
                case "defend":
                    log.Add(hero.Name + " raises a guard.");
                    break;
                case "item":
                    log.Add(hero.Name + " drinks a Healing Potion (+" + Heal(s, 25) + " HP).");
                    break;
                default:
                    hero.Send(Realm.Error(no ?? "Unknown action: " + action));
                    return;
            }
            s.defending = action == "defend";
            if (_foeHp > 0) Next(log);
            else Felled(log);
        }

        /// <summary>Pass the turn to the next hero; after the last one the foe strikes: one hero,
        /// or a quarter of the time an INFERNO over the whole party that leaves them burning.</summary>
        void Next(List<string> log)
        {
            int i = NextHero(_turn + 1);
            if (i >= 0) { _turn = i; Send(log); return; }
            if (NextHero(0) < 0) { End(false, log); return; }
            _turn = _sides.Count;
            Send(log);

            log = new List<string>();
            var alive = _sides.Where(Active).ToList();
            bool inferno = Random.Shared.NextDouble() < 0.25;
            if (inferno) log.Add(_foe + " unleashes INFERNO — the party is BURNING!");
            foreach (var s in inferno ? alive : alive.OrderBy(_ => Random.Shared.Next()).Take(1).ToList())
            {
                Hurt(s, Roll(_foeAtk * (inferno ? 0.8 : 1.0), s.hero.Def, 28), inferno ? s.hero.Name + " takes " : _foe + " hits " + s.hero.Name + " for ", log);
                if (inferno) s.burn = 3;
            }
            foreach (var s in alive)
            {
                s.defending = false;
                if (s.dead || s.burn == 0) continue;
                s.burn--;
                Hurt(s, Math.Max(3, s.maxHp / 20), s.hero.Name + " burns for ", log);
            }
            _round++;
            _turn = NextHero(0);
            if (_turn < 0) End(false, log);
            else Send(log);
        }

        static void Hurt(Side s, int dmg, string line, List<string> log)
        {
            if (s.defending) dmg = Math.Max(1, dmg / 2);
            s.hp = Math.Max(0, s.hp - dmg);
            log.Add(line + dmg + (s.defending ? ".  (guarded)" : "."));
            if (s.hp > 0) return;
            s.dead = true;
            log.Add(s.hero.Name + " falls!");
        }

        /// <summary>The foe is down: share its spoils (a warden pays double), then the next
        /// room after a breather, or the end.</summary>
        void Felled(List<string> log)
        {
            _foeHp = 0;
            log.Add(_foe + " is defeated!");
            int times = _dungeon >= 0 && _stage == 3 ? 2 : 1;
            foreach (var s in _sides) { s.xp += _foeXp * times; s.gold += _foeGold * times; }
            if (_dungeon < 0 || _stage == 3) { End(true, log); return; }
            _turn = -1;
            Send(log);
            _stage++;
            log = new List<string> { "The party catches its breath." };
            foreach (var s in _sides.Where(x => !x.dead)) { Heal(s, s.maxHp / 3); s.defending = false; }
            Stage(log);
            if (_turn < 0) End(false, log);
            else Send(log);
        }

        /// <summary>A hero logged off, left or was kicked: the fight goes on without them.</summary>
        public void Gone(Hero h)
        {
            if (_over || _party.Fight != this) return;
            var log = new List<string> { h.Name + " has left the fight." };
            if (_sides[_turn].hero == h) Next(log);
            else if (NextHero(0) < 0) End(false, log);
        }

        void End(bool won, List<string> log)
        {
            _over = true;
            _won = won;
            if (!won) log.Add("The party has fallen…");
            Send(log);
            var rewards = _sides.Select(s => new { id = s.hero.Id, name = s.hero.Name, s.xp, s.gold }).ToArray();
            if (_dungeon < 0) Broadcast(new { t = "battleEnd", won, rewards });
            else Broadcast(new { t = "dungeonEnd", completed = won, name = Dungeons[_dungeon][0], rewards });
            _party.Fight = null;
            foreach (var h in _party.Members) h.Ready = false;
            Realm.SendRoom(_party);
        }

        void Send(List<string> log)
        {
            Broadcast(new
            {
                t = "battleState",
                state = new
                {
                    enemy = new { name = _foe, level = _lv, hp = Math.Max(0, _foeHp), maxHp = _foeMax, burn = 0, poison = 0 },
                    heroes = _sides.Select(s => new { id = s.hero.Id, name = s.hero.Name, level = s.hero.Level, s.hp, s.maxHp, s.mp, s.maxMp, s.burn, poison = 0, s.defending, s.dead }).ToArray(),
                    turnId = _over || _turn < 0 ? "" : _turn < _sides.Count ? _sides[_turn].hero.Id : "@boss",
                    round = _round, over = _over, won = _won
                },
                log = log.ToArray()
            });
        }

        void Broadcast(object msg)
        {
            string json = JsonSerializer.Serialize(msg, Server.Json);
            foreach (var s in _sides) if (s.hero.Party == _party) s.hero.Send(json);
        }
    }
}
