/*
 * Fires a self-moving energy shot. Launch creates the object, stores the shot parameters and
 * builds a glowing cube, a particle halo and a point light. Each frame, Update sphere-casts the
 * distance the bolt is about to travel. On a hit, it spawns an explosion just in front of the
 * contact point and reports to the callback whether a player was struck. Otherwise it moves
 * forward and expires after MaxSeconds. Finish stops all further updates and lets the halo's
 * particles fade out after the bolt itself is destroyed.
 */
using UnityEngine;

namespace RallaNix.Enemies.Shifter;

internal sealed class ShifterEnergyBolt : MonoBehaviour
{
	/// <summary>
	/// Radius of the sphere TryHit sweeps along the path.
	/// </summary>
	private const float Radius = 0.12f;

	/// <summary>
	/// Lifetime cap checked only on frames without a hit: a bolt at 20 m/s covers at most 80 m
	/// before Finish.
	/// </summary>
	private const float MaxSeconds = 4f;

	/// <summary>
	/// Sets the core scale and halo shape size in BuildVisual.
	/// </summary>
	private const float CoreLength = 0.55f;

	private const float CoreThickness = 0.07f;

	private Vector3 _direction;

	private float _speed;

	private int _damage;

	private float _explosionSize;

	private bool _knockback;

	/// <summary>
	/// Colliders under this transform are skipped by the sphere cast, so the bolt cannot hit
	/// whoever fired it.
	/// </summary>
	private Transform _ignoreRoot;

	private Enemy _owner;

	private System.Action<bool> _onHit;

	private float _age;

	/// <summary>
	/// Set by Finish. Object.Destroy only takes effect at the end of the frame, so this flag stops
	/// the bolt from moving or exploding again before it is gone.
	/// </summary>
	private bool _done;

	private ParticleSystem _halo;

	/// <summary>
	/// The direction is normalized once for both the facing and _direction, so speed alone sets the
	/// metres travelled per second.
	/// </summary>
	internal static ShifterEnergyBolt Launch(Vector3 origin, Vector3 direction, float speed, int damage, float explosionSize, bool knockback, Transform ignoreRoot, Enemy owner, System.Action<bool> onHit)
	{
		GameObject boltObject = new GameObject("Shifter Energy Bolt");
		boltObject.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction.normalized));
		ShifterEnergyBolt bolt = boltObject.AddComponent<ShifterEnergyBolt>();
		bolt._direction = direction.normalized;
		bolt._speed = speed;
		bolt._damage = damage;
		bolt._explosionSize = explosionSize;
		bolt._knockback = knockback;
		bolt._ignoreRoot = ignoreRoot;
		bolt._owner = owner;
		bolt._onHit = onHit;
		bolt.BuildVisual();
		return bolt;
	}

	private void BuildVisual()
	{
		Color color = ShifterEffects.EnergyColor;
		// The primitive's collider is destroyed so the bolt's own sphere cast and other physics
		// queries cannot hit its visual.
		GameObject core = GameObject.CreatePrimitive(PrimitiveType.Cube);
		Object.Destroy(core.GetComponent<Collider>());
		core.name = "Core";
		core.transform.SetParent(base.transform, false);
		core.transform.localScale = new Vector3(CoreThickness, CoreThickness, CoreLength);
		Renderer coreRenderer = core.GetComponent<Renderer>();
		// The core colour is pulled 60% toward white for a brighter centre; if no glow material
		// comes back, the primitive keeps its default material.
		Material glowMaterial = ShifterEffects.GlowMaterial(Color.Lerp(color, Color.white, 0.6f), 4f, coreRenderer.sharedMaterial);
		if (glowMaterial != null)
		{
			coreRenderer.material = glowMaterial;
		}
		coreRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		coreRenderer.receiveShadows = false;
		Material haloMaterial = ShifterEffects.SoftParticleMaterial();
		if (haloMaterial != null)
		{
			GameObject haloObject = new GameObject("Halo");
			haloObject.transform.SetParent(base.transform, false);
			_halo = haloObject.AddComponent<ParticleSystem>();
			// A freshly added ParticleSystem is stopped and cleared first, because Unity refuses
			// to change main.duration while the system is playing.
			_halo.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = _halo.main;
			main.loop = true;
			main.duration = 1f;
			main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
			main.startSpeed = 0f;
			main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.28f);
			main.startColor = new Color(color.r, color.g, color.b, 0.55f);
			// World space leaves emitted particles where they spawned, so they trail behind the
			// moving bolt. At 25 per metre, a bolt moving 0.6 m in a frame adds about 15 particles
			// on top of the 120 per second.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles = 300;
			main.playOnAwake = false;
			ParticleSystem.EmissionModule emission = _halo.emission;
			emission.rateOverTime = 120f;
			emission.rateOverDistance = 25f;
			ParticleSystem.ShapeModule shape = _halo.shape;
			shape.shapeType = ParticleSystemShapeType.Box;
			// The emitter box matches the core cube, so halo particles spawn along the visible
			// bolt.
			shape.scale = new Vector3(CoreThickness, CoreThickness, CoreLength);
			ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _halo.colorOverLifetime;
			colorOverLifetime.enabled = true;
			// Colour stays white (the tint comes from startColor) while alpha falls from 1 to 0,
			// fading each particle over its 0.08–0.16 s life.
			Gradient gradient = new Gradient();
			gradient.SetKeys(new GradientColorKey[2]
			{
				new GradientColorKey(Color.white, 0f),
				new GradientColorKey(Color.white, 1f)
			}, new GradientAlphaKey[2]
			{
				new GradientAlphaKey(1f, 0f),
				new GradientAlphaKey(0f, 1f)
			});
			colorOverLifetime.color = gradient;
			ParticleSystemRenderer haloRenderer = haloObject.GetComponent<ParticleSystemRenderer>();
			haloRenderer.material = haloMaterial;
			haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			haloRenderer.receiveShadows = false;
			_halo.Play();
		}
		GameObject lightObject = new GameObject("Light");
		lightObject.transform.SetParent(base.transform, false);
		Light boltLight = lightObject.AddComponent<Light>();
		boltLight.type = LightType.Point;
		boltLight.color = color;
		boltLight.range = 3f;
		boltLight.intensity = 2.5f;
		boltLight.shadows = LightShadows.None;
	}

	private void Update()
	{
		if (_done)
		{
			return;
		}
		float deltaTime = Time.deltaTime;
		_age += deltaTime;
		float step = _speed * deltaTime;
		Vector3 position = base.transform.position;
		// The cast covers the distance before the move is applied, so a fast bolt cannot skip past
		// a thin wall. For example, at 30 m/s and a 0.02 s frame, it checks 0.6 m ahead.
		if (TryHit(position, step, out var nearest))
		{
			// The explosion is placed 0.05 m back along the flight direction so it sits in front
			// of the struck surface, not inside it.
			Explode(nearest.point - _direction * 0.05f, IsPlayer(nearest.collider));
		}
		else
		{
			base.transform.position = position + _direction * step;
			if (_age >= MaxSeconds)
			{
				Finish();
			}
		}
	}

	/// <summary>
	/// A hit with distance 0 means the sphere already overlapped something at its start. Unity
	/// reports no usable contact point for that case, so the current position is used instead.
	/// </summary>
	private bool TryHit(Vector3 from, float step, out RaycastHit nearest)
	{
		if (!ShifterPhysics.SphereCast(from, Radius, _direction, step, ShifterPhysics.HitLayers, _ignoreRoot, staticOnly: false, skipStartOverlap: false, out nearest))
		{
			return false;
		}
		if (nearest.distance <= 0f)
		{
			nearest.point = from;
		}
		return true;
	}

	/// <summary>
	/// A collider counts as a player if it or any parent has either a PlayerAvatar or a
	/// PlayerController.
	/// </summary>
	private static bool IsPlayer(Collider c)
	{
		if (!(c.GetComponentInParent<PlayerAvatar>() != null))
		{
			return c.GetComponentInParent<PlayerController>() != null;
		}
		return true;
	}

	/// <summary>
	/// The explosion spawns before the callback runs. An exception from the callback is only
	/// logged, so Finish still removes the bolt.
	/// </summary>
	private void Explode(Vector3 position, bool hitPlayer)
	{
		ShifterEffects.SpawnShotExplosion(position, _explosionSize, _damage, _knockback, _owner);
		try
		{
			_onHit?.Invoke(hitPlayer);
		}
		catch (System.Exception ex)
		{
			ModLog.Warn("[Shifter] bolt hit callback failed: " + ex.Message);
		}
		Finish();
	}

	/// <summary>
	/// The halo is detached and given 0.5 s, with emission stopped but live particles kept, so the
	/// trail fades out instead of vanishing with the destroyed bolt.
	/// </summary>
	private void Finish()
	{
		_done = true;
		if (_halo != null)
		{
			_halo.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			_halo.transform.SetParent(null);
			Object.Destroy(_halo.gameObject, 0.5f);
		}
		Object.Destroy(base.gameObject);
	}
}
