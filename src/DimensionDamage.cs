using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PortalGun
{
    // How hits between the dimensions are judged: a hit the rule lets through as a chip cuts OneHp off the Spirit it
    // lands on, and a Spirit gun's hit in its own dimension is capped per shot
    internal static class DimensionDamage
    {
        // One chip, in the game's health points
        public const float OneHp = DamageRule.OneHp;

        public const float PierceGap = 0.02f;

        // The most colliders one shot can pass through
        public const int MaxPierce = 24;

        // The layer mask the hit tests are judged on (layer 11)
        const int PlayerLayerMask = TrickShots.PlayerLayerBit;

        /// <summary>
        /// The hit test in progress. BeforeHitTest sets these and AfterHitTest puts the previous
        /// weapon back.
        /// </summary>
        static Weapon _weapon;
        static bool _spiritGun;
        static int _foundDoors;

        // `dimension trace`: the local player's hitscan casts are logged step by step
        public static bool Trace;
        static bool _capWarned;

        public static void TraceLine(string text)
        {
            Plugin.Log.LogInfo("Dimension trace: " + text);
        }

        // True while the game's own friendly-fire check is asked from ChipByWeapon
        public static bool AskingGame { get; private set; }

        // Each victim is chipped once per shot of a weapon
        static readonly ShotTally Chips = new ShotTally();
        static readonly ConditionalWeakTable<UnityEngine.Object, Victims> ByProjectile = new ConditionalWeakTable<UnityEngine.Object, Victims>();

        // The Spirit gun's cap, tallied per victim and weapon
        static readonly ShotTally Given = new ShotTally();

        /// <summary>
        /// The previous weapon goes into __state and is restored afterwards, so a hit test nested
        /// in another leaves the outer weapon as Testing.
        /// </summary>
        public static void BeforeHitTest(Weapon __instance, out Weapon __state)
        {
            __state = _weapon;
            _weapon = __instance;
            _spiritGun = SpiritGuns.Is(__instance);
            _foundDoors = 0;
            // The weapon's effect prefabs are swapped for tagged copies the first time it is hit
            // tested while the dimensions can differ.
            if (__instance != null && DimensionEffects.Needed) DimensionEffects.Prepare(__instance);
        }

        public static void AfterHitTest(Weapon __state)
        {
            _weapon = __state;
            _spiritGun = SpiritGuns.Is(__state);
        }

        // The number of Doors the shot being hit tested has met
        public static void NoteFound(int layerMask, int doors)
        {
            // Doors are recorded only for casts that include the player layer, and only during a
            // hit test.
            if (_weapon != null && (layerMask & PlayerLayerMask) != 0) _foundDoors = doors;
        }

        // The weapon whose shot is being hit tested
        public static Weapon Testing { get { return _weapon; } }

        // Whether the shot being hit tested is a Spirit gun's
        public static bool SpiritGunTesting { get { return _spiritGun; } }

        // Whether the framework judges this cast: a shot of the local owner's weapon, not a Spirit gun's, while
        // the dimensions can differ
        public static bool Active(int layerMask)
        {
            if (_weapon == null || (layerMask & PlayerLayerMask) == 0) return false;
            // A Spirit gun's shot is never judged here. Its damage goes through Adjust.
            if (_spiritGun) return false;
            if (!DimensionOf.CanDiffer) return false;
            return _weapon.playerController != null && _weapon.playerController.IsOwner;
        }

        // The local player's dimension after passing `doors` Doors
        public static Dimension After(int doors)
        {
            return DimensionRule.After(Dimensions.OfLocal, doors);
        }

        // The dimension of the shooting weapon's owner after passing `doors` Doors
        public static Dimension Within(int doors)
        {
            var owner = _weapon != null ? _weapon.playerController : null;
            return DimensionRule.After(owner != null ? Dimensions.Of(owner.gameObject) : Dimensions.OfLocal, doors);
        }

        public static WeaponKind KindOf(Weapon weapon)
        {
            return SpiritGuns.Is(weapon) ? WeaponKind.SpiritGun : WeaponKind.Normal;
        }

        // Whether a hit from that weapon, through `doors`, damages the player it lands on
        public static Verdict Judge(PlayerHealth victim, Weapon weapon, int doors)
        {
            if (victim == null) return Verdict.Hit;
            var shooter = weapon != null ? weapon.playerController : null;
            var from = shooter != null ? Dimensions.Of(shooter.gameObject) : Dimensions.OfLocal;
            // Without a shooter, the hit counts as self-inflicted when the victim is the local
            // player.
            var oneself = shooter != null
                ? victim.transform.root == shooter.transform.root
                : IsLocal(victim);
            return DamageRule.Of(from, doors, KindOf(weapon), Reach.None, Dimensions.Of(victim.gameObject), oneself);
        }

        // The same for a collider: anything not on the player layer is a plain hit
        public static Verdict Judge(Collider collider, int doors, out PlayerHealth victim)
        {
            victim = null;
            if (collider == null || collider.gameObject.layer != TrickShots.PlayerLayer) return Verdict.Hit;
            victim = TrickShots.PlayerOf(collider);
            return Judge(victim, _weapon, doors);
        }

        // An area effect in `area` reaching a player
        public static Verdict JudgeArea(Dimension area, GameObject player)
        {
            return DamageRule.Of(area, 0, WeaponKind.Normal, Reach.Area, Dimensions.Of(player), false);
        }

        // Whether the shot goes on through a collider with this verdict
        public static bool Passes(Verdict verdict)
        {
            // Every other verdict stops the shot at that collider.
            return verdict == Verdict.Chip || verdict == Verdict.Ignore;
        }

        // Judges a collider on the shot's way, chips the Spirit when the verdict says so, and says whether the shot goes on
        public static bool Pierces(Collider collider, int doors)
        {
            PlayerHealth victim;
            var verdict = Judge(collider, doors, out victim);
            if (verdict == Verdict.Chip) ChipByWeapon(victim, _weapon);
            return Passes(verdict);
        }

        static bool IsLocal(PlayerHealth victim)
        {
            var local = GameAccess.LocalPlayer();
            return local != null && victim.transform.root == local.transform.root;
        }

        // Chips a victim once per shot of the weapon, unless the game's own friendly-fire check refuses the hit
        public static void ChipByWeapon(PlayerHealth victim, Weapon weapon)
        {
            if (victim == null || weapon == null) return;
            // The tally is begun with the frame count, which marks the shot.
            Chips.Begin(Time.frameCount);
            if (!Chips.FirstChip(KeyOf(victim, weapon))) return;

            // Set only around the game's check, so code it reaches can tell the call comes from
            // here. The finally block clears it even when the check throws.
            AskingGame = true;
            try
            {
                if (weapon.FriendlyFireCheck(victim)) return;
            }
            catch (System.Exception)
            {
                // a check that cannot be asked lets the chip through
            }
            finally
            {
                AskingGame = false;
            }

            Chip(victim, weapon.name.Replace("(Clone)", "").Trim());
        }

        // Chips a victim once per projectile
        public static void ChipByProjectile(PlayerHealth victim, Component projectile)
        {
            if (victim == null || projectile == null) return;
            // Keyed by the projectile's root object in a weak table, so an entry goes away with
            // the projectile. Each victim is chipped at most once per projectile.
            var victims = ByProjectile.GetOrCreateValue(projectile.transform.root.gameObject);
            if (!victims.Ids.Add(victim.GetInstanceID())) return; // already cut for this shot
            Chip(victim, projectile.name.Replace("(Clone)", "").Trim());
        }

        // The Spirit gun's cap of 50 HP per shot on a hit in its own dimension; any other hit keeps its damage
        public static float Adjust(float damage, Weapon weapon, PlayerHealth victim)
        {
            try
            {
                // Damage is in the game's units, and HP is units × 25: 2.0 is 50 HP, and OneHp
                // 0.04 is 1 HP.
                if (damage <= 0f || weapon == null || victim == null) return damage;
                if (weapon.playerController == null || !weapon.playerController.IsOwner) return damage;
                if (KindOf(weapon) != WeaponKind.SpiritGun) return damage;

                // The Doors are known only for the weapon being hit tested
                var doors = ReferenceEquals(weapon, _weapon) ? _foundDoors : 0;
                var victimId = ModePlayers.IdOf(victim.gameObject);
                if (Judge(victim, weapon, doors) != Verdict.HitCapped)
                {
                    Plugin.Log.LogInfo("Spirit gun: " + Name(weapon) + " hit the Spirit of player " + victimId
                        + " for its full " + (damage * 25f).ToString("0.#") + " HP (after " + doors + " Door(s))");
                    return damage;
                }

                Given.Begin(Time.frameCount);
                float cap, kept;
                // Kept is what this victim already took from this weapon this shot. The log reads
                // kept + cap against 50 HP, that is 2.0 units.
                cap = Given.Allow(KeyOf(victim, weapon), damage, out kept);
                Plugin.Log.LogInfo("Spirit gun: " + Name(weapon) + " on player " + victimId + " in its own dimension: "
                    + (damage * 25f).ToString("0.#") + " HP " + (cap < damage ? "capped to" : "under the cap, stays")
                    + " " + (cap * 25f).ToString("0.#") + " HP (" + ((kept + cap) * 25f).ToString("0.#")
                    + " of 50 this shot, after " + doors + " Door(s))");
                return cap;
            }
            catch (System.Exception e)
            {
                // Warns once only. Every failing hit still does the game's own damage.
                if (!_capWarned)
                {
                    _capWarned = true;
                    Plugin.Log.LogWarning("Spirit gun: the 50 HP cap could not be applied to a hit (it did the game's own damage): " + e);
                }
                return damage;
            }
        }

        static string Name(Weapon weapon)
        {
            return weapon.name.Replace("(Clone)", "").Trim();
        }

        // The victim and the weapon together, so neither id alone decides
        static long KeyOf(PlayerHealth victim, Weapon weapon)
        {
            // The victim id fills the high 32 bits. The weapon id is cast to uint so a negative id
            // cannot sign-extend over them. For example, victim 5 with weapon -1 gives
            // 0x00000005FFFFFFFF.
            return ((long)victim.GetInstanceID() << 32) ^ (uint)weapon.GetInstanceID();
        }

        // Takes OneHp off the victim; a chip that empties the health kills it with the game's own explosion
        static void Chip(PlayerHealth victim, string with)
        {
            // The killer is always the local player. With no local player, or a victim already
            // killed, nothing is taken.
            var player = GameAccess.LocalPlayer();
            if (player == null || victim.sync___get_value_isKilled()) return;
            float before = victim.sync___get_value_health();
            if (before <= 0f) return;

            // Kills when health is at or below one chip. For example, 0.03 becomes killed.
            var kills = before - OneHp <= 0f;

            // The killed state is set before the killer, the explosion and the health cut.
            if (kills) victim.ChangeKilledState(true);

            victim.SetKiller(player.transform);
            if (kills) victim.Explode(false, true, victim.gameObject.name, victim.transform.position - player.transform.position, 5f, player.transform.position, false);
            victim.RemoveHealth(OneHp);
            Plugin.Log.LogInfo("Dimension damage: 1 damage to the Spirit of player " + ModePlayers.IdOf(victim.gameObject)
                + " with " + with + " (health " + before.ToString("F2") + " -> " + (before - OneHp).ToString("F2") + (kills ? ", killed" : "") + ")");
        }

        sealed class Victims
        {
            public readonly HashSet<int> Ids = new HashSet<int>();
        }
    }
}
