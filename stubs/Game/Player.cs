// Stand-in for the game's player classes: avatar, health, tumble, grabber reference, vision target, voice chat, arms.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// PlayerAvatar.Create builds a whole player on one object: a 1.8 m by 0.4 m capsule, a 2 kg
/// rigidbody, a PhotonView and a PhysGrabObject marked as player. It adds health, tumble and
/// grabber wired back to the avatar, plus a vision target 1.5 m up. It creates a GameDirector if
/// none exists, adds the avatar to PlayerList and makes the first one instance, which isLocal
/// compares against. PlayerHealth.Hurt ignores non-positive damage and dead players, clamps health
/// at 0, and on reaching 0 marks the avatar dead and disabled. PlayerTumble counts its timers down
/// each frame. Starting a tumble with no time left sets 1 s, and TumbleOverrideTime only lengthens
/// it. While an impact hurt is armed, the first collision at 3 m/s or more hurts once and disarms
/// it. PlayerMaterial sets only the albedo colour and returns early on an out-of-range index.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    internal const float Radius = 0.4f;
    internal const float Height = 1.8f;

    public static PlayerAvatar instance;
    public string playerName = "";
    public bool isDisabled;
    public bool deadSet;
    public bool isCrouching;
    public bool isCrawling;
    public bool isLocal => this == instance;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerVoiceChat voiceChat;
    public PhotonView photonView;
    public Rigidbody rb;
    public Vector3 rbVelocityRaw;
    public Vector3 LastNavmeshPosition;
    public float fallDamageResetTimer;

    // Host side: a player with a name at a point, with health, a physics body, a tumble, a grabber
    // and a vision target 1.5 m up, on the "Player" layer; registered in GameDirector.instance.PlayerList. The first one
    // made is PlayerAvatar.instance (the local player).
    public static PlayerAvatar Create(string name, Vector3 position)
    {
        var go = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = position;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = Height;
        capsule.radius = Radius;
        capsule.center = Vector3.up * (Height * 0.5f);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 2f;
        var view = go.AddComponent<PhotonView>();
        var grab = go.AddComponent<PhysGrabObject>();
        grab.isPlayer = true;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.rb = rb;
        avatar.photonView = view;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.tumble = go.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        avatar.tumble.rb = rb;
        avatar.tumble.physGrabObject = grab;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        var eye = new GameObject("Vision Target");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = Vector3.up * 1.5f;
        avatar.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = eye.transform;
        avatar.LastNavmeshPosition = position;
        if (GameDirector.instance == null) new GameObject("Game Director").AddComponent<GameDirector>();
        GameDirector.instance.PlayerList.Add(avatar);
        if (instance == null) instance = avatar;
        return avatar;
    }

    private void Update()
    {
        if (rb != null) rbVelocityRaw = rb.linearVelocity;
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.deltaTime;
        if (UnityEngine.AI.NavMesh.SamplePosition(transform.position, out var hit, 1f, UnityEngine.AI.NavMesh.AllAreas))
            LastNavmeshPosition = hit.position;
    }

    public void FallDamageResetSet(float time) => fallDamageResetTimer = time;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    private PlayerAvatar _avatar;

    private PlayerAvatar Avatar => _avatar != null ? _avatar : (_avatar = GetComponent<PlayerAvatar>());

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool _hurtByPlayer = false)
    {
        if (damage <= 0 || Avatar == null || Avatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        GameLog.Write($"Player '{Avatar.playerName}' took {damage} damage (health {health})");
        if (health > 0) return;
        Avatar.deadSet = true;
        Avatar.isDisabled = true;
        GameLog.Write($"Player '{Avatar.playerName}' died");
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool _hurtOthers = false)
        => Hurt(damage, savingGrace, enemyIndex);
}

// Tumbling: the player falls over for a while and can be pushed.
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleTimer;
    public float enemyHurtDisableTimer;
    public float impactHurtTimer;
    public int impactHurtDamage;
    public float lookAtCameraDisableTimer;

    private string PlayerName => playerAvatar != null ? playerAvatar.playerName : name;

    private void Update()
    {
        float dt = Time.deltaTime;
        enemyHurtDisableTimer -= dt;
        impactHurtTimer -= dt;
        lookAtCameraDisableTimer -= dt;
        if (!isTumbling) return;
        tumbleTimer -= dt;
        if (tumbleTimer > 0f) return;
        isTumbling = false;
        GameLog.Write($"Player '{PlayerName}' stands up");
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput, false);

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _force)
    {
        if (_isTumbling == isTumbling) return;
        isTumbling = _isTumbling;
        if (isTumbling && tumbleTimer <= 0f) tumbleTimer = 1f;
        GameLog.Write($"Player '{PlayerName}' {(isTumbling ? "tumbles" : "stands up")}");
    }

    public void TumbleOverrideTime(float time)
    {
        tumbleTimer = Mathf.Max(tumbleTimer, time);
        if (!isTumbling) TumbleSet(true, false, true);
    }

    public void TumbleForce(Vector3 force)
    {
        if (rb == null || rb.isKinematic) return;
        rb.AddForce(force, ForceMode.Impulse);
        GameLog.Write($"Player '{PlayerName}' knocked back {GameLog.Pos(force)}");
    }

    public void OverrideEnemyHurt(float time) => enemyHurtDisableTimer = Mathf.Max(enemyHurtDisableTimer, time);

    public void ImpactHurtSet(float time, int damage)
    {
        impactHurtTimer = time;
        impactHurtDamage = damage;
    }

    public void OverrideDisableLookAtCamera(float time) => lookAtCameraDisableTimer = time;

    // While an impact hurt is set, the first hard knock (3 m/s or more) hurts the player by its damage.
    private void OnCollisionEnter(Collision collision)
    {
        if (impactHurtTimer <= 0f || impactHurtDamage <= 0 || collision.relativeVelocity.magnitude < 3f) return;
        impactHurtTimer = 0f;
        GameLog.Write($"Player '{PlayerName}' strikes {collision.collider.name}");
        playerAvatar?.playerHealth.Hurt(impactHurtDamage, true);
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerController : MonoBehaviour
{
    public PlayerAvatar playerAvatarScript;
}

public class PlayerAvatarCollision : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

public class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

// The "Voice" prefab: TTSprefab is the object with TTSVoice the game instantiates per speaker.
public class PlayerVoiceChat : MonoBehaviour
{
    public GameObject TTSprefab;
    public AudioSource ttsAudioSource;
    public AudioMixerGroup mixerTTSSound;
}

// Gives a player part's renderer the player's colour (MetaManager.colors).
public class PlayerMaterial : MonoBehaviour
{
    public int colorIndex = -1;
    private Renderer _renderer;

    public void Setup() => _renderer = GetComponent<Renderer>();

    public void ColorSet(int albedoId, int emissionId, int fresnelId, int index)
    {
        colorIndex = index;
        if (_renderer == null || MetaManager.instance == null || index < 0 || index >= MetaManager.instance.colors.Count) return;
        _renderer.material.SetColor(albedoId, MetaManager.instance.colors[index].color);
    }
}

// A spring that turns a rotation toward its target (SemiFunc.SpringQuaternionGet).
public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;
    public Quaternion lastRotation = Quaternion.identity;
    public bool setup;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Vector3 basePose;
    public Vector3 mapPose;
    public AnimationCurve poseCurve;
    public float poseSpeed = 2f;
    public Transform grabberClawParent;
    public Transform grabberTransform;
    public Transform grabberTransformTarget;
    public SpringQuaternion grabberClawSpring = new SpringQuaternion();
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose;
    public SpringQuaternion poseSpring = new SpringQuaternion();
}

public class MapToolController : MonoBehaviour
{
    public Transform VisualTransform;
    public Transform HideTransform;
    public MeshRenderer DisplayMesh;
    public Material DisplayMaterialClient;
    public float IntroSpeed = 2f;
    public AnimationCurve IntroCurve;
    public float OutroSpeed = 2f;
    public AnimationCurve OutroCurve;
    public Sound SoundStart = new Sound();
    public Sound SoundStop = new Sound();
    public Sound SoundLoop = new Sound();
    public SpringQuaternion mainSpring = new SpringQuaternion();
    public Transform mainSpringTransform;
    public Transform mainSpringTransformTarget;
    public SpringQuaternion displaySpring = new SpringQuaternion();
    public Transform displaySpringTransform;
    public Transform displaySpringTransformTarget;
}

// A tentacle that can wrap the local player's screen.
public class SemiTentacle : MonoBehaviour
{
    public Material material;
    public Color wrapColor;
    public Color shadowColor;
    public Color cameraWrapLightColor;
    public float cameraWrapLightIntensity;
    public bool wrapPrewarmValuables = true;
    public float cameraWrapTimer;

    public void PlayerCameraWrapOverride(PlayerAvatar player, float time) => cameraWrapTimer = time;
}

public class SemiTentacleCameraWrap : MonoBehaviour
{
    public static SemiTentacleCameraWrap instance;
    public Color vignetteColor;

    private void Awake() => instance = this;
}
