/*
 * Wraps Unity's non-allocating ray and sphere casts with one shared 32-entry buffer. It returns
 * the nearest hit that passes three filters: it is not under ignoreRoot, it is not a rigidbody
 * collider when staticOnly is set, and it is not a start overlap when skipStartOverlap is set.
 * Only the first 32 hits Unity returns are considered.
 */
using UnityEngine;

namespace RallaNix.Enemies.Shifter;

internal static class ShifterPhysics
{
	/// <summary>
	/// A static buffer shared by both casts; each call overwrites it, so hits must be read before
	/// the next cast.
	/// </summary>
	private static readonly RaycastHit[] Buffer = new RaycastHit[32];

	private static int? _solidLayers;

	/// <summary>
	/// In two's complement, -5 has every bit set except the bit worth 4, so the mask includes all
	/// layers except layer 2.
	/// </summary>
	public const int HitLayers = -5;

	/// <summary>
	/// Looked up once and cached: GetMask("Default") returns 1, the mask for layer 0.
	/// </summary>
	public static int SolidLayers
	{
		get
		{
			int valueOrDefault = _solidLayers.GetValueOrDefault();
			if (!_solidLayers.HasValue)
			{
				valueOrDefault = LayerMask.GetMask("Default");
				_solidLayers = valueOrDefault;
				return valueOrDefault;
			}
			return valueOrDefault;
		}
	}

	public static bool Raycast(Vector3 from, Vector3 dir, float length, int mask, Transform ignoreRoot, bool staticOnly, out RaycastHit nearest)
	{
		nearest = default(RaycastHit);
		// A zero or negative length returns no hit without casting, with nearest left at its
		// default.
		if (length <= 0f)
		{
			return false;
		}
		int hitCount = Physics.RaycastNonAlloc(from, dir, Buffer, length, mask, QueryTriggerInteraction.Ignore);
		return PickNearest(hitCount, ignoreRoot, staticOnly, skipStartOverlap: false, out nearest);
	}

	public static bool SphereCast(Vector3 from, float radius, Vector3 dir, float length, int mask, Transform ignoreRoot, bool staticOnly, bool skipStartOverlap, out RaycastHit nearest)
	{
		nearest = default(RaycastHit);
		if (length <= 0f)
		{
			return false;
		}
		int hitCount = Physics.SphereCastNonAlloc(from, radius, dir, Buffer, length, mask, QueryTriggerInteraction.Ignore);
		return PickNearest(hitCount, ignoreRoot, staticOnly, skipStartOverlap, out nearest);
	}

	/// <summary>
	/// The buffer is scanned linearly because Unity does not sort non-alloc results. The strict
	/// less-than keeps the first of equally distant hits. If nothing passes the filters, it returns
	/// false with nearest left at default.
	/// </summary>
	private static bool PickNearest(int count, Transform ignoreRoot, bool staticOnly, bool skipStartOverlap, out RaycastHit nearest)
	{
		nearest = default(RaycastHit);
		float nearestDistance = float.MaxValue;
		for (int i = 0; i < count; i++)
		{
			RaycastHit hit = Buffer[i];
			Collider collider = hit.collider;
			if (collider == null)
			{
				continue;
			}
			if (!(ignoreRoot != null) || !collider.transform.IsChildOf(ignoreRoot))
			{
				if (!staticOnly || !(collider.attachedRigidbody != null))
				{
					if ((!skipStartOverlap || !(hit.distance <= 0f)) && hit.distance < nearestDistance)
					{
						nearestDistance = hit.distance;
						nearest = hit;
					}
				}
			}
		}
		return nearestDistance < float.MaxValue;
	}
}
