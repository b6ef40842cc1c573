/*
 * Runs a scripted hero-versus-goblin fight when the component starts and logs every blow to the
 * Unity Console. Start launches RunBattle, which loops rounds and passes each attack to Act. Act
 * rolls damage, applies it, logs it, then waits turnDelay.
 */
using UnityEngine;

namespace QuataZo.Combat
{
    public class BattleTest : MonoBehaviour
    {
        [Tooltip("Seconds between turns — purely so the Console log is readable.")]
        public float turnDelay = 0.5f;

        void Start()
        {
            StartCoroutine(RunBattle());
        }

        System.Collections.IEnumerator RunBattle()
        {
            // Both fighters are built here rather than taken from EnemyFactory, so their stats and
            // rewards are set only in this method.
            var hero = new Combatant("Hero",
                new Data.Stats { maxHP = 40, maxMP = 15, attack = 10, defense = 5, magic = 8, speed = 8 },
                level: 1, xpReward: 0, isPlayer: true);

            var goblin = new Combatant("Goblin",
                new Data.Stats { maxHP = 18, maxMP = 0, attack = 6, defense = 2, magic = 0, speed = 7 },
                level: 1, xpReward: 8);

            Debug.Log($"<b>A wild {goblin.Name} ambushes you!</b>");
            yield return new WaitForSeconds(turnDelay);

            int round = 1;
            while (hero.IsAlive && goblin.IsAlive)
            {
                Debug.Log($"<color=#888>--- Round {round} ---</color>");
                // Faster combatant acts first each round.
                var first = hero.Stats.speed >= goblin.Stats.speed ? hero : goblin;
                // The >= above gives ties to the hero; with speeds 8 and 7, the hero opens every
                // round.
                var second = first == hero ? goblin : hero;

                // Yielding the nested enumerator makes Unity finish Act, including its delay,
                // before the next line runs.
                yield return Act(first, second);
                // Stops a dead combatant from striking back; Act's own IsAlive check also covers
                // this.
                if (!second.IsAlive) break;
                yield return Act(second, first);
                round++;
            }

            if (hero.IsAlive)
                Debug.Log($"<b><color=#6f6>Victory!</color></b> You defeated the {goblin.Name} and gained {goblin.XPReward} XP.");
            else
                Debug.Log("<b><color=#f66>You were defeated...</color></b>");
        }

        System.Collections.IEnumerator Act(Combatant actor, Combatant target)
        {
            if (!actor.IsAlive) yield break;
            // Hero on goblin: 10 * 28/30 ≈ 9.33 rounds to 9, and the 0.85–1 roll turns that into 8
            // or 9.
            int dmg = DamageCalculator.Physical(actor, target, out bool crit);
            target.TakeDamage(dmg);
            string critText = crit ? " <color=yellow>CRIT!</color>" : "";
            Debug.Log($"{actor.Name} attacks {target.Name} for {dmg}.{critText} " +
                      $"({target.Name} HP: {target.HP}/{target.Stats.maxHP})");
            yield return new WaitForSeconds(turnDelay);
        }
    }
}
