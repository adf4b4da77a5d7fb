using RallaNix.Template.Logic;
using UnityEngine;

namespace RallaNix.Enemies.Beyblade
{
    /// <summary>
    /// A pluggable battle rule that runs on top of <see cref="BeybladeEnemyBehaviour"/>.
    /// Several abilities can be active at once. Abilities react through small virtual hooks and reach the spinner
    /// via <see cref="Owner"/>.
    /// </summary>
    public abstract class BeybladeAbility : MonoBehaviour
    {
        /// <summary>The Beyblade behaviour this ability is bound to; null before <see cref="Bind"/> runs.</summary>
        protected BeybladeEnemyBehaviour Owner { get; private set; }

        /// <summary>True while <see cref="Owner"/> is set.</summary>
        protected bool IsBound => Owner != null;

        /// <summary>
        /// Abilities are MonoBehaviours whose hooks default to empty, so a subclass overrides only
        /// what it needs.
        /// </summary>
        internal void Bind(BeybladeEnemyBehaviour owner)
        {
            // Owner is set before OnBind, so an override can use it. Each call to Bind replaces
            // Owner and runs OnBind again.
            Owner = owner;
            OnBind();
        }

        /// <summary>Called once, right after the behaviour binds this ability (optional override).</summary>
        protected virtual void OnBind() { }

        /// <summary>Per-tick hook.</summary>
        public virtual void OnTick(float dt) { }

        /// <summary>The spinner acquired a target.</summary>
        public virtual void OnEngage(ITarget target) { }

        /// <summary>The spinner lost its target; <paramref name="reason"/> tells why.</summary>
        public virtual void OnDisengage(string reason) { }

        /// <summary>The spinner began a charge in <paramref name="direction"/>.</summary>
        public virtual void OnChargeStart(Vec3 direction) { }

        /// <summary>The spinner's charge ended.</summary>
        public virtual void OnChargeEnd() { }

        /// <summary>The spinner was stunned.</summary>
        public virtual void OnStunned() { }

        /// <summary>The spinner recovered from its stun.</summary>
        public virtual void OnRecovered() { }

        /// <summary>The spinner hit a wall; <paramref name="level"/> is the impact level.</summary>
        public virtual void OnWallImpact(int level) { }

        /// <summary>The spinner was defeated at <paramref name="position"/>.</summary>
        public virtual void OnDefeated(Vector3 position) { }

        /// <summary>The spinner respawned.</summary>
        public virtual void OnRespawned() { }
    }
}
