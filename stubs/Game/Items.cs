// Stand-in for the game's items: item data, attributes, battery, equippable, gun, grenade, slow projectile.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// The item asset; its name is the item's asset name (e.g. "Item Gun Handgun").
public class Item : ScriptableObject
{
    public string itemName = "";
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;

    // Host side: an item object at a point, named after the item: a physics body with a
    // PhysGrabObject and a switched-off "Hurt Collider" child (what a swing hits with). A name
    // holding "Battery" adds ItemBattery, "Gun" an ItemGun, "Grenade" a grenade with its explosion.
    public static ItemAttributes Create(string itemName, Vector3 position)
    {
        var go = new GameObject(itemName);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        var attributes = go.AddComponent<ItemAttributes>();
        attributes.item = ScriptableObject.CreateInstance<Item>();
        attributes.item.name = itemName;
        attributes.item.itemName = itemName;
        var hurt = NewHurtCollider(go.transform, "Hurt Collider", 0.5f);
        hurt.playerLogic = false;
        if (itemName.Contains("Battery")) go.AddComponent<ItemBattery>();
        if (itemName.Contains("Gun"))
        {
            var gun = go.AddComponent<ItemGun>();
            gun.hurtCollider = NewHurtCollider(go.transform, "Bullet Hurt Collider", 0.3f);
            gun.hurtCollider.enemyDamage = gun.bulletDamage;
            gun.hurtCollider.playerDamage = gun.bulletDamage;
        }
        if (itemName.Contains("Grenade"))
        {
            go.AddComponent<ItemGrenade>();
            go.AddComponent<ItemGrenadeExplosive>();
            go.AddComponent<ParticleScriptExplosion>();
        }
        return attributes;
    }

    internal static HurtCollider NewHurtCollider(Transform parent, string name, float radius)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var sphere = go.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = true;
        var hurt = go.AddComponent<HurtCollider>();
        hurt.enabled = false;
        return hurt;
    }
}

// Charge in percent (batteryLife 0..100).
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public bool isUnchargable;

    public void ChargeBattery(GameObject chargerObject, float chargeAmount)
    {
        if (isUnchargable) return;
        batteryLife = Mathf.Clamp(batteryLife + chargeAmount * Time.deltaTime, 0f, 100f);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;

    public bool IsEquipped() => isEquipped;
}

// Each shot moves hurtCollider to where the bullet ends and lets it hurt there briefly.
public class ItemGun : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public int bulletDamage = 25;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit)
    {
        GameLog.Write($"Gun '{name}' fires at {GameLog.Pos(_endPosition)}");
        if (hurtCollider == null || !_hit) return;
        hurtCollider.transform.position = _endPosition;
        hurtCollider.hasTimer = true;
        hurtCollider.timer = 0.1f;
        hurtCollider.enabled = true;
    }
}

public class ItemGrenade : MonoBehaviour
{
    public Sound soundTick = new Sound();
}

public class ItemGrenadeExplosive : MonoBehaviour { }

// A slow shot (the staffs): flies forward; its hurt colliders hurt what it passes.
public class SlowProjectile : MonoBehaviour
{
    public GameObject hurtCollider;
    public HurtCollider areaOfEffectHurtCollider;
    public GameObject spawnerObject;
    public float speed = 8f;
    public float lifetime = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpawner(GameObject spawnerObject)
    {
        this.spawnerObject = spawnerObject;
    }

    private void Update()
    {
        transform.position += transform.forward * (speed * Time.deltaTime);
        lifetime -= Time.deltaTime;
        if (lifetime > 0f) return;
        if (areaOfEffectHurtCollider != null)
        {
            areaOfEffectHurtCollider.transform.SetParent(null, true);
            areaOfEffectHurtCollider.hasTimer = true;
            areaOfEffectHurtCollider.enabled = true;
            Destroy(areaOfEffectHurtCollider.gameObject, 1f);
        }
        Destroy(gameObject);
    }
}
