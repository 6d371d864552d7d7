/*
 * Turns the runes socketed on a player into the numbers and events gameplay asks for: multipliers
 * on damage, cost, cooldown, cast time, radius and fury, extra element damage on hits, reduction
 * of incoming damage, and the timed effects of the single major rune. Ensure rebuilds a cache of
 * always-on modifiers, conditional entries and riders only when the rune revision, class, player
 * or power setting changes. EnsureLive then adds the conditions that hold right now, once per
 * frame. The accessors read that live result, while the hooks (BeginCast, OnAbilityResolved,
 * OnAbilityDamage, OnMeleeHit, OnDamageTaken, ReduceIncomingDamage) drive the majors through
 * static counters and timestamps compared against Time.time. All state is static and describes one
 * character at a time, so ResetState clears it when that character changes.
 */
using System.Collections;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Apply socketed runes at the points where gameplay happens.
    /// </summary>
    public static class RuneEffects
    {
        // Ember Echo: the next ability's spell damage comes back this long
        // after landing, at this fraction of its power.
        public const float EmberEchoFraction = 0.45f;
        /// <summary>
        /// Worked example: an ability hit of 80 total damage echoes as 80 × 0.45 = 36 damage of the
        /// same types, dealt 0.55 s later by EchoRoutine.
        /// </summary>
        public const float EmberEchoDelay = 0.55f;

        // Waning Cycle: every ability gives the others this much relief.
        public const float WaningCycleSeconds = 1.2f;

        // Yew Ward: after casting, this much incoming damage is dampened.
        public const float YewWardDuration = 2.5f;
        /// <summary>
        /// While the ward lasts, incoming damage is multiplied by 1 − 0.30 = 0.70 inside
        /// IncomingDamageMultiplier.
        /// </summary>
        public const float YewWardReduction = 0.30f;

        // Thornstrike: melee connections answer with a spell burst.
        public const int ThornstrikeInterval = 4;
        /// <summary>
        /// The burst is this fraction of the fourth swing's blunt, slash and pierce damage, dealt
        /// as blunt damage around the hit point within ThornstrikeRadius.
        /// </summary>
        public const float ThornstrikeFraction = 0.45f;
        public const float ThornstrikeRadius = 3.2f;
        /// <summary>
        /// Touches closer together than this, measured from the last counted swing, belong to the
        /// same swing and do not advance the Thornstrike counter.
        /// </summary>
        private const float ThornstrikeSwingWindow = 0.15f;

        // Born of Need: muted while healthy, surging near the brink.
        public const float BornOfNeedThreshold = 0.40f;
        /// <summary>
        /// Added to the melee multiplier, and applied as a 1 − 0.15 factor on incoming damage, but
        /// only while health is at or below BornOfNeedThreshold of max health.
        /// </summary>
        public const float BornOfNeedDamage = 0.25f;
        public const float BornOfNeedMitigation = 0.15f;

        // Tyr's Bargain.
        public const float TyrsBargainDiscount = 0.30f;
        /// <summary>
        /// Each cast costs max(1, 4% of max health) in health, so 250 max health pays 10;
        /// separately, 0.30 is taken off the resource cost multiplier.
        /// </summary>
        public const float TyrsBargainHealthFraction = 0.04f;

        // Rime Chain, Dawnbreak and Hailbound.
        public const float RimeChainSlow = 0.30f;
        public const float RimeChainDuration = 4.0f;
        /// <summary>
        /// Seconds since the last resolved cast after which the next cast is both free and instant.
        /// </summary>
        public const float DawnbreakPause = 8.0f;
        public const float HailboundCooldownCut = 1.0f;

        // Hailbound cuts cooldowns at most once in this interval.
        private const float HailboundMinInterval = 0.5f;

        // Pyre: a slain foe's frame flares and strikes those nearby.
        public const float PyreFraction = 0.90f;
        /// <summary>
        /// A killing blow of 50 physical damage makes a fire burst of 45 to enemies within 4 units
        /// of the corpse's centre.
        /// </summary>
        public const float PyreRadius = 4.0f;

        // The Cup: every third ability is free.
        public const int CupInterval = 3;

        // Seed of Embers: an unlikely last stand, then a long quiet.
        public const float SeedImmunity = 3.0f;
        /// <summary>
        /// After a last stand the player refuses all damage for 3 s and cannot trigger another for
        /// 180 s.
        /// </summary>
        public const float SeedCooldownSeconds = 180.0f;

        // Conditional-rune thresholds.
        public const float LowHealthThreshold = 0.50f;
        public const float HighHealthThreshold = 0.75f;
        /// <summary>
        /// Compared against BerserkerFury.Value, and only when the player's class is Berserker.
        /// </summary>
        public const float HighFuryThreshold = 60.0f;

        // Riders: this fraction of the relevant damage, added in an element.
        public const float MinorRiderFraction = 0.09f;

        // Conditional amounts: present but smaller than the base effect.
        public const float ConditionalDamageBonus = 0.14f;
        public const float ConditionalMitigation = 0.16f;
        public const float ConditionalCastTime = 0.20f;

        // Status effect names.
        public const string RuneChillName = "SE_Norns_RuneChill";
        /// <summary>
        /// Its stable hash identifies the passive status to add and remove in RefreshPassive and
        /// ResetState.
        /// </summary>
        private const string RuneSeName = "SE_Norns_Runes";

        /// <summary>
        /// Floor on the incoming multiplier: however many reductions stack, at least 35% of each
        /// hit gets through, so 100 damage still deals 35.
        /// </summary>
        private const float MinimumIncomingMultiplier = 0.35f;

        // ---- Cached state ----

        private static int _cachedRevision = -1;
        /// <summary>
        /// These sentinels and the one in _cachedRevision make the first Ensure call find a
        /// mismatch and build the cache.
        /// </summary>
        private static float _cachedPower = -1f;
        /// <summary>
        /// Counts cache rebuilds; one number that covers rune, class, player and power changes,
        /// which RefreshPassive compares with _passiveRevision.
        /// </summary>
        private static int _cacheBuild;
        private static PlayerClass _cachedClass = PlayerClass.None;
        private static Player _cachedPlayer;

        /// <summary>
        /// Sum of every Always-condition rune's modifiers, already scaled by power in Ensure.
        /// </summary>
        private static RuneModifiers _cached;
        /// <summary>
        /// Major of the last Major-rank rune found in slot order; None when no such rune is
        /// socketed.
        /// </summary>
        private static RuneMajor _cachedMajor = RuneMajor.None;
        /// <summary>
        /// A conditional rune's own modifiers, added to the live values only while its condition
        /// holds.
        /// </summary>
        private struct ConditionalEntry
        {
            public RuneCondition Condition;
            public RuneModifiers Modifiers;
        }
        /// <summary>
        /// A rider with the condition gating it; EnsureLive skips the condition check for Always
        /// riders.
        /// </summary>
        private struct RiderEntry
        {
            public RuneCondition Condition;
            public RuneRider Rider;
        }
        /// <summary>
        /// Each socket adds at most one entry to Conditionals and one to Riders, so SocketCount
        /// entries suffice; only the first _conditionalCount and _riderCount entries are valid.
        /// </summary>
        private static readonly ConditionalEntry[] Conditionals = new ConditionalEntry[RuneSystem.SocketCount];
        private static int _conditionalCount;
        private static readonly RiderEntry[] Riders = new RiderEntry[RuneSystem.SocketCount];
        private static int _riderCount;

        // ---- Per-character rune state ----

        private static int _cupCount;
        /// <summary>
        /// Yew Ward reduces damage only for the player it was raised on, so a timer left from
        /// another player does not apply.
        /// </summary>
        private static Player _yewWardPlayer;
        /// <summary>
        /// Timestamps start far in the past so every timed check reads as expired or ready on first
        /// use.
        /// </summary>
        private static float _yewWardUntil = -999.0f;
        /// <summary>
        /// Set by each resolved cast; Dawnbreak counts its pause from here, so the first cast after
        /// load or ResetState is already armed.
        /// </summary>
        private static float _lastCastAt = -999.0f;
        /// <summary>
        /// True from BeginCast until the first qualifying ability hit uses it up, so Ember Echo
        /// fires at most once per cast.
        /// </summary>
        private static bool _echoArmed;
        /// <summary>
        /// True only while EchoRoutine deals the echo, so the echo's own damage cannot arm or
        /// trigger another echo.
        /// </summary>
        private static bool _resolvingEcho;
        /// <summary>
        /// Counts distinct swings toward ThornstrikeInterval; reset to zero when the burst fires.
        /// </summary>
        private static int _meleeHits;
        private static float _lastSwingAt = -99.0f;
        private static float _lastHailboundAt = -999.0f;
        private static float _seedImmuneUntil = -999.0f;
        private static float _seedReadyAt = -999.0f;
        /// <summary>
        /// The passive status last built, reused while _passiveRevision and _passiveLocaleRevision
        /// still match.
        /// </summary>
        private static SE_Stats _passiveTemplate;
        private static int _passiveRevision = -1;
        private static int _passiveLocaleRevision = -1;

        // Rebuilt only when the runes, the class, the player or RunePowerMultiplier change. Never
        // per frame: RunePowerMultiplier is applied once, here.
        private static void Ensure(Player player)
        {
            // Class, power and player are read on every call, so a change to any of them forces a
            // rebuild, not only a rune revision change.
            PlayerClass cls = ClassSystem.GetClass(player);
            // Falls back to 1.0 when the config entry is not bound.
            float power = NornsConfig.RunePowerMultiplier != null
                ? NornsConfig.RunePowerMultiplier.Value
                : 1.0f;
            // All four keys must match to reuse the cache; exact float comparison works because
            // the value comes unchanged from the config entry each time.
            if (_cachedRevision == RuneSystem.Revision && _cachedClass == cls
                && ReferenceEquals(_cachedPlayer, player) && _cachedPower == power)
            {
                return;
            }

            _cachedRevision = RuneSystem.Revision;
            _cachedPower = power;
            // Bumped on every rebuild, including the empty one below, so RefreshPassive rebuilds
            // or removes its status after any change.
            _cacheBuild++;
            _cachedClass = cls;
            _cachedPlayer = player;
            _cached = default(RuneModifiers);
            _cachedMajor = RuneMajor.None;
            _conditionalCount = 0;
            _riderCount = 0;
            // EnsureLive's own check does not cover class or power, so clearing _liveFrame here
            // makes it recompute even within the same frame.
            _liveFrame = -1;

            // With no player or no class the cache stays empty: every accessor works from 1.0
            // multipliers and no major is active.
            if (player == null || cls == PlayerClass.None)
            {
                return;
            }


            // Slots are walked in order; with two Major-rank runes the later slot's major wins.
            for (int slot = 0; slot < RuneSystem.SocketCount; slot++)
            {
                RuneDefinition rune = RuneSystem.Socketed(player, slot);
                if (rune == null)
                {
                    continue;
                }

                if (rune.Rank == RuneRank.Major)
                {
                    _cachedMajor = rune.Major;
                }

                // Riders are recorded whatever their condition, with the fraction scaled by power
                // once here: 0.09 at power 1.5 becomes 0.135.
                if (rune.Rider.IsActive)
                {
                    RuneRider scaled = rune.Rider;
                    scaled.Fraction *= power;
                    Riders[_riderCount++] = new RiderEntry { Condition = rune.Condition, Rider = scaled };
                }
                // Always runes fold into the base cache; the others keep their own scaled
                // modifiers so EnsureLive can add them when their condition holds.
                if (rune.Condition == RuneCondition.Always)
                {
                    _cached.Accumulate(rune.Modifiers, power);
                }
                else
                {
                    ConditionalEntry entry = new ConditionalEntry { Condition = rune.Condition };
                    entry.Modifiers.Accumulate(rune.Modifiers, power);
                    Conditionals[_conditionalCount++] = entry;
                }
            }
        }

        // Hot-path evaluation: base modifiers plus each condition currently
        // holding, memoized per frame, rune revision and player.
        private static int _liveFrame = -1;
        private static int _liveRevision = -1;
        private static Player _livePlayer;
        private static RuneModifiers _live;
        private static readonly RuneRider[] LiveRiders = new RuneRider[RuneSystem.SocketCount];
        private static int _liveRiderCount;
        /// <summary>
        /// Copies the base cache into _live, adds each conditional entry whose condition holds now
        /// and rebuilds LiveRiders the same way; the result is reused for the rest of the frame for
        /// the same player and revision. Ensure runs first, so a rebuild there resets _liveFrame
        /// and forces this to recompute. Conditions read current health, so a health change within
        /// a frame is seen here on the next frame.
        /// </summary>
        private static void EnsureLive(Player player)
        {
            Ensure(player);
            if (_liveFrame == UnityEngine.Time.frameCount
                && _liveRevision == RuneSystem.Revision
                && ReferenceEquals(_livePlayer, player))
            {
                return;
            }
            _liveFrame = UnityEngine.Time.frameCount;
            _liveRevision = RuneSystem.Revision;
            _livePlayer = player;
            _live = _cached;
            for (int i = 0; i < _conditionalCount; i++)
            {
                if (Holds(player, Conditionals[i].Condition, -1f))
                {
                    // Power 1.0 here because the entry's modifiers were already scaled in Ensure.
                    _live.Accumulate(Conditionals[i].Modifiers, 1.0f);
                }
            }
            _liveRiderCount = 0;
            for (int i = 0; i < _riderCount; i++)
            {
                if (Riders[i].Condition == RuneCondition.Always
                    || Holds(player, Riders[i].Condition, -1f))
                {
                    LiveRiders[_liveRiderCount++] = Riders[i].Rider;
                }
            }
        }

        // LowHealth/HighHealth accept a health override because the incoming
        // damage multiplier is consulted while the new health is unresolved.
        // HighFury ignores the override and reads the current fury.
        private static bool Holds(Player player, RuneCondition condition, float healthOverride)
        {
            if (player == null)
            {
                return false;
            }
            switch (condition)
            {
                case RuneCondition.LowHealth:
                case RuneCondition.HighHealth:
                    float max = player.GetMaxHealth();
                    // Zero or negative max health gives no usable fraction, so neither health
                    // condition holds.
                    if (max <= 0.0f)
                    {
                        return false;
                    }
                    // A negative override means none: EnsureLive passes -1 to use current health,
                    // IncomingDamageMultiplier passes pre-hit health. Example: 90 of 200 is 0.45,
                    // which holds LowHealth (at most 0.50) and fails HighHealth (at least 0.75).
                    float fraction = (healthOverride >= 0.0f
                            ? healthOverride
                            : player.GetHealth()) / max;
                    return condition == RuneCondition.LowHealth
                        ? fraction <= LowHealthThreshold
                        : fraction >= HighHealthThreshold;
                case RuneCondition.HighFury:
                    return ClassSystem.GetClass(player) == PlayerClass.Berserker
                        && BerserkerFury.Value >= HighFuryThreshold;
                // Always and any other condition land here and read false; callers test Always
                // separately.
                default:
                    return false;
            }
        }

        // ---- Majors ----

        public static RuneMajor Major(Player player)
        {
            // Going through Ensure keeps the major in step with socket changes without per-frame
            // work, since majors have no conditions.
            Ensure(player);
            return _cachedMajor;
        }

        private static bool HasMajor(Player player, RuneMajor major)
        {
            return Major(player) == major;
        }

        // ---- Multiplier accessors (1.0 when no runes are socketed) ----

        public static float AbilityDamageMultiplier(Player player)
        {
            EnsureLive(player);
            // Floored at 0.1, so stacked negative modifiers cannot remove or invert ability
            // damage: -0.95 still yields 0.1.
            return Mathf.Max(0.1f, 1.0f + _live.AbilityDamage);
        }

        public static float MeleeDamageMultiplier(Player player)
        {
            EnsureLive(player);
            float multiplier = 1.0f + _live.MeleeDamage;
            // Born of Need adds a flat 0.25 while health is at or below 40%: with +0.10 from runes
            // the multiplier becomes 1.35.
            if (HasMajor(player, RuneMajor.BornOfNeed) && IsInNeed(player))
            {
                multiplier += BornOfNeedDamage;
            }
            return Mathf.Max(0.1f, multiplier);
        }

        // Tyr's Bargain discounts every cost; The Cup and Dawnbreak make a cast free.
        public static float ResourceCost(Player player, float cost)
        {
            EnsureLive(player);
            // A free cast from The Cup or Dawnbreak returns zero before any discount;
            // OnAbilityResolved then resets the Cup count.
            if (IsFreeCast(player))
            {
                return 0.0f;
            }
            float multiplier = 1.0f + _live.ResourceCost;
            if (HasMajor(player, RuneMajor.TyrsBargain))
            {
                // Example: rune ResourceCost -0.10 with Tyr's Bargain gives 1 − 0.10 − 0.30 =
                // 0.60, so a cost of 50 becomes 30; the multiplier never goes below 0.1.
                multiplier -= TyrsBargainDiscount;
            }
            return Mathf.Max(0.0f, cost * Mathf.Max(0.1f, multiplier));
        }

        public static float Cooldown(Player player, float cooldown)
        {
            EnsureLive(player);
            // Cooldowns shrink to a quarter at most: a modifier of -0.90 still leaves 0.25, so 20
            // s becomes 5 s.
            return Mathf.Max(0.0f, cooldown * Mathf.Max(0.25f, 1.0f + _live.Cooldown));
        }

        // Dawnbreak makes the cast instant.
        public static float CastTime(Player player, float castTime)
        {
            EnsureLive(player);
            // Zero or negative cast times pass through unchanged, so instant abilities are not
            // raised to the 0.05 floor.
            if (castTime <= 0.0f)
            {
                return castTime;
            }
            // Dawnbreak stays armed until OnAbilityResolved updates _lastCastAt, so this and
            // ResourceCost both see it for the same cast.
            if (IsDawnbreakArmed(player))
            {
                return 0.0f;
            }
            // Positive cast times never fall below 0.05 s, and the multiplier never below 0.25.
            return Mathf.Max(0.05f, castTime * Mathf.Max(0.25f, 1.0f + _live.CastTime));
        }

        public static float Radius(Player player, float radius)
        {
            EnsureLive(player);
            return radius * Mathf.Max(0.25f, 1.0f + _live.Radius);
        }

        public static float FuryGain(Player player, float gain)
        {
            EnsureLive(player);
            // Gain and decay multipliers floor at zero, so a modifier below -1 stops fury change
            // rather than reversing it.
            return gain * Mathf.Max(0.0f, 1.0f + _live.FuryGain);
        }

        public static float FuryDecay(Player player, float decay)
        {
            EnsureLive(player);
            return decay * Mathf.Max(0.0f, 1.0f + _live.FuryDecay);
        }

        // Riders add element damage proportional to the damage of the hit.
        public static void ApplyMeleeRiders(Player player, HitData hit)
        {
            if (hit == null)
            {
                return;
            }
            EnsureLive(player);
            if (_liveRiderCount == 0)
            {
                return;
            }
            // Riders scale from the physical part of the hit only, so a purely elemental hit adds
            // nothing. Example: 100 slash with a 0.09 fire rider adds 9 fire.
            float damage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (damage <= 0.01f)
            {
                return;
            }
            for (int i = 0; i < _liveRiderCount; i++)
            {
                // Ability-scope riders are skipped here; ApplyAbilityRiders handles them.
                if (LiveRiders[i].Scope == RuneRiderScope.Melee)
                {
                    Add(ref hit.m_damage, LiveRiders[i].Element, damage * LiveRiders[i].Fraction);
                }
            }
        }

        public static void ApplyAbilityRiders(Player player, ref HitData.DamageTypes damage)
        {
            EnsureLive(player);
            if (_liveRiderCount == 0)
            {
                return;
            }
            // The total is taken once before the loop, so several riders each scale from the
            // original damage, never from each other's additions: 200 total with two 0.09 riders
            // adds 18 each.
            float total = Total(damage);
            if (total <= 0.01f)
            {
                return;
            }
            for (int i = 0; i < _liveRiderCount; i++)
            {
                if (LiveRiders[i].Scope == RuneRiderScope.Ability)
                {
                    Add(ref damage, LiveRiders[i].Element, total * LiveRiders[i].Fraction);
                }
            }
        }

        /// <summary>
        /// Amounts at or below 0.001 are dropped, and an element outside the five cases adds
        /// nothing.
        /// </summary>
        private static void Add(ref HitData.DamageTypes damage, RuneElement element, float amount)
        {
            if (amount <= 0.001f)
            {
                return;
            }
            switch (element)
            {
                case RuneElement.Blunt: damage.m_blunt += amount; break;
                case RuneElement.Fire: damage.m_fire += amount; break;
                case RuneElement.Frost: damage.m_frost += amount; break;
                case RuneElement.Lightning: damage.m_lightning += amount; break;
                case RuneElement.Poison: damage.m_poison += amount; break;
            }
        }

        // ---- Abilities ----

        public static void BeginCast(Player player)
        {
            // Never stack Ember Echo on top of its own delayed hit.
            _echoArmed = !_resolvingEcho && HasMajor(player, RuneMajor.EmberEcho);
        }

        // Called once for every finished ability cast.
        public static void OnAbilityResolved(Player player, int slot, Spell spell)
        {
            // Only the local player's casts advance the counters and timestamps, since this state
            // is shared by every caller.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }

            // With CupInterval 3 the count goes 0, 1, 2; the third cast is priced free because the
            // count reached 2, and resolving it resets the count to 0. Without The Cup the count
            // just keeps rising.
            _cupCount = IsCupReady(player) ? 0 : _cupCount + 1;
            // Dawnbreak's pause restarts from every resolved cast.
            _lastCastAt = Time.time;

            if (HasMajor(player, RuneMajor.WaningCycle))
            {
                ShortenOtherCooldowns(player, slot);
            }
            if (HasMajor(player, RuneMajor.YewWard))
            {
                _yewWardPlayer = player;
                // Only the latest caster holds the ward; the marker gets the same duration and the
                // reduction as a percentage, 30.
                _yewWardUntil = Time.time + YewWardDuration;
                PassiveEffects.ApplyRuneMarker(player, RuneSystem.Socketed(player, RuneSystem.MajorSlot),
                    YewWardDuration, Loc.Formatted("marker_yew_ward", YewWardReduction * 100.0f));
            }
            // Tyr's Bargain takes a sliver of health on every cast, never below 1.
            float costHealth = ExtraHealthCost(player, spell);
            // Clamped to 1 so the health price alone cannot kill: at 15 health a price of 20
            // leaves 1.
            if (costHealth > 0.0f)
            {
                player.SetHealth(Mathf.Max(1.0f, player.GetHealth() - costHealth));
            }
        }

        // Waning Cycle takes time off every other ability's cooldown.
        private static void ShortenOtherCooldowns(Player player, int slot)
        {
            ShortenCooldowns(player, WaningCycleSeconds, slot);
        }

        // Hailbound's write-back, same pattern.
        private static void ShortenAllCooldowns(Player player, float seconds)
        {
            ShortenCooldowns(player, seconds, -1);
        }

        /// <summary>
        /// Works on absolute UTC millisecond deadlines from ClassSystem: each slot still cooling,
        /// except exceptSlot (-1 skips none), has its deadline moved earlier but not past now.
        /// </summary>
        private static void ShortenCooldowns(Player player, float seconds, int exceptSlot)
        {
            // Example: 1.2 s is 1200 ms; a deadline 5000 ms ahead moves to 3800 ms ahead, and one
            // 500 ms ahead moves to now.
            long ms = (long)(seconds * 1000.0f);
            long nowMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int slot = 0; slot < Spell.SlotCount; slot++)
            {
                if (slot == exceptSlot)
                {
                    continue;
                }
                long until = ClassSystem.GetCooldownUntilUtc(player, slot);
                // Slots already off cooldown are left alone, so a cut is never banked for later.
                if (until > nowMs)
                {
                    ClassSystem.SetCooldownUntilUtc(player, slot, System.Math.Max(nowMs, until - ms));
                }
            }
        }

        // ---- Ember Echo ----

        public static void OnAbilityDamage(Player caster, Character target, HitData.DamageTypes damage)
        {
            // Only the first damaging hit after an armed cast counts, and never the echo's own
            // damage.
            if (!_echoArmed || _resolvingEcho)
            {
                return;
            }
            if (caster == null || !ReferenceEquals(caster, Player.m_localPlayer))
            {
                return;
            }
            if (target == null || target.IsDead())
            {
                return;
            }
            // Disarmed before the checks below, so a hit that yields no echo still uses up the
            // cast's echo.
            _echoArmed = false;

            // A copy, so the caller's damage stays untouched.
            HitData.DamageTypes echo = damage;
            // Modify scales the damage types of the copy by 0.45, keeping the element mix of the
            // original hit.
            echo.Modify(EmberEchoFraction);

            if (Total(echo) <= 0.01f)
            {
                return;
            }

            // Without a plugin instance to run the coroutine the echo is dropped, and it stays
            // disarmed.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(EchoRoutine(caster, target, echo));
            }
        }

        /// <summary>
        /// Waits EmberEchoDelay, then deals the copy only if caster and target are both still
        /// alive, and plays the fire impact at the target's centre.
        /// </summary>
        private static IEnumerator EchoRoutine(Player caster, Character target, HitData.DamageTypes echo)
        {
            yield return new WaitForSeconds(EmberEchoDelay);

            if (caster == null || caster.IsDead() || target == null || target.IsDead())
            {
                yield break;
            }

            // The flag is raised around DealDamage so that if that damage reaches OnAbilityDamage
            // or BeginCast again, no new echo is armed; finally clears it even if DealDamage
            // throws.
            _resolvingEcho = true;
            try
            {
                Effects.DealDamage(caster, target, echo, null, 0f);
                Vector3 point = target.GetCenterPoint();
                SpellFx.PlayShared(FxKind.FireRainImpact, point, point);
            }
            finally
            {
                _resolvingEcho = false;
            }
        }

        // ---- Hailbound ----

        public static void OnDamageTaken(Player player, float effectiveDamage)
        {
            // Zero or tiny damage does not trigger Hailbound.
            if (effectiveDamage <= 0.01f)
            {
                return;
            }
            if (!HasMajor(player, RuneMajor.Hailbound))
            {
                return;
            }
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }
            // Multi-hit melee and pack damage arrive as separate calls; one
            // taste of harm is one cooldown cut.
            if (Time.time - _lastHailboundAt < HailboundMinInterval)
            {
                return;
            }
            // Example: hits at 0.0, 0.3 and 0.6 s give cuts at 0.0 and 0.6 only, each taking 1 s
            // off every slot still cooling.
            _lastHailboundAt = Time.time;
            ShortenAllCooldowns(player, HailboundCooldownCut);
        }

        /// <summary>
        /// Checks Born of Need's threshold on current health; the overload below takes an explicit
        /// health for the incoming-damage path.
        /// </summary>
        private static bool IsInNeed(Player player)
        {
            return player != null && IsInNeed(player, player.GetHealth());
        }

        /// <summary>
        /// Example: 80 of 200 health is 0.40, which counts as in need; zero max health never does.
        /// </summary>
        private static bool IsInNeed(Player player, float health)
        {
            if (player == null)
            {
                return false;
            }
            float max = player.GetMaxHealth();
            return max > 0.0f && health / max <= BornOfNeedThreshold;
        }

        // ---- Melee hits: Pyre and Thornstrike ----

        public static void OnMeleeHit(Player attacker, Character target, HitData hit)
        {
            // Only the local player's hits count, and only against targets BerserkerFury accepts
            // as combat targets.
            if (attacker == null || !ReferenceEquals(attacker, Player.m_localPlayer))
            {
                return;
            }
            if (hit == null || target == null)
            {
                return;
            }
            if (!BerserkerFury.IsValidCombatTarget(target, attacker))
            {
                return;
            }

            // Pyre before Thornstrike: the counter below returns early on
            // most swings.
            if (HasMajor(attacker, RuneMajor.Pyre)
                && Plugin.Instance != null)
            {
                // Pyre takes this hit's physical damage; PyreRoutine decides a frame later whether
                // the blow killed, so each valid touch schedules its own check.
                float damage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                if (damage > 0.01f)
                {
                    Plugin.Instance.StartCoroutine(PyreRoutine(attacker, target, damage * PyreFraction));
                }
            }

            if (!HasMajor(attacker, RuneMajor.Thornstrike))
            {
                return;
            }

            // WHAT COUNTS AS A SWING: Thornstrike's fourth "hit" is the fourth
            // ATTACK, not the fourth entry in one attack's hit list.  A sword
            // arc or a multi-hit weapon stage evaluates the target several
            // times within a fraction of a second; counting each of those
            // touches would answer with a burst before the swing had finished.
            // A touch inside the swing window of the last one is the same swing.
            if (Time.time - _lastSwingAt < ThornstrikeSwingWindow)
            {
                return;
            }
            // Only counted swings move the timestamp, so the window runs from the start of the
            // current swing.
            _lastSwingAt = Time.time;

            // With an interval of 4, swings one to three return here; the fourth resets the count
            // to 0 and makes the burst.
            _meleeHits++;
            if (_meleeHits < ThornstrikeInterval)
            {
                return;
            }
            _meleeHits = 0;

            // The burst comes from the fourth swing's hit: 60 physical damage makes a 27 blunt
            // burst.
            float burst = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce)
                * ThornstrikeFraction;
            if (burst <= 0.01f)
            {
                return;
            }

            // A zero hit point is treated as unset, so the burst centres on the target instead.
            Vector3 point = hit.m_point != Vector3.zero ? hit.m_point : target.GetCenterPoint();

            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(ThornstrikeRoutine(attacker, target, point, burst));
            }
        }

        /// <summary>
        /// Deals the burst as blunt damage to each enemy EnemiesInRange returns around the hit
        /// point, then plays the shared effect; nothing happens if the attacker died in the
        /// meantime.
        /// </summary>
        private static IEnumerator ThornstrikeRoutine(
            Player attacker, Character struck, Vector3 point, float burst)
        {
            // One frame later: the swing's own damage has finished resolving.
            yield return null;

            if (attacker == null || attacker.IsDead())
            {
                yield break;
            }

            var types = new HitData.DamageTypes { m_blunt = burst };
            foreach (Character enemy in Effects.EnemiesInRange(point, ThornstrikeRadius, struck))
            {
                Effects.DealDamage(attacker, enemy, types, null, 8f);
            }
            SpellFx.PlayShared(FxKind.Thornstrike, point, point);
        }

        /// <summary>
        /// Waits one frame so the hit has applied, then fires only if the struck character is now
        /// dead and the attacker alive: a fire burst from the corpse's centre to enemies within
        /// PyreRadius.
        /// </summary>
        private static IEnumerator PyreRoutine(Player attacker, Character struck, float burst)
        {
            yield return null;

            if (attacker == null || attacker.IsDead() || struck == null || !struck.IsDead())
            {
                yield break;
            }

            Vector3 point = struck.GetCenterPoint();
            var types = new HitData.DamageTypes { m_fire = burst };
            foreach (Character enemy in Effects.EnemiesInRange(point, PyreRadius, struck))
            {
                Effects.DealDamage(attacker, enemy, types, null, 6f);
            }
            SpellFx.PlayShared(FxKind.FireRainImpact, point, point);
        }

        /// <summary>
        /// Sums all nine damage fields, untyped m_damage and spirit included; used for the echo
        /// threshold and for ability riders.
        /// </summary>
        private static float Total(HitData.DamageTypes damage)
        {
            return damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce
                + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison
                + damage.m_spirit;
        }

        // ---- The Cup and Dawnbreak on cast cost ----

        private static bool IsCupReady(Player player)
        {
            // Ready once the count has reached CupInterval − 1, that is on the third cast with the
            // count at 2.
            return HasMajor(player, RuneMajor.TheCup) && _cupCount >= CupInterval - 1;
        }

        private static bool IsDawnbreakArmed(Player player)
        {
            // Example: last cast at 10 s, now 18.5 s, 8.5 s elapsed is at least 8, so the next
            // cast is free and instant.
            return HasMajor(player, RuneMajor.Dawnbreak)
                && Time.time - _lastCastAt >= DawnbreakPause;
        }

        private static bool IsFreeCast(Player player)
        {
            // Used only by ResourceCost; CastTime checks Dawnbreak on its own, so The Cup makes a
            // cast free but not instant.
            return IsCupReady(player) || IsDawnbreakArmed(player);
        }

        // ---- Rime Chain ----

        public static string AbilityStatusEffect(Player player)
        {
            // Null means no extra effect; with Rime Chain the caller gets the chill name
            // registered in RegisterStatusEffects.
            return HasMajor(player, RuneMajor.RimeChain) ? RuneChillName : null;
        }

        /// <summary>
        /// Builds the chill status and hands it to the caller's registration; a null callback
        /// registers nothing.
        /// </summary>
        public static void RegisterStatusEffects(System.Action<StatusEffect> register)
        {
            if (register == null)
            {
                return;
            }
            SE_Stats chill = ScriptableObject.CreateInstance<SE_Stats>();
            chill.name = RuneChillName;
            // The stable hash of the same name is how the effect is found again, so the name and
            // hash must change together.
            chill.m_nameHash = StringExtensionMethods.GetStableHashCode(RuneChillName);
            chill.m_name = Loc.Token("status_rune_chill_name");
            chill.m_tooltip = Loc.Token("status_rune_chill_tooltip");
            chill.m_ttl = RimeChainDuration;
            // A negative speed modifier: -0.30 slows the affected character for RimeChainDuration
            // seconds.
            chill.m_speedModifier = -RimeChainSlow;
            register(chill);
        }

        // Hailbound keeps damage from interrupting the player.
        public static bool IgnoresDamageInterrupt(Player player)
        {
            return HasMajor(player, RuneMajor.Hailbound);
        }

        // Tyr's Bargain's health price for one cast.
        public static float ExtraHealthCost(Player player, Spell spell)
        {
            if (player == null || spell == null)
            {
                return 0.0f;
            }
            if (!HasMajor(player, RuneMajor.TyrsBargain))
            {
                return 0.0f;
            }
            // At least 1 health even with a tiny max: 4% of 250 is 10. A null player or spell, or
            // no Tyr's Bargain, costs nothing.
            return Mathf.Max(1.0f, player.GetMaxHealth() * TyrsBargainHealthFraction);
        }

        // ---- Seed of Embers ----

        // Seed's immunity window refuses all damage; otherwise the incoming
        // multiplier applies, and a lethal blow is survived at 1 health once
        // per cooldown.
        public static void ReduceIncomingDamage(Player player, float previousHealth, ref float health)
        {
            // During Seed's immunity the hit is undone by restoring the previous health, before
            // any multiplier applies.
            if (HasMajor(player, RuneMajor.SeedOfEmbers)
                && Time.time < _seedImmuneUntil)
            {
                health = previousHealth;
                return;
            }

            // Judged on health before the hit, so a blow that drops the player under a threshold
            // is not itself reduced by that threshold.
            float multiplier = IncomingDamageMultiplier(player, previousHealth);
            float damage = previousHealth - health;
            // Example: 100 before and 40 after is 60 damage; at multiplier 0.595 health becomes
            // 100 − 35.7 = 64.3. A health increase, or a multiplier of about 1, leaves health as
            // given.
            if (damage > 0.0f && multiplier < 0.999f)
            {
                health = previousHealth - damage * multiplier;
            }

            // Past this point the reduced hit is still lethal and Seed of Embers is socketed.
            if (health > 0.0f || !HasMajor(player, RuneMajor.SeedOfEmbers))
            {
                return;
            }
            // A player already at or below zero, or one whose Seed is still on cooldown, dies as
            // normal.
            if (previousHealth <= 0.0f || Time.time < _seedReadyAt)
            {
                return;
            }

            // Survives at 1, refuses all damage for SeedImmunity seconds and blocks another last
            // stand for SeedCooldownSeconds.
            health = 1.0f;
            _seedImmuneUntil = Time.time + SeedImmunity;
            _seedReadyAt = Time.time + SeedCooldownSeconds;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(SeedFeedbackRoutine(player));
            }
        }

        // Deferred one frame, like the other rune feedback.
        private static IEnumerator SeedFeedbackRoutine(Player player)
        {
            yield return null;
            // The local player may have changed during the frame; feedback goes only to the
            // current one.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
            {
                yield break;
            }
            PassiveEffects.ApplyRuneMarker(player, RuneSystem.Socketed(player, RuneSystem.MajorSlot),
                SeedImmunity, Loc.Formatted("marker_seed_of_embers", SeedImmunity));
            XpSystem.Message(player, Loc.T("msg_rune_seed_of_embers"));
        }

        // Conditions are judged against the health before the hit.
        private static float IncomingDamageMultiplier(Player player, float previousHealth)
        {
            Ensure(player);
            if (player == null)
            {
                return 1.0f;
            }

            // Uses _cached rather than the per-frame _live because conditions here must use
            // previousHealth, not current health.
            float multiplier = 1.0f + _cached.IncomingDamage;
            for (int i = 0; i < _conditionalCount; i++)
            {
                if (Holds(player, Conditionals[i].Condition, previousHealth))
                {
                    multiplier += Conditionals[i].Modifiers.IncomingDamage;
                }
            }

            // Reductions multiply rather than add: a base of 1.0 with Yew Ward and Born of Need
            // gives 1.0 × 0.70 × 0.85 = 0.595.
            if (HasMajor(player, RuneMajor.YewWard)
                && ReferenceEquals(_yewWardPlayer, player)
                && Time.time < _yewWardUntil)
            {
                multiplier *= 1.0f - YewWardReduction;
            }
            if (HasMajor(player, RuneMajor.BornOfNeed) && IsInNeed(player, previousHealth))
            {
                multiplier *= 1.0f - BornOfNeedMitigation;
            }
            // The 0.35 floor applies after all reductions.
            return Mathf.Max(MinimumIncomingMultiplier, multiplier);
        }

        // ---- Passive values inside the existing rune status ----

        public static void RefreshPassive(Player player)
        {
            if (player == null || player.m_seman == null)
            {
                return;
            }
            Ensure(player);

            // One status effect, found by the stable hash of its name, carries all passive values.
            int hash = StringExtensionMethods.GetStableHashCode(RuneSeName);
            // Dead players and rune sets without armor or regen lose the effect rather than keep
            // stale values.
            if (player.IsDead() || !HasPassiveValues())
            {
                if (player.m_seman.HaveStatusEffect(hash))
                {
                    player.m_seman.RemoveStatusEffect(hash, true);
                }
                return;
            }

            // A rune, player, power or language change rebuilds the template. The old effect is
            // removed so the add below installs the new one.
            if (_passiveRevision != _cacheBuild
                || _passiveLocaleRevision != Loc.Revision)
            {
                _passiveRevision = _cacheBuild;
                _passiveLocaleRevision = Loc.Revision;
                _passiveTemplate = BuildPassiveTemplate(player);
                if (player.m_seman.HaveStatusEffect(hash))
                {
                    player.m_seman.RemoveStatusEffect(hash, true);
                }
            }
            // Adds the template when it is missing, which also restores the effect if something
            // else removed it.
            if (_passiveTemplate != null && !player.m_seman.HaveStatusEffect(hash))
            {
                player.m_seman.AddStatusEffect(_passiveTemplate);
            }
        }

        /// <summary>
        /// Same thresholds as BuildPassiveTemplate and PassiveTooltip; they must stay in step so
        /// the status is never empty or missing a value.
        /// </summary>
        private static bool HasPassiveValues()
        {
            return Mathf.Abs(_cached.Armor) > 0.01f
                || Mathf.Abs(_cached.EitrRegen) > 0.001f
                || Mathf.Abs(_cached.HealthRegen) > 0.001f
                || Mathf.Abs(_cached.StaminaRegen) > 0.001f;
        }

        private static SE_Stats BuildPassiveTemplate(Player player)
        {
            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = RuneSeName;
            status.m_nameHash = StringExtensionMethods.GetStableHashCode(RuneSeName);
            status.m_name = Loc.Token("status_runes_name");
            status.m_ttl = 0.0f;
            // The icon comes from the first socketed rune in slot order.
            status.m_icon = RuneIcons.SpriteFor(PassiveIconSource(player));
            status.m_tooltip = PassiveTooltip();

            // Fields are set only for values past the threshold; regen values become multipliers,
            // so +0.15 eitr regen becomes 1.15.
            if (Mathf.Abs(_cached.Armor) > 0.01f)
            {
                status.m_addArmor = _cached.Armor;
            }
            if (Mathf.Abs(_cached.EitrRegen) > 0.001f)
            {
                status.m_eitrRegenMultiplier = 1.0f + _cached.EitrRegen;
            }
            if (Mathf.Abs(_cached.HealthRegen) > 0.001f)
            {
                status.m_healthRegenMultiplier = 1.0f + _cached.HealthRegen;
            }
            if (Mathf.Abs(_cached.StaminaRegen) > 0.001f)
            {
                status.m_staminaRegenMultiplier = 1.0f + _cached.StaminaRegen;
            }
            return status;
        }

        /// <summary>
        /// Returns the first socketed rune in slot order, or null when every socket is empty.
        /// </summary>
        private static RuneDefinition PassiveIconSource(Player player)
        {
            for (int i = 0; i < RuneSystem.SocketCount; i++)
            {
                RuneDefinition rune = RuneSystem.Socketed(player, i);
                if (rune != null)
                {
                    return rune;
                }
            }
            return null;
        }

        /// <summary>
        /// A header line plus one line for each passive value past its threshold, with regen shown
        /// as a percentage (0.15 becomes 15).
        /// </summary>
        private static string PassiveTooltip()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder(
                Loc.T("rune_passive_tooltip_header"));
            if (Mathf.Abs(_cached.Armor) > 0.01f)
            {
                text.Append("\n").Append(Loc.F("rune_passive_armor", _cached.Armor));
            }
            if (Mathf.Abs(_cached.EitrRegen) > 0.001f)
            {
                text.Append("\n").Append(Loc.F("rune_passive_eitr_regen",
                    _cached.EitrRegen * 100.0f));
            }
            if (Mathf.Abs(_cached.HealthRegen) > 0.001f)
            {
                text.Append("\n").Append(Loc.F("rune_passive_health_regen",
                    _cached.HealthRegen * 100.0f));
            }
            if (Mathf.Abs(_cached.StaminaRegen) > 0.001f)
            {
                text.Append("\n").Append(Loc.F("rune_passive_stamina_regen",
                    _cached.StaminaRegen * 100.0f));
            }
            return text.ToString();
        }

        // ---- Presentation ----

        public static string Summary(Player player)
        {
            // Shows the power-scaled cache, whether or not each condition holds right now.
            Ensure(player);
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            Line(text, Loc.T("rune_stat_ability_damage"), _cached.AbilityDamage);
            Line(text, Loc.T("rune_stat_melee_damage"), _cached.MeleeDamage);
            Line(text, Loc.T("rune_stat_resource_cost"), _cached.ResourceCost);
            Line(text, Loc.T("rune_stat_cooldown"), _cached.Cooldown);
            Line(text, Loc.T("rune_stat_cast_time"), _cached.CastTime);
            Line(text, Loc.T("rune_stat_ability_radius"), _cached.Radius);
            Line(text, Loc.T("rune_stat_damage_taken"), _cached.IncomingDamage);
            Line(text, Loc.T("rune_stat_eitr_regen"), _cached.EitrRegen);
            Line(text, Loc.T("rune_stat_health_regen"), _cached.HealthRegen);
            Line(text, Loc.T("rune_stat_stamina_regen"), _cached.StaminaRegen);
            Line(text, Loc.T("rune_stat_fury_gain"), _cached.FuryGain);
            Line(text, Loc.T("rune_stat_fury_decay"), _cached.FuryDecay);
            if (Mathf.Abs(_cached.Armor) > 0.01f)
            {
                text.AppendLine(Loc.F("rune_summary_armor_line", _cached.Armor));
            }

            // Conditional blocks list only the combat stats; a block with nothing to show is
            // skipped along with its label.
            for (int i = 0; i < _conditionalCount; i++)
            {
                System.Text.StringBuilder block = new System.Text.StringBuilder();
                RuneModifiers m = Conditionals[i].Modifiers;
                Line(block, Loc.T("rune_stat_ability_damage"), m.AbilityDamage);
                Line(block, Loc.T("rune_stat_melee_damage"), m.MeleeDamage);
                Line(block, Loc.T("rune_stat_resource_cost"), m.ResourceCost);
                Line(block, Loc.T("rune_stat_cooldown"), m.Cooldown);
                Line(block, Loc.T("rune_stat_cast_time"), m.CastTime);
                Line(block, Loc.T("rune_stat_ability_radius"), m.Radius);
                Line(block, Loc.T("rune_stat_damage_taken"), m.IncomingDamage);
                Line(block, Loc.T("rune_stat_fury_gain"), m.FuryGain);
                if (block.Length > 0)
                {
                    text.AppendLine(ConditionLabel(Conditionals[i].Condition));
                    text.Append(block);
                }
            }

            // Each rider gives one line, preceded by its condition label unless it is Always.
            for (int i = 0; i < _riderCount; i++)
            {
                if (Riders[i].Condition != RuneCondition.Always)
                {
                    text.AppendLine(ConditionLabel(Riders[i].Condition));
                }
                RuneRider rider = Riders[i].Rider;
                string key = rider.Scope == RuneRiderScope.Melee
                    ? "rune_summary_rider_melee" : "rune_summary_rider_ability";
                text.AppendLine(Loc.F(key, ElementLabel(rider.Element),
                    rider.Fraction * 100.0f));
            }

            // TrimEnd drops the last line break; an empty summary becomes the localized none text.
            return text.Length > 0
                ? text.ToString().TrimEnd() : Loc.T("rune_summary_none");
        }

        /// <summary>
        /// Labels carry the thresholds as percentages (50 and 75) or the fury value (60); Always
        /// and unknown conditions give an empty string.
        /// </summary>
        public static string ConditionLabel(RuneCondition condition)
        {
            switch (condition)
            {
                case RuneCondition.LowHealth:
                    return Loc.F("rune_cond_low_health", LowHealthThreshold * 100.0f);
                case RuneCondition.HighHealth:
                    return Loc.F("rune_cond_high_health", HighHealthThreshold * 100.0f);
                case RuneCondition.HighFury:
                    return Loc.F("rune_cond_high_fury", HighFuryThreshold);
                default:
                    return "";
            }
        }

        public static string ElementLabel(RuneElement element)
        {
            switch (element)
            {
                case RuneElement.Blunt: return Loc.T("rune_element_blunt");
                case RuneElement.Fire: return Loc.T("rune_element_fire");
                case RuneElement.Frost: return Loc.T("rune_element_frost");
                case RuneElement.Lightning: return Loc.T("rune_element_lightning");
                case RuneElement.Poison: return Loc.T("rune_element_poison");
                default: return "";
            }
        }

        /// <summary>
        /// Appends one line per nonzero value; magnitudes under 0.001 count as absent.
        /// </summary>
        private static void Line(System.Text.StringBuilder text, string label, float value)
        {
            if (Mathf.Abs(value) < 0.001f)
            {
                return;
            }
            // The format always shows a sign and at most one decimal: 0.14 prints +14%, -0.095
            // prints -9.5%.
            text.AppendLine(string.Format(
                "{0}  {1:+0.#;-0.#}%", label, value * 100.0f));
        }

        // ---- Per-character state, cleared on the character it names ----

        public static void ResetState(Player player)
        {
            // Clears every counter, timer and flag for the character, so no echo, ward, Cup count
            // or Seed cooldown carries over.
            _echoArmed = false;
            _resolvingEcho = false;
            _meleeHits = 0;
            _lastSwingAt = -99.0f;
            _yewWardUntil = -999.0f;
            _yewWardPlayer = null;
            _lastCastAt = -999.0f;
            _cupCount = 0;
            _lastHailboundAt = -999.0f;
            _seedImmuneUntil = -999.0f;
            _seedReadyAt = -999.0f;
            // Resetting _liveFrame and _passiveRevision makes the next EnsureLive and
            // RefreshPassive recompute.
            _liveFrame = -1;
            _livePlayer = null;
            _passiveRevision = -1;
            RuneSystem.Invalidate();
            // Removes the passive status directly; RefreshPassive adds a fresh one later if the
            // runes call for it.
            if (player != null && player.m_seman != null)
            {
                player.m_seman.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode(RuneSeName), true);
            }
        }
    }
}
