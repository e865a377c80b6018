// Stands in for the game (FistVR): the base of its held objects, the hand's input, Sosigs and
// pickups, and the sound manager and hearing system, which record what they are asked.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
	public class FVRPhysicalObject : MonoBehaviour
	{
		// Set by the host while a hand holds the object.
		public bool IsHeld;

		public virtual void Awake()
		{
		}

		public virtual void UpdateInteraction(FVRViveHand hand)
		{
		}

		public virtual void FVRUpdate()
		{
		}

		public virtual void OnDestroy()
		{
		}
	}

	public class FVRFireArm : FVRPhysicalObject
	{
	}

	public class RW_Powerup : FVRPhysicalObject
	{
	}

	public class HealthPickUp : MonoBehaviour
	{
	}

	// What the hand's controller did this frame.
	public struct HandInput
	{
		public bool TriggerDown;
		public bool TouchpadDown;
		public bool AXButtonDown;
		public bool BYButtonDown;
	}

	public class FVRViveHand
	{
		public HandInput Input;
		public bool IsInStreamlinedMode;
	}

	public class Sosig : MonoBehaviour
	{
		public enum SosigBodyState
		{
			InControl,
			Dead
		}

		public SosigBodyState BodyState;
		// The first link is the head.
		public List<SosigLink> Links = new List<SosigLink>();
	}

	public class SosigLink : MonoBehaviour
	{
		public Sosig S;
	}

	public class AIEntity
	{
	}

	public class AudioEvent
	{
	}

	public enum FVRSoundEnvironment
	{
		None
	}

	// The sound manager: plays nothing here, and keeps each sound asked for, in order.
	public static class SM
	{
		public static readonly List<AudioEvent> PlayedSounds = new List<AudioEvent>();

		public static void PlayGenericSound(AudioEvent clipSet, Vector3 position)
		{
			PlayedSounds.Add(clipSet);
		}

		public static FVRSoundEnvironment GetSoundEnvironment(Vector3 position) => FVRSoundEnvironment.None;

		public static float GetSoundTravelDistanceMultByEnvironment(FVRSoundEnvironment environment) => 1f;
	}

	// The scene's hearing system, which keeps each sound it is told of.
	public class FVRSceneSettings
	{
		public readonly List<(float Loudness, float Range, Vector3 Position, int IFF, AIEntity Source)> PerceivedSounds = new List<(float, float, Vector3, int, AIEntity)>();

		public void OnPerceiveableSound(float loudness, float range, Vector3 position, int iff, AIEntity source)
		{
			PerceivedSounds.Add((loudness, range, position, iff, source));
		}
	}

	public class FVRPlayerBody
	{
		public int PlayerIFF;
		public List<AIEntity> PlayerEntities = new List<AIEntity>();

		public int GetPlayerIFF() => PlayerIFF;
	}

	// The game manager's view of the current scene and player.
	public static class GM
	{
		public static FVRSceneSettings CurrentSceneSettings;
		public static FVRPlayerBody CurrentPlayerBody;
	}
}
