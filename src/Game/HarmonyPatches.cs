using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RallaNix.Enemies.Beyblade;
using RallaNix.Enemies.Shifter;
using UnityEngine;

/*
    the damage gate. two layers:

    1. block incoming hurts on a beigoma unless a layer has opened the gate (EnemyHealth.Hurt)
    2. open the gate for whitelisted weapons, death pits, impacts and destroyed objects

    a hit taken during object collision becomes direction-only knockback instead
*/
namespace RallaNix.Game
{
    internal static class HarmonyPatches
    {
        /// <summary>
        /// UnpatchAll(HarmonyId) removes only patches registered under this id.
        /// </summary>
        private const string HarmonyId = "Dalviren.RallaNix.harmony";
        private const float LogInterval = 0.5f; // throttle noisy hit logs

        private static Harmony _harmony;

        // allow depth — while above zero, damage reaches a beigoma.
        private static int _allowDepth;
        private static int _enemyHurtDepth;   // inside EnemyHurt; object-hit knockback only applies outside it
        private static int _objectCollisionDepth; // inside the object collision detector
        private const float ObjectKnockbackInterval = 0.25f; // once per collision cycle

        // entry point: applies every patch once

        public static void Apply()
        {
            // A non-null _harmony means Apply has already run. It is reset to null on any failure.
            if (_harmony != null) return;

            try
            {
                _harmony = new Harmony(HarmonyId);
                var gateTypes = new HashSet<Type>(DamageGateTypes);
                var gateApplied = new List<Type>();
                bool gateFailed = false;

                // Spawn control is patched first and is required. Without it BeigomaDisabled could
                // not keep the tops out of the spawn pool, so a failure here undoes every patch
                // and leaves Apply callable again.
                if (!TryPatchClass(typeof(SpawnChancePatch), out _))
                {
                    ModLog.Error("[Game] SpawnChancePatch failed; the mod cannot control spawning, so all patches are removed.");
                    _harmony.UnpatchAll(HarmonyId);
                    _harmony = null;
                    return;
                }

                // Each gate class is tried on its own and a failure doesn't stop the rest. The
                // ones that succeeded are remembered so they can be rolled back below, because
                // half a gate could let damage through unevenly.
                foreach (var type in DamageGateTypes)
                {
                    if (TryPatchClass(type, out _) == false)
                    {
                        gateFailed = true;
                        continue;
                    }

                    gateApplied.Add(type);
                }

                // This skips the spawn and gate classes so that no class is patched twice.
                foreach (var type in AccessTools.GetTypesFromAssembly(typeof(HarmonyPatches).Assembly))
                {
                    if (type == typeof(SpawnChancePatch) || gateTypes.Contains(type) || !IsPatchClass(type)) continue;
                    TryPatchClass(type, out _);
                }

                if (gateFailed)
                {
                    // The Hurt prefix stays: it also keeps a blocking shifter from taking damage.
                    foreach (var type in gateApplied)
                        if (type != typeof(EnemyHealthHurtPatch)) UnpatchClass(type);

                    // the game may be too new for the gate. keep Beigoma and Raigoma out of the spawn pool this session.
                    // Shifter stays on because it doesn't need the damage gate.
                    BeigomaDisabled = true;
                    ModLog.Error("[Game] The damage gate could not be fully applied, so Beigoma and Raigoma will not spawn this session (Shifter is not affected). The game may have been updated; please update the mod.");
                }
                else
                {
                    ModLog.Info("[Game] Harmony patches applied (damage gate).");
                }

                // prefab nametags for the weapon whitelist
                WeaponSourcePatches.Apply(_harmony);
            }
            catch (Exception ex)
            {
                ModLog.Error($"[Game] HarmonyPatches.Apply failed: {ex}");
                // A failure part-way through undoes whatever was already patched under this id.
                try { _harmony?.UnpatchAll(HarmonyId); } catch (Exception e) { ModLog.Error("[Game] Unpatch after failure also failed: " + e.Message); }
                _harmony = null;
            }
        }

        // set if the gate fails; we still apply the spawn patch

        internal static bool BeigomaDisabled { get; private set; }

        private static void Allow() { _allowDepth++; }

        /// <summary>
        /// The clamp means a Release with no matching Allow never drives the depth below zero.
        /// Nested opens, such as DestroyObject during an impact, each add one.
        /// </summary>
        private static void Release()
        {
            if (_allowDepth > 0) _allowDepth--;
        }

        // object-hit knockback

        private static float _lastObjectKnockbackTime = -999f;

        private static float _lastBlockLogTime = -999f;

        // WHITELISTED DAMAGE GATE ---------------------------------------------
        // the condition sits in Hurt itself, so one place covers every damage path.
        // a shifter that blocks damage takes none; a beigoma takes damage only while
        // the gate is open. if the beigoma is hit during object collision (outside
        // EnemyHurt), the hit becomes direction-only knockback away from it.

        // layer 1: hurt gate

        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        internal static class EnemyHealthHurtPatch
        {
            private static bool Prefix(EnemyHealth __instance, int _damage, Vector3 _hurtDirection)
            {
                try
                {
                    // a shifter that blocks damage takes none.
                    var shifter = __instance.GetComponent<ShifterEnemyBehaviour>();
                    // The shifter check comes before the gate check, so a blocking shifter takes
                    // no damage even while the gate is open for some other hit.
                    if (shifter != null && shifter.BlocksDamage) return false;

                    if (_allowDepth > 0) return true;
                    if (!IsBeyblade(__instance)) return true;

                    if (Time.time - _lastBlockLogTime > LogInterval)
                    {
                        _lastBlockLogTime = Time.time;
                        ModLog.Debug(() => $"[Beigoma] blocked damage {_damage} (invincible)");
                    }

                    // object collision damage is swallowed and turned into knockback.
                    if (_objectCollisionDepth > 0 && _enemyHurtDepth == 0 &&
                        Time.time - _lastObjectKnockbackTime > ObjectKnockbackInterval)
                    {
                        // This runs only inside OnCollisionStay and outside EnemyHurt. The
                        // timestamp is static and shared by every beigoma, so at most one
                        // object-hit knockback happens per 0.25 s in total. The direction is
                        // negated so the push goes away from the hit.
                        var enemy = __instance.GetComponent<Enemy>();
                        if (TryGetBeyblade(enemy, out var beyblade) && beyblade != null)
                        {
                            _lastObjectKnockbackTime = Time.time;
                            beyblade.OnPlayerAttackHitFromDirection(-_hurtDirection, "object hit");
                        }
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    ModLog.WarnThrottled("EnemyHealthHurtPatch", "[Game] EnemyHealthHurtPatch failed: " + ex.Message, 30f);
                    // If the prefix itself fails, the original Hurt runs, so the hit lands.
                    return true;
                }
            }
        }

        // impacts open the gate when the beigoma's settings enable impact hurt

        [HarmonyPatch(typeof(EnemyHealth), "LightImpact")]
        internal static class LightImpactPatch
        {
            /// <summary>
            /// __state records whether this prefix opened the gate. The finalizer releases only
            /// then, which keeps the depth balanced even if the impact method throws.
            /// </summary>
            private static void Prefix(EnemyHealth __instance, out bool __state) => __state = AllowImpact(__instance);

            private static void Finalizer(bool __state) => ReleaseIf(__state);
        }

        [HarmonyPatch(typeof(EnemyHealth), "MediumImpact")]
        internal static class MediumImpactPatch
        {
            private static void Prefix(EnemyHealth __instance, out bool __state) => __state = AllowImpact(__instance);

            private static void Finalizer(bool __state) => ReleaseIf(__state);
        }

        [HarmonyPatch(typeof(EnemyHealth), "HeavyImpact")]
        internal static class HeavyImpactPatch
        {
            private static void Prefix(EnemyHealth __instance, out bool __state) => __state = AllowImpact(__instance);

            private static void Finalizer(bool __state) => ReleaseIf(__state);
        }

        // WHITELISTED DAMAGE -----------------------------------------------------
        // EnemyHurt: whitelisted weapons and death pits open the gate.
        //  • any other hit keeps the beigoma's break impulse switches, restores them
        //    afterwards and, if the hit landed, launches the beigoma away from the source.

        // hurt state + ordering

        // the prefix saves everything the finalizer needs, so the gate unwinds balanced even on exceptions.
        internal sealed class HurtGateState
        {
            public bool Allowed;          // gate opened for this hit
            /// <summary>
            /// This stays null when the enemy has no grab object, and then no impulses are
            /// restored.
            /// </summary>
            public PhysGrabObject Body;
            public bool Light, Medium, Heavy;   // original impulse switches
            /// <summary>
            /// Set only once _enemyHurtDepth has been incremented, so the finalizer decrements only
            /// what this hit added.
            /// </summary>
            public bool CountedDepth;
            public BeybladeEnemyBehaviour Beyblade;   // notified after the real hit resolves
            public Vector3 SourcePosition;
            public Vector3 SourceForward;
            public string Source = string.Empty;
        }

        // final shifter armor gate

        // a shifter's own hurt colliders never hurt it, and a shifter
        // that blocks damage takes no enemy hurt at all.
        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        [HarmonyPriority(Priority.High)]
        internal static class ShifterEnemyHurtBlockPatch
        {
            private static bool Prefix(HurtCollider __instance, Enemy _enemy)
            {
                try
                {
                    var owner = __instance != null ? __instance.GetComponent<ShifterHurtOwner>() : null;
                    // A collider owned by a shifter never hurts that same shifter.
                    if (owner != null && owner.Owner != null && owner.Owner == _enemy) return false;

                    var shifter = _enemy != null ? _enemy.GetComponent<ShifterEnemyBehaviour>() : null;
                    // A null enemy or a non-shifter falls through to the original.
                    return shifter == null || !shifter.BlocksDamage;
                }
                catch (Exception ex)
                {
                    ModLog.WarnOnce("ShifterEnemyHurtBlockPatch", "[Shifter] ShifterEnemyHurtBlockPatch failed: " + ex.Message);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        [HarmonyPriority(Priority.Low)] // runs after the shifter block
        internal static class EnemyHurtPatch
        {
            /// <summary>
            /// A null __state means there is nothing to undo, which is the case for non-beigoma
            /// enemies or a failed prefix.
            /// </summary>
            private static void Prefix(HurtCollider __instance, Enemy _enemy, out HurtGateState __state)
            {
                __state = null;
                try
                {
                    if (!TryGetBeyblade(_enemy, out var beyblade) || beyblade == null) return;

                    string name = ResolveWeaponName(__instance);
                    // An empty name is never checked against the whitelist.
                    bool whitelisted = name.Length > 0 && beyblade.IsWeaponWhitelisted(name);
                    bool deathPit = __instance.deathPit;

                    if (ModLog.Verbose && Time.time - _lastWeaponLogTime > LogInterval)
                    {
                        _lastWeaponLogTime = Time.time;
                        bool tumble = IsPlayerTumble(__instance);
                        ModLog.Debug("[Beigoma] hit by '" + (name.Length > 0 ? name : __instance.gameObject.name) + "' " +
                                     $"(whitelisted={whitelisted}, deathPit={deathPit}, tumble={tumble}, " +
                                     $"damage={__instance.enemyDamage}, impact={__instance.enemyImpact})");
                    }

                    var state = new HurtGateState();
                    // A death pit opens the gate whether or not the weapon is whitelisted.
                    if (whitelisted || deathPit)
                    {
                        Allow();
                        state.Allowed = true;
                    }
                    else
                    {
                        // A blocked hit keeps its source so the finalizer can knock the beigoma
                        // away from it. The impulse switches are saved so the finalizer can write
                        // back whatever the original EnemyHurt changes during the hit.
                        state.Beyblade = beyblade;
                        state.Source = name.Length > 0 ? name : __instance.gameObject.name;
                        state.SourcePosition = __instance.transform.position;
                        state.SourceForward = __instance.transform.forward;

                        if (_enemy.HasRigidbody && _enemy.Rigidbody.physGrabObject != null)
                        {
                            var body = _enemy.Rigidbody.physGrabObject;
                            state.Body = body;
                            state.Light = body.lightBreakImpulse;
                            state.Medium = body.mediumBreakImpulse;
                            state.Heavy = body.heavyBreakImpulse;
                        }
                    }

                    // This counts every beigoma hit, allowed or not. While it is above zero, the
                    // Hurt prefix skips its object-hit knockback, because a blocked hit gets its
                    // knockback from this finalizer instead, so one hit is not knocked back twice.
                    _enemyHurtDepth++;
                    state.CountedDepth = true;
                    __state = state;
                }
                catch (Exception ex)
                {
                    ModLog.WarnThrottled("EnemyHurtPatch.Prefix", "[Game] EnemyHurtPatch.Prefix failed: " + ex.Message, 30f);
                }
            }

            /// <summary>
            /// Runs even when EnemyHurt throws. The gate and the depth are released before the try,
            /// so a failure while restoring impulses or applying knockback can't leave the gate
            /// open. __result is EnemyHurt's return value, and knockback is applied only when it is
            /// true.
            /// </summary>
            private static void Finalizer(HurtGateState __state, bool __result)
            {
                if (__state == null) return;

                ReleaseIf(__state.Allowed);
                if (__state.CountedDepth && _enemyHurtDepth > 0) _enemyHurtDepth--;

                try
                {
                    var body = __state.Body;
                    if (body != null)
                    {
                        body.lightBreakImpulse = __state.Light;
                        body.mediumBreakImpulse = __state.Medium;
                        body.heavyBreakImpulse = __state.Heavy;
                    }

                    var beyblade = __state.Beyblade;
                    if (__result && beyblade != null)
                        beyblade.OnPlayerAttackHit(__state.SourcePosition, __state.SourceForward, __state.Source);
                }
                catch (Exception ex)
                {
                    ModLog.WarnThrottled("EnemyHurtPatch.Finalizer", "[Game] EnemyHurtPatch.Finalizer failed: " + ex.Message, 30f);
                }
            }
        }

        // SPAWN CHANCE ---------------------------------------------------------
        // EnemyDirector.PickEnemies() prefix: each configured setup gets a RarityPreset
        // carrying the config chance; cached by setup name so we don't allocate a new
        // instance each round.

        [HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
        internal static class SpawnChancePatch
        {
            // enemy setup name -> config
            private static readonly (string Setup, string Label, Func<float?> Get)[] Setups =
            {
                ("Enemy - Beyblade", "Beigoma", () => RallaNixPlugin.BeybladeConfig?.SpawnChance),
                ("Enemy - Raiblade", "Raigoma", () => RallaNixPlugin.RaigomaConfig?.SpawnChance),
                ("Enemy - Dronebot", "Shifter", () => RallaNixPlugin.ShifterConfig?.SpawnChance),
            };

            private static readonly Dictionary<string, RarityPreset> Presets = new Dictionary<string, RarityPreset>();
            private static readonly HashSet<string> Logged = new HashSet<string>();

            private static void Prefix(List<EnemySetup> _enemiesList)
            {
                try
                {
                    if (_enemiesList == null) return;

                    if (BeigomaDisabled)
                    {
                        // Removal happens before the chances are applied and matches by setup name
                        // or by spawn prefab name.
                        int removed = _enemiesList.RemoveAll(setup => MatchesName(setup, "Enemy - Beyblade") || MatchesName(setup, "Enemy - Raiblade"));
                        if (removed > 0) ModLog.WarnThrottled("SpawnChance.Disabled", "[Game] Beigoma/Raigoma removed from the spawn pool (damage gate unavailable).", 30f);
                    }

                    foreach (var setup in _enemiesList)
                    {
                        if (!TryMatch(setup, out string setupName, out string label, out var getChance)) continue;

                        float? chance = getChance();
                        // A null chance means no config, and the setup keeps its own preset.
                        if (chance == null) continue;

                        // A null check on a Unity object is also true once the object has been
                        // destroyed, so a destroyed preset gets recreated.
                        if (!Presets.TryGetValue(setupName, out var preset) || preset == null)
                        {
                            preset = ScriptableObject.CreateInstance<RarityPreset>();
                            preset.name = "Rarity - Dalviren " + label + " (Config)";
                            // The preset survives scene loads so the cached reference stays valid
                            // across levels.
                            UnityEngine.Object.DontDestroyOnLoad(preset);
                            Presets[setupName] = preset;
                        }

                        // The chance is rewritten on every pick, so a changed config value takes
                        // effect on the next round.
                        preset.chance = chance.Value;
                        setup.rarityPreset = preset;

                        if (Logged.Add(setupName))
                        {
                            // These are copied into locals because the log message is built later,
                            // only if debug logging is on.
                            float appliedChance = preset.chance;
                            var setupLabel = setup.name;
                            ModLog.Debug(() => $"[SpawnChance] applied: {appliedChance} (setup '{setupLabel}', {label})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ModLog.WarnThrottled("SpawnChancePatch", "[Game] SpawnChancePatch failed: " + ex.Message, 30f);
                }
            }

            private static bool TryMatch(EnemySetup setup, out string setupName, out string label, out Func<float?> getChance)
            {
                setupName = string.Empty;
                label = string.Empty;
                getChance = () => null;

                if (setup == null) return false;

                // The first entry in Setups that matches wins.
                foreach (var (entrySetupName, entryLabel, entryGetChance) in Setups)
                {
                    // match the setup's own name or the prefab name of any of its spawn objects.
                    if (MatchesName(setup, entrySetupName))
                    {
                        setupName = entrySetupName;
                        label = entryLabel;
                        getChance = entryGetChance;
                        return true;
                    }
                }

                return false;
            }

            private static bool MatchesName(EnemySetup setup, string name)
            {
                if (setup == null) return false;
                if (setup.name == name) return true;

                if (setup.spawnObjects != null)
                {
                    foreach (var spawn in setup.spawnObjects)
                    {
                        if (spawn != null && spawn.PrefabName == name) return true;
                    }
                }

                return false;
            }
        }

        // OBJECT COLLISION KNOCKBACK ------------------------------------------
        // PhysGrabObjectImpactDetector.OnCollisionStay() marks object collision;
        // DestroyObject() opens the gate so destroying an object still deals damage.

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        internal static class ObjectCollisionPatch
        {
            /// <summary>
            /// This is a depth counter, so nested collision callbacks stay marked until the
            /// outermost one finishes.
            /// </summary>
            private static void Prefix() => _objectCollisionDepth++;

            private static void Finalizer()
            {
                if (_objectCollisionDepth > 0) _objectCollisionDepth--;
            }
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
        internal static class DestroyObjectPatch
        {
            /// <summary>
            /// Destroying an object opens the gate, so damage dealt by the destruction reaches the
            /// beigoma.
            /// </summary>
            private static void Prefix() => Allow();
            private static void Finalizer() => Release();
        }

        // shifter stun blocking, and stun duration scaling per beigoma
        [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
        internal static class StunDurationPatch
        {
            /// <summary>
            /// Returning false skips the stun entirely. Otherwise the stun time is scaled, for
            /// example 2 s with a multiplier of 0.5 becomes 1 s.
            /// </summary>
            private static bool Prefix(EnemyStateStunned __instance, ref float time)
            {
                try
                {
                    var shifter = __instance.GetComponent<ShifterEnemyBehaviour>();
                    if (shifter != null && shifter.BlocksStun) return false;

                    var beyblade = __instance.GetComponent<BeybladeEnemyBehaviour>();
                    if (beyblade != null && beyblade.Settings != null)
                        time *= beyblade.Settings.StunDurationMultiplier;
                }
                catch (Exception ex)
                {
                    ModLog.WarnThrottled("StunDurationPatch", "[Game] StunDurationPatch failed: " + ex.Message, 30f);
                }
                // When the prefix fails, the stun still runs with the time it has at that point.
                return true;
            }
        }

        // finds the beigoma behaviour on the enemy or one of its children.
        internal static bool TryGetBeyblade(Enemy enemy, out BeybladeEnemyBehaviour beyblade)
        {
            // GetComponentInChildren also checks the enemy's own object.
            beyblade = enemy != null ? enemy.GetComponentInChildren<BeybladeEnemyBehaviour>() : null;
            return beyblade != null;
        }

        private static bool IsPatchClass(Type type)
        {
            // Only classes that carry a HarmonyPatch attribute directly count as patch classes.
            return type.IsClass && type.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length > 0;
        }

        private static bool TryPatchClass(Type type, out List<MethodInfo> patched)
        {
            patched = null;
            // CreateClassProcessor.Patch throws when a target can't be found or patched. That is
            // turned into a false result.
            try { patched = _harmony.CreateClassProcessor(type).Patch(); return true; }
            catch (Exception ex) { ModLog.Error("[Game] Patch " + type.Name + " failed: " + ex.Message); return false; }
        }

        private static void UnpatchClass(Type type)
        {
            try
            {
                // Only this class's own patch methods are removed from the original. Other patches
                // on the same method under the same Harmony id stay in place, for example
                // ShifterEnemyHurtBlockPatch alongside EnemyHurtPatch.
                var merged = HarmonyMethodExtensions.GetMergedFromType(type);
                var original = merged.declaringType == null || merged.methodName == null ? null
                    : AccessTools.DeclaredMethod(merged.declaringType, merged.methodName, merged.argumentTypes);
                // If no original method can be resolved, there is nothing to unpatch.
                if (original == null) return;

                foreach (string role in new[] { "Prefix", "Postfix", "Finalizer", "Transpiler" })
                {
                    var patch = type.GetMethod(role, BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (patch != null) _harmony.Unpatch(original, patch);
                }
            }
            catch (Exception ex) { ModLog.Error("[Game] Unpatch " + type.Name + " failed: " + ex.Message); }
        }

        // the classes required by the damage gate. SpawnChancePatch is deliberately excluded: a
        // mismatch here should disable only Beigoma and Raigoma, not Shifter.
        private static readonly Type[] DamageGateTypes =
        {
            typeof(EnemyHealthHurtPatch),
            typeof(LightImpactPatch),
            typeof(MediumImpactPatch),
            typeof(HeavyImpactPatch),
            typeof(EnemyHurtPatch),
            typeof(ObjectCollisionPatch),
            typeof(DestroyObjectPatch),
        };

        // throttles the verbose weapon log used for debugging the whitelist
        private static float _lastWeaponLogTime = -999f;

        // walk hurtcollider -> its physgrabobject -> the item, returning a display name if found.
        internal static string ResolveWeaponName(HurtCollider hurtCollider)
        {
            try
            {
                // prefab tag first
                string tagged = WeaponSourcePatches.FindTaggedName(hurtCollider);
                // A prefab tag takes precedence over every name derived from the item.
                if (tagged.Length > 0) return tagged;

                // parentPhysGrabObject is not public, so it is read through Traverse.
                var grab = Traverse.Create(hurtCollider).Field("parentPhysGrabObject").GetValue<PhysGrabObject>();
                if (grab == null) return string.Empty;

                var attributes = grab.GetComponent<ItemAttributes>();
                if (attributes != null && attributes.item != null)
                {
                    // The item asset name is tried before itemName, so whitelist entries must
                    // match whichever of the two is non-blank first.
                    if (!string.IsNullOrWhiteSpace(attributes.item.name)) return attributes.item.name;
                    if (!string.IsNullOrWhiteSpace(attributes.item.itemName)) return attributes.item.itemName;
                }

                // Without item data the object name is used, with "(Clone)" removed, so
                // "Pan(Clone)" becomes "Pan".
                return grab.gameObject.name.Replace("(Clone)", string.Empty).Trim();
            }
            catch (Exception ex) { ModLog.WarnThrottled("ResolveWeaponName", "[Game] ResolveWeaponName failed: " + ex.Message, 30f); return string.Empty; }
        }

        // layer helpers

        // opens the gate for an impact when the beigoma's settings enable impact hurt.
        private static bool AllowImpact(EnemyHealth health)
        {
            try
            {
                if (health == null || !TryGetBeyblade(health.GetComponent<Enemy>(), out var beyblade)) return false;
                // The gate opens only for beigomas whose settings enable impact hurt. Every other
                // case returns false, so the matching finalizer releases nothing.
                if (beyblade == null || beyblade.Settings == null || !beyblade.Settings.ImpactHurtEnabled) return false;
                Allow();
                return true;
            }
            catch (Exception ex) { ModLog.WarnThrottled("AllowImpact", "[Game] AllowImpact failed: " + ex.Message, 30f); return false; }
        }

        private static void ReleaseIf(bool allowed)
        {
            if (allowed) Release();
        }

        // does the hurt collider come from a tumbling player
        private static bool IsPlayerTumble(HurtCollider hurtCollider)
        {
            try
            {
                var grab = Traverse.Create(hurtCollider).Field("parentPhysGrabObject").GetValue<PhysGrabObject>();
                if (grab != null && grab.GetComponent<PlayerTumble>() != null) return true;
                // Also true when a PlayerTumble sits anywhere above the collider in its parents.
                return hurtCollider.GetComponentInParent<PlayerTumble>() != null;
            }
            catch (Exception ex) { ModLog.WarnThrottled("IsPlayerTumble", "[Game] IsPlayerTumble failed: " + ex.Message, 30f); return false; }
        }

        private static bool IsBeyblade(Component component)
        {
            if (component == null) return false;
            var enemy = component.GetComponent<Enemy>();
            return TryGetBeyblade(enemy, out _);
        }

    }
}
