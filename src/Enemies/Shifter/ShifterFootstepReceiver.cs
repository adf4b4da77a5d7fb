/*
 * Turns Light, Medium and Heavy footstep calls into a downward Materials impulse 0.1 m above this
 * object, with the AI host type, while Active is set.
 */
using System;
using UnityEngine;

namespace RallaNix.Enemies.Shifter;

public sealed class ShifterFootstepReceiver : MonoBehaviour
{
	/// <summary>
	/// Set on the first exception so every later footstep is skipped; the WarnOnce key logs the
	/// warning just once.
	/// </summary>
	private bool _failed;

	private readonly Materials.MaterialTrigger _materialTrigger = new Materials.MaterialTrigger();

	internal bool Active { get; set; } = true;

	public void FootstepLight()
	{
		Footstep(Materials.SoundType.Light);
	}

	public void FootstepMedium()
	{
		Footstep(Materials.SoundType.Medium);
	}

	public void FootstepHeavy()
	{
		Footstep(Materials.SoundType.Heavy);
	}

	private void Footstep(Materials.SoundType soundType)
	{
		if (!Active || _failed || Materials.Instance == null)
		{
			return;
		}
		try
		{
			Materials.Instance.Impulse(base.transform.position + Vector3.up * 0.1f, Vector3.down, soundType, true, true, _materialTrigger, Materials.HostType.AI);
		}
		catch (Exception ex)
		{
			ModLog.WarnOnce("shifter.footstep", "[Shifter] footstep failed: " + ex.Message);
			_failed = true;
		}
	}
}
