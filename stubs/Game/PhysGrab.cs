// Stand-in for the game's grabbable physics objects: PhysGrabObject, PhysGrabber and the impact detector.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Mass, drag, angular-drag and zero-gravity overrides set the rigidbody along with a timer; Update
/// restores the first saved mass, damping of 0 and 0.05, or gravity when that timer runs out.
/// PhysGrabber.GrabStart, unless a disable timer is running, releases any held object and registers
/// with the new one, which tells an EnemyRigidbody about the grab; release clears that once no
/// grabber remains. The impact detector turns a collision into a speed (impulse over mass, else
/// relative velocity) and grades it against the thresholds with a 0.2 s cooldown. It fires the
/// matching event and, for a stunned enemy, the matching EnemyHealth impact.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public bool isPlayer;
    public bool isEnemy;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool lightBreakImpulse;
    public bool mediumBreakImpulse;
    public bool heavyBreakImpulse;
    public float grabDisableTimer;
    public float indestructibleTimer;
    public Vector3 centerPoint;
    private float _massOriginal = -1f, _massTimer, _dragTimer, _angularDragTimer, _zeroGravityTimer;

    private void Awake()
    {
        playerGrabbing = new List<PhysGrabber>();
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
        centerPoint = transform.position;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        centerPoint = transform.position;
        grabDisableTimer -= dt;
        indestructibleTimer -= dt;
        if (rb == null) return;
        if (_massTimer > 0f && (_massTimer -= dt) <= 0f) ResetMass();
        if (_dragTimer > 0f && (_dragTimer -= dt) <= 0f) rb.linearDamping = 0f;
        if (_angularDragTimer > 0f && (_angularDragTimer -= dt) <= 0f) rb.angularDamping = 0.05f;
        if (_zeroGravityTimer > 0f && (_zeroGravityTimer -= dt) <= 0f) rb.useGravity = true;
    }

    // Called by PhysGrabber.GrabStart; an enemy body reports the grab.
    internal void GrabbedBy(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        var body = GetComponent<EnemyRigidbody>();
        if (body != null) body.GrabbedBy(grabber.playerAvatar);
    }

    internal void Released(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        var body = GetComponent<EnemyRigidbody>();
        if (body != null && playerGrabbing.Count == 0) body.grabbed = false;
    }

    public void OverrideGrabDisable(float time) => grabDisableTimer = Mathf.Max(grabDisableTimer, time);

    public void OverrideMass(float mass, float time = 0.1f)
    {
        if (rb == null) return;
        if (_massOriginal < 0f) _massOriginal = rb.mass;
        rb.mass = mass;
        _massTimer = time;
    }

    public void ResetMass()
    {
        if (rb != null && _massOriginal >= 0f) rb.mass = _massOriginal;
        _massOriginal = -1f;
        _massTimer = 0f;
    }

    public void OverrideDrag(float drag, float time = 0.1f)
    {
        if (rb != null) rb.linearDamping = drag;
        _dragTimer = time;
    }

    public void OverrideAngularDrag(float drag, float time = 0.1f)
    {
        if (rb != null) rb.angularDamping = drag;
        _angularDragTimer = time;
    }

    public void OverrideZeroGravity(float time = 0.1f)
    {
        if (rb != null) rb.useGravity = false;
        _zeroGravityTimer = time;
    }

    public void OverrideIndestructible(float time = 0.1f) => indestructibleTimer = Mathf.Max(indestructibleTimer, time);

    public void ResetIndestructible() => indestructibleTimer = 0f;

    public void OverrideGrabForceZero() { }
}

// A player's grab beam.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDisableTimer;

    private void Update() { if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime; }

    // Host side: this player grabs the object (an enemy body fires EnemyRigidbody.onGrabbed).
    public void GrabStart(PhysGrabObject obj)
    {
        if (obj == null || grabDisableTimer > 0f || obj.grabDisableTimer > 0f) return;
        if (grabbedPhysGrabObject != null) ReleaseObject(-1, 0f);
        grabbed = true;
        grabbedPhysGrabObject = obj;
        obj.GrabbedBy(this);
    }

    public void ReleaseObject(int _viewID, float _disableTimer = 0.1f)
    {
        var obj = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabDisableTimer = _disableTimer;
        if (obj != null) obj.Released(this);
    }

    public void OverrideGrabRelease(int _viewID, float _disableTimer = 0.1f) => ReleaseObject(_viewID, _disableTimer);
}

// Sorts collisions of its object by strength into light, medium and heavy breaks; an enemy body's
// breaks become EnemyHealth.Light/Medium/HeavyImpact.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float impactLightSpeed = 2f;
    public float impactMediumSpeed = 5f;
    public float impactHeavySpeed = 9f;
    public UnityEvent onBreakLight = new UnityEvent();
    public UnityEvent onBreakMedium = new UnityEvent();
    public UnityEvent onBreakHeavy = new UnityEvent();
    public bool destroyed;
    private float _cooldown;

    private void Awake()
    {
        onBreakLight = new UnityEvent();
        onBreakMedium = new UnityEvent();
        onBreakHeavy = new UnityEvent();
    }

    private void Update() { if (_cooldown > 0f) _cooldown -= Time.deltaTime; }

    private void OnCollisionEnter(Collision collision) => OnCollisionStay(collision);

    // The speed into the contact (along its normal) decides the break; without contact points the
    // relative velocity does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        if (collision == null) return;
        var rb = GetComponent<Rigidbody>();
        bool contact = collision.contactCount > 0 && rb != null && rb.mass > 0f;
        Impact(contact ? collision.impulse.magnitude / rb.mass : collision.relativeVelocity.magnitude);
    }

    // Host side: the object strikes something at this speed (m/s: light from 2, medium from 5,
    // heavy from 9); runs through OnCollisionStay as a real collision does.
    public void ImpactAtSpeed(float speed) => OnCollisionStay(new Collision { relativeVelocity = Vector3.forward * speed });

    private void Impact(float speed)
    {
        if (speed < impactLightSpeed || _cooldown > 0f) return;
        _cooldown = 0.2f;
        var body = GetComponent<EnemyRigidbody>();
        string level = speed >= impactHeavySpeed ? "Heavy" : speed >= impactMediumSpeed ? "Medium" : "Light";
        if (body != null && body.enemy != null) GameLog.Write($"{level} impact on enemy '{body.enemy.DisplayName}' ({speed:F1} m/s)");
        // An enemy's impacts hurt it only while it is stunned.
        var health = body != null && body.enemy != null && body.enemy.IsStunned() ? body.enemy.Health : null;
        if (level == "Heavy")
        {
            onBreakHeavy.Invoke();
            if (health != null) health.HeavyImpact();
        }
        else if (level == "Medium")
        {
            onBreakMedium.Invoke();
            if (health != null) health.MediumImpact();
        }
        else
        {
            onBreakLight.Invoke();
            if (health != null) health.LightImpact();
        }
    }

    // Breaks the object for good; an enemy's body breaking deals the enemy its remaining health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true)
    {
        if (destroyed) return;
        GameLog.Write($"Object '{name}' destroyed");
        var body = GetComponent<EnemyRigidbody>();
        if (body != null && body.enemy != null && body.enemy.HasHealth)
        {
            body.enemy.Health.Hurt(body.enemy.Health.healthCurrent, Vector3.zero);
            return;
        }
        destroyed = true;
        Destroy(gameObject);
    }
}
