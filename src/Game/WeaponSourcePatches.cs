/*
 * Labels damage-dealing objects created by player items with a WeaponSourceTag holding the item's
 * name, which FindTaggedName later reads from a hurt collider or its parents. Apply adds Harmony
 * postfixes to three game methods; a method that can't be found or patched is logged and skipped
 * without stopping the others. Each postfix finds the item name through ItemAttributes in the
 * parents of the shooting or spawning object and catches its own exceptions. The explosion postfix
 * reads an existing tag first, so an explosion spawned from a tagged object inherits that object's
 * name.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RallaNix.Game
{
    internal sealed class WeaponSourceTag : MonoBehaviour
    {
        public string ItemName = string.Empty;
    }

    internal static class WeaponSourcePatches
    {
        public static void Apply(Harmony harmony)
        {
            TryPatch(harmony, typeof(ItemGun), "ShootBulletRPC", nameof(GunPostfix));
            TryPatch(harmony, typeof(SlowProjectile), "SetSpawner", nameof(SlowProjectilePostfix));
            TryPatch(harmony, typeof(ParticleScriptExplosion), "Spawn", nameof(ExplosionPostfix));
        }

        /// <summary>
        /// Takes the nearest tag on the collider's object or any parent, and gives an empty string
        /// when there is none or the argument is null.
        /// </summary>
        public static string FindTaggedName(Component hurtCollider)
        {
            if (hurtCollider == null) return string.Empty;
            WeaponSourceTag tag = hurtCollider.GetComponentInParent<WeaponSourceTag>();
            return tag != null ? tag.ItemName : string.Empty;
        }

        private static void TryPatch(Harmony harmony, Type type, string method, string postfix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, method);
                if (original == null)
                {
                    ModLog.Warn("[Game] weapon tag patch skipped: " + type.Name + "." + method + " not found");
                    return;
                }
                // The postfix is looked up by name among this class's methods, so the names passed
                // from Apply must match them.
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(WeaponSourcePatches), postfix));
            }
            catch (Exception ex)
            {
                ModLog.Warn("[Game] weapon tag patch failed: " + type.Name + "." + method + ": " + ex.Message);
            }
        }

        private static void GunPostfix(ItemGun __instance)
        {
            try
            {
                if (__instance == null || __instance.hurtCollider == null) return;
                Tag(__instance.hurtCollider.gameObject, ItemNameOf(__instance));
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("GunPostfix",
                    "[Game] gun tag failed: " + ex.Message, 30f);
            }
        }

        /// <summary>
        /// Harmony fills spawnerObject from the patched method's argument of the same name, so the
        /// parameter name must stay as is.
        /// </summary>
        private static void SlowProjectilePostfix(SlowProjectile __instance, GameObject spawnerObject)
        {
            try
            {
                if (__instance == null || spawnerObject == null) return;
                string itemName = ItemNameOf(spawnerObject.transform);
                if (itemName.Length == 0) return;
                Tag(__instance.gameObject, itemName);
                foreach (HurtCollider hurt in
                    __instance.GetComponentsInChildren<HurtCollider>(true))
                    Tag(hurt.gameObject, itemName);
                if (__instance.hurtCollider != null)
                    Tag(__instance.hurtCollider, itemName);
                if (__instance.areaOfEffectHurtCollider != null)
                    Tag(__instance.areaOfEffectHurtCollider.gameObject, itemName);
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("SlowProjectilePostfix",
                    "[Game] staff tag failed: " + ex.Message, 30f);
            }
        }

        private static void ExplosionPostfix(ParticleScriptExplosion __instance,
            ParticlePrefabExplosion __result)
        {
            try
            {
                if (__instance == null || __result == null) return;
                // A tag already on the exploding object or its parents wins over the
                // ItemAttributes lookup.
                string itemName = FindTaggedName(__instance);
                if (itemName.Length == 0)
                    itemName = ItemNameOf(__instance);
                if (itemName.Length == 0) return;
                Tag(__result.gameObject, itemName);
                foreach (HurtCollider hurt in
                    __result.GetComponentsInChildren<HurtCollider>(true))
                    Tag(hurt.gameObject, itemName);
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("ExplosionPostfix",
                    "[Game] explosion tag failed: " + ex.Message, 30f);
            }
        }

        /// <summary>
        /// Prefers the item's name and falls back to itemName when that is null, empty or
        /// whitespace; empty when no ItemAttributes with an item is found in the parents.
        /// </summary>
        private static string ItemNameOf(Component source)
        {
            ItemAttributes attributes = source.GetComponentInParent<ItemAttributes>();
            if (attributes == null || attributes.item == null) return string.Empty;
            return !string.IsNullOrWhiteSpace(attributes.item.name)
                ? attributes.item.name
                : attributes.item.itemName ?? string.Empty;
        }

        /// <summary>
        /// An existing tag is reused and overwritten, so the last item to fire or spawn through an
        /// object names it.
        /// </summary>
        private static void Tag(GameObject target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return;
            WeaponSourceTag tag = target.GetComponent<WeaponSourceTag>();
            if (tag == null) tag = target.AddComponent<WeaponSourceTag>();
            tag.ItemName = name;
        }
    }
}
