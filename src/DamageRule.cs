using System;
using System.Collections.Generic;

namespace PortalGun
{
    internal static class DamageRule
    {
        public const float OneHp = 0.04f;

        // The most damage one victim takes from one Spirit Gun shot in total.
        public const float SpiritGunCap = 2f;

        // The host's verdict on one hit: `fired` is the shooter's dimension, `doors` the
        // number of portals the shot went through, `kind` the weapon, `reach` the shared
        // space result, `victim` the victim's dimension, `isShooter` whether the victim is
        // the shooter.
        public static Verdict Of(Dimension fired, int doors, WeaponKind kind, Reach reach, Dimension victim, bool isShooter)
        {
            // sameSide compares the dimension the shot reaches after its portals with the victim's
            // dimension.
            bool sameSide = DimensionRule.After(fired, doors) == victim;
            // The order matters: Tear wins over everything, and the Spirit Gun is decided before
            // the other dimension rules.
            if (kind == WeaponKind.Tear)
                return Verdict.Hit;   // a Tear hits whatever the dimension
            if (kind == WeaponKind.SpiritGun)
                return sameSide ? Verdict.HitCapped : Verdict.Hit;
            if (sameSide)
                return Verdict.Hit;
            // A chip happens only for a plain cross-dimension hit: no shared reach, no portal, and
            // not the shooter.
            if (reach != Reach.None || doors > 0 || isShooter)
                return Verdict.Ignore;
            return Verdict.Chip;
        }
    }

    // Per-shot bookkeeping: a shot with several hitboxes chips once per victim, and a
    // capped shot passes on at most SpiritGunCap per victim in total.
    internal sealed class ShotTally
    {
        private readonly HashSet<long> _chipped = new HashSet<long>();     // victims already chipped by this shot
        private readonly Dictionary<long, float> _given = new Dictionary<long, float>();
        /// <summary>
        /// Int32.MinValue makes the first Begin with any real frame clear the tally.
        /// </summary>
        private int _frame = Int32.MinValue;

        // Starts a new shot once per frame.
        public void Begin(int frame)
        {
            if (frame == _frame)
                return;
            _frame = frame;
            _chipped.Clear();
            _given.Clear();
        }

        // True once per victim and shot (per frame).
        public bool FirstChip(long victimAndShot) { return _chipped.Add(victimAndShot); }

        // The damage actually passed on, so that a victim gets at most SpiritGunCap per shot
        // (per frame). `givenBefore` is what had been passed on to that victim before.
        public float Allow(long victimAndShot, float damage, out float givenBefore)
        {
            _given.TryGetValue(victimAndShot, out givenBefore);
            // With a cap of 2, hits of 1.5 pass 1.5, then 0.5, then 0. Negative damage passes 0.
            float allowed = Math.Max(0f, Math.Min(damage, DamageRule.SpiritGunCap - givenBefore));
            _given[victimAndShot] = givenBefore + allowed;
            return allowed;
        }
    }
}
