/*
 * Waits out the delay given to Begin, then spawns a Shifter body explosion at this position with
 * the stored damage and owner and destroys itself; without Begin the timer is zero and it fires at
 * once.
 */
using RallaNix.Game;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    public sealed class ShifterBodyRemnant :  MonoBehaviour
    {
        private float _timer;
        private int _damage;
        private Enemy _owner;

        public void Begin(float seconds, int damage, Enemy owner)
        {
            _timer = Mathf.Max(0f, seconds);
            _damage = damage;
            _owner = owner;
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            ShifterSemibotVisual.SpawnBodyExplosion(transform.position, _damage, _owner);
            Destroy(gameObject);
        }
    }
}
