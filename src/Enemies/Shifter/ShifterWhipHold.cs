/*
 * Drags a caught body toward Target each physics step on the master client or in singleplayer. The
 * caller fills Body with Player or Object, moves Target and may call IgnoreCollisionsWith; Clear
 * and OnDisable undo the collision ignores. Mass, drag, gravity and damage overrides last 0.1 s,
 * so they lapse shortly after ticks stop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    internal sealed class ShifterWhipHold : MonoBehaviour
    {
        private const float FlingStrength = 3f;

        /// <summary>
        /// Only pairs this component switched off are recorded, so restoring never re-enables a
        /// pair that was already ignored.
        /// </summary>
        private readonly List<System.ValueTuple<Collider, Collider>> _ignored = new List<System.ValueTuple<Collider, Collider>>();

        internal Rigidbody Body;
        internal PlayerAvatar Player;
        internal PhysGrabObject Object;
        internal Vector3 Target;
        internal float HoldForce = 12f;
        private Rigidbody _servoBody;
        private Vector3 _previousTarget;
        private Vector3 _targetVelocity;

        internal void Clear()
        {
            RestoreCollisions();
            Body = null;
            Player = null;
            Object = null;
            _servoBody = null;
        }

        internal void IgnoreCollisionsWith(Transform enemyRoot)
        {
            if (Body == null || enemyRoot == null) return;
            Collider[] bodyColliders = Body.GetComponentsInChildren<Collider>(true);
            Collider[] enemyColliders = enemyRoot.GetComponentsInChildren<Collider>(true);
            foreach (Collider a in bodyColliders)
            {
                foreach (Collider b in enemyColliders)
                {
                    if (a == null || b == null || a.isTrigger || b.isTrigger || Physics.GetIgnoreCollision(a, b)) continue;
                    Physics.IgnoreCollision(a, b, true);
                    _ignored.Add(new System.ValueTuple<Collider, Collider>(a, b));
                }
            }
        }

        private void RestoreCollisions()
        {
            foreach (System.ValueTuple<Collider, Collider> pair in _ignored)
            {
                Collider a = pair.Item1;
                Collider b = pair.Item2;
                if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
            }
            _ignored.Clear();
        }

        private void OnDisable() => RestoreCollisions();

        private void FixedUpdate()
        {
            if (Body == null || Body.isKinematic || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
            if (Player != null && Player.tumble != null)
            {
                PhysGrabObject tumbleObject = Player.tumble.physGrabObject;
                tumbleObject.OverrideMass(1f, 0.1f);
                tumbleObject.OverrideAngularDrag(2f, 0.1f);
                tumbleObject.OverrideDrag(1f, 0.1f);
                tumbleObject.OverrideZeroGravity(0.1f);
                Player.tumble.OverrideEnemyHurt(0.1f);
                Player.FallDamageResetSet(0.1f);
            }
            else if (Object != null)
            {
                Object.OverrideZeroGravity(0.1f);
                Object.OverrideMass(1f, 0.1f);
                Object.OverrideDrag(2f, 0.1f);
                Object.OverrideAngularDrag(2f, 0.1f);
                Object.OverrideIndestructible(0.1f);
                Object.OverrideGrabForceZero();
            }

            // Halves the grab strength while any player also grabs the held body, lowering its
            // speed cap.
            PhysGrabObject heldObject = Player != null && Player.tumble != null ? Player.tumble.physGrabObject : Object;
            float grabStrength = heldObject != null && heldObject.playerGrabbing.Count > 0 ? 0.5f : 1f;
            // A new Body restarts the target tracking, so its first measured target velocity is
            // zero instead of a jump from the old target.
            if (_servoBody != Body)
            {
                _servoBody = Body;
                _previousTarget = Target;
                _targetVelocity = Body.linearVelocity;
            }
            // With HoldForce 12 the cap is 36; while grabbed by a player it is max(1, 6) × 3 = 18.
            float maxSpeed = Mathf.Max(1f, HoldForce * grabStrength) * FlingStrength;
            Vector3 measuredVelocity = Vector3.ClampMagnitude((Target - _previousTarget) / dt, maxSpeed);
            _previousTarget = Target;
            // Target velocity is measured from Target's movement and smoothed with a 1/16 s time
            // constant.
            _targetVelocity = Vector3.Lerp(_targetVelocity, measuredVelocity, 1f - Mathf.Exp(-16f * dt));
            // Desired velocity follows the target's motion plus 12 × the position error, so a 0.5
            // m lag adds 6.
            Vector3 desiredVelocity = Vector3.ClampMagnitude(_targetVelocity + (Target - Body.position) * 12f, maxSpeed);
            float responsiveness = 1f - Mathf.Exp(-12f * dt);
            // Closes about 21% of the velocity gap at dt 0.02, and each step's change is capped at
            // 100 × dt (2 at dt 0.02).
            Body.AddForce(Vector3.ClampMagnitude((desiredVelocity - Body.linearVelocity) * responsiveness, 100f * dt), ForceMode.VelocityChange);
            // Damps spin by a fraction dt of the angular velocity each step.
            Body.AddTorque(-Body.angularVelocity * dt, ForceMode.Impulse);
        }
    }
}
