/*
 * Static helpers for the Shifter's whip: they decide what a struck collider belongs to, whether a
 * loose object may be taken, keep a caught player tumbling, and launch players or objects with an
 * impulse plus a spin. Classify and TryGetHeldItem turn colliders and grabs into a player or a
 * PhysGrabObject, filtered by IsGrabbableObject and the alive/tumble checks. FlingPlayer and
 * ThrowObject both cancel any velocity opposing the launch before pushing, then share Spin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    internal static class ShifterWhipGame
    {
        internal static bool TryGetHeldItem(PlayerAvatar player, out PhysGrabObject item)
        {
            item = null;
            PhysGrabber physGrabber = player.physGrabber;
            // An item counts as held only while the grabber reports grabbed; the grabbed object
            // must still pass the grabbable filter.
            PhysGrabObject held = physGrabber != null && physGrabber.grabbed ? physGrabber.grabbedPhysGrabObject : null;
            if (held == null || !IsGrabbableObject(held)) return false;
            item = held;
            return true;
        }

        internal static bool IsGrabbableObject(PhysGrabObject obj)
        {
            // Players, enemies, bodies without a rigidbody, kinematic or inactive objects are
            // refused; an equippable item is refused only while equipped.
            if (obj == null || obj.isPlayer || obj.isEnemy || obj.rb == null || obj.rb.isKinematic || !obj.gameObject.activeInHierarchy) return false;
            ItemEquippable equippable = obj.GetComponent<ItemEquippable>();
            return equippable == null || !equippable.IsEquipped();
        }

        internal static int HitLayers => (int)SemiFunc.LayerMaskGetShouldHits();

        internal static void Classify(Collider c, out PlayerAvatar player, out PhysGrabObject obj)
        {
            player = null;
            obj = null;
            PhysGrabObject nearObject = c.GetComponentInParent<PhysGrabObject>();
            // The player lookup runs only when no PhysGrabObject was found or it is a player's; a
            // disabled, dead or tumble-less player then returns with both outputs null rather than
            // falling through to the object.
            PlayerAvatar found = nearObject == null || nearObject.isPlayer ? FindPlayer(c) : null;
            if (found != null)
            {
                if (!found.isDisabled && !found.deadSet && found.tumble != null) player = found;
                return;
            }
            if (nearObject != null && IsGrabbableObject(nearObject)) obj = nearObject;
        }

        /// <summary>
        /// Tries five player-related components in a fixed order; the first that yields an avatar
        /// wins.
        /// </summary>
        private static PlayerAvatar FindPlayer(Collider c)
        {
            PlayerController controller = c.GetComponentInParent<PlayerController>();
            if (controller != null && controller.playerAvatarScript != null) return controller.playerAvatarScript;
            PlayerTumble tumble = c.GetComponentInParent<PlayerTumble>();
            if (tumble != null && tumble.playerAvatar != null) return tumble.playerAvatar;
            PlayerAvatar avatar = c.GetComponentInParent<PlayerAvatar>();
            if (avatar != null) return avatar;
            PlayerAvatarCollision collision = c.GetComponentInParent<PlayerAvatarCollision>();
            if (collision != null && collision.PlayerAvatar != null) return collision.PlayerAvatar;
            PlayerTrigger trigger = c.GetComponentInParent<PlayerTrigger>();
            return trigger != null ? trigger.PlayerAvatar : null;
        }

        /// <summary>
        /// Both countdowns live in the caller via ref. The 1 s tumble override is renewed every
        /// 0.25 s, and TumbleSet is retried every 0.1 s only while the player is not tumbling; at
        /// dt 0.02 the override is renewed about every 13 ticks.
        /// </summary>
        internal static void KeepTumbling(PlayerAvatar player, ref float overrideTimer, ref float setTimer, float dt)
        {
            PlayerTumble tumble = player.tumble;
            overrideTimer -= dt;
            setTimer -= dt;
            if (overrideTimer <= 0f)
            {
                overrideTimer = 0.25f;
                tumble.TumbleOverrideTime(1f);
            }
            if (!tumble.isTumbling && setTimer <= 0f)
            {
                setTimer = 0.1f;
                tumble.TumbleSet(true, false, false);
            }
        }

        internal static bool PlayerHoldable(PlayerAvatar player) => player != null && !player.isDisabled && !player.deadSet && player.tumble != null && player.tumble.rb != null;

        internal static void FlingPlayer(PlayerAvatar player, Vector3 impulse, int impactDamage)
        {
            PlayerTumble tumble = player.tumble;
            Rigidbody rb = tumble.rb;
            Vector3 direction = impulse.normalized;
            // Removes only velocity against the launch: moving at -3 along it gives dot -3, so
            // 3×direction is added back; motion already along it is left unchanged.
            if (!rb.isKinematic) rb.linearVelocity -= direction * Mathf.Min(0f, Vector3.Dot(rb.linearVelocity, direction));
            if (impactDamage > 0) tumble.ImpactHurtSet(3f, impactDamage);
            tumble.OverrideDisableLookAtCamera(0.5f);
            tumble.TumbleForce(impulse);
            Spin(rb, direction);
        }

        internal static void ReleaseFromPlayers(PhysGrabObject obj)
        {
            int viewId = obj.photonView != null ? obj.photonView.ViewID : -1;
            // Iterates a copy, so the loop is unaffected if a release changes the grabbing list.
            foreach (PhysGrabber grabber in new List<PhysGrabber>(obj.playerGrabbing))
            {
                if (grabber == null) continue;
                if (SemiFunc.IsMultiplayer()) grabber.OverrideGrabRelease(viewId, 0.5f);
                else grabber.ReleaseObject(viewId, 0.5f);
            }
        }

        internal static void ThrowObject(PhysGrabObject obj, Vector3 direction, float force, float maxForce)
        {
            obj.ResetMass();
            obj.ResetIndestructible();
            Rigidbody rb = obj.rb;
            Vector3 shot = direction.normalized;
            // Impulse scales with mass, floored at 0.25 and capped: force 10 with mass 2 gives 20,
            // cut to a maxForce of 15; with mass 0.1 it gives 2.5.
            float impulse = Mathf.Min(force * Mathf.Max(0.25f, rb.mass), maxForce);
            rb.linearVelocity -= shot * Mathf.Min(0f, Vector3.Dot(rb.linearVelocity, shot));
            rb.AddForce(shot * impulse, ForceMode.Impulse);
            Spin(rb, shot);
        }

        private static void Spin(Rigidbody rb, Vector3 direction)
        {
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            // Spins about the horizontal axis across the launch at 8π rad/s (four turns a second);
            // a nearly vertical direction gives no axis, so no spin is set.
            if (side.sqrMagnitude > 0.0001f && !rb.isKinematic) rb.angularVelocity = side.normalized * (8f * Mathf.PI);
        }
    }
}
