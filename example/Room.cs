using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plays the host's part, for the example and the tests alike: builds a small room and the
/// scanner as its prefab would hold it, sets the scene settings and the player body, calls Awake,
/// and runs frames as the game does.
/// </summary>
public sealed class Room : IDisposable
{
	// An eighth of a second a frame, so that timings add up exactly.
	public const float FrameTime = 0.125f;
	public const int WallLayer = 11;

	public readonly BDarScanner Scanner;
	public readonly FVRViveHand Hand = new FVRViveHand();
	public readonly Sosig LivingSosig;
	public readonly HealthPickUp Health;
	public readonly FVRFireArm Firearm;
	public readonly RW_Powerup Powerup;
	public readonly FVRPhysicalObject Item;
	public readonly FVRPhysicalObject HeldItem;
	private readonly GameObject _room;

	/// <summary>
	/// The scanner stands at (0, 1.2, 0) facing +X. Configure sets the prefab's fields before
	/// Awake.
	/// </summary>
	public Room(Action<BDarScanner> configure = null)
	{
		SM.PlayedSounds.Clear();
		GM.CurrentSceneSettings = new FVRSceneSettings();
		GM.CurrentPlayerBody = new FVRPlayerBody { PlayerIFF = 0 };
		GM.CurrentPlayerBody.PlayerEntities.Add(new AIEntity());

		// Walls round a 20 m square, on the layer that the scanner's wall mask takes.
		_room = new GameObject("Room");
		Place(Box("Wall", _room, WallLayer, new Vector3(0.2f, 3f, 20.2f)), new Vector3(10f, 1.5f, 0f));
		Place(Box("Wall", _room, WallLayer, new Vector3(0.2f, 3f, 20.2f)), new Vector3(-10f, 1.5f, 0f));
		Place(Box("Wall", _room, WallLayer, new Vector3(20.2f, 3f, 0.2f)), new Vector3(0f, 1.5f, 10f));
		Place(Box("Wall", _room, WallLayer, new Vector3(20.2f, 3f, 0.2f)), new Vector3(0f, 1.5f, -10f));

		LivingSosig = MakeSosig(new Vector3(6f, 0f, 2f));
		MakeSosig(new Vector3(4f, 0f, -4f)).BodyState = Sosig.SosigBodyState.Dead;
		Health = Target<HealthPickUp>("HealthPickUp", new Vector3(3f, 0.2f, 5f));
		Firearm = Target<FVRFireArm>("Firearm", new Vector3(7f, 1f, -2f));
		Powerup = Target<RW_Powerup>("Powerup", new Vector3(5f, 0.5f, 6f));
		Item = Target<FVRPhysicalObject>("Item", new Vector3(2f, 0.2f, -1f));
		HeldItem = Target<FVRPhysicalObject>("HeldItem", new Vector3(1f, 1f, 1f));
		HeldItem.IsHeld = true;

		// The scanner's prefab: its body, screen, texts, dot templates, antenna and sounds.
		GameObject body = Box("BDarScanner", null, 0, new Vector3(0.3f, 0.1f, 0.1f));
		Place(body, new Vector3(0f, 1.2f, 0f));
		Scanner = body.AddComponent<BDarScanner>();
		Scanner.IsHeld = true;
		Scanner.RadarScreenArea = (RectTransform)Part(body, "Screen", typeof(RectTransform)).transform;
		Scanner.RadarScreenArea.rect = new Rect { width = 0.28f, height = 0.22f };
		Scanner.PlayerDot = (RectTransform)Part(body, "PlayerDot", typeof(RectTransform), typeof(Image)).transform;
		Scanner.ZoomText = Part(body, "ZoomText", typeof(Text)).GetComponent<Text>();
		Scanner.BatteryText = Part(body, "BatteryText", typeof(Text)).GetComponent<Text>();
		Scanner.SosigDotPrefab = Part(body, "Sosig", typeof(Image));
		Scanner.PowerupDotPrefab = Part(body, "Powerup", typeof(Image));
		Scanner.HealthPickupDotPrefab = Part(body, "HealthPickUp", typeof(Image));
		Scanner.FirearmDotPrefab = Part(body, "Firearm", typeof(Image));
		Scanner.ItemDotPrefab = Part(body, "Item", typeof(Image));
		Scanner.WallDotPrefab = Part(body, "Wall", typeof(Image));
		Scanner.WallRaycastCount = 36;
		Scanner.WallScanningMask = 1 << WallLayer;
		// The antenna stands up at the front, on the wall layer: only the rule against the
		// scanner's own colliders keeps it off the screen.
		GameObject antenna = Box("Antenna", body, WallLayer, new Vector3(0.02f, 0.2f, 0.02f));
		Scanner.AnimatedComponent = antenna.transform;
		Scanner.RestLocalPos = new Vector3(0.1f, 0.1f, 0f);
		Scanner.DeployedLocalPos = new Vector3(0.1f, 0.15f, 0f);
		Scanner.DeployedLocalRot = new Vector3(0f, 0f, -30f);
		Scanner.PingSound = new AudioEvent();
		Scanner.ZoomSound = new AudioEvent();
		Scanner.FadeOutSound = new AudioEvent();

		configure?.Invoke(Scanner);
		Scanner.Awake();
	}

	/// <summary>
	/// One frame: the game's FVRUpdate, the engine's Update, then the hand's input while held.
	/// </summary>
	public void Frame(HandInput input = default(HandInput))
	{
		Time.frameCount++;
		Time.deltaTime = FrameTime;
		Scanner.FVRUpdate();
		Scanner.Update();
		if (Scanner.IsHeld)
		{
			Hand.Input = input;
			Scanner.UpdateInteraction(Hand);
		}
	}

	public void Frames(float seconds)
	{
		for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--)
		{
			Frame();
		}
	}

	/// <summary>
	/// Every dot that the screen shows, the player's own aside: its kind, its transform and its
	/// opacity.
	/// </summary>
	public List<(string Kind, Transform Dot, float Alpha)> Dots()
	{
		List<(string, Transform, float)> dots = new List<(string, Transform, float)>();
		Transform screen = Scanner.RadarScreenArea;
		for (int i = 0; i < screen.childCount; i++)
		{
			Transform dot = screen.GetChild(i);
			if (dot.gameObject.activeSelf && dot != Scanner.PlayerDot)
			{
				dots.Add((dot.gameObject.name, dot, dot.GetComponent<CanvasGroup>().alpha));
			}
		}
		return dots;
	}

	/// <summary>
	/// The sounds played so far, by the scanner's name for each.
	/// </summary>
	public List<string> Sounds()
	{
		return SM.PlayedSounds.ConvertAll(s => s == Scanner.PingSound ? "Ping" : s == Scanner.ZoomSound ? "Zoom" : s == Scanner.FadeOutSound ? "FadeOut" : "?");
	}

	public void Dispose()
	{
		UnityEngine.Object.Destroy(_room);
		UnityEngine.Object.Destroy(Scanner.gameObject);
	}

	private static GameObject Box(string name, GameObject parent, int layer, Vector3 size)
	{
		GameObject box = new GameObject(name, typeof(BoxCollider));
		box.layer = layer;
		box.GetComponent<BoxCollider>().size = size;
		if (parent != null)
		{
			box.transform.SetParent(parent.transform, false);
		}
		return box;
	}

	private static void Place(GameObject go, Vector3 position)
	{
		go.transform.position = position;
	}

	private static GameObject Part(GameObject body, string name, params Type[] components)
	{
		GameObject part = new GameObject(name, components);
		part.transform.SetParent(body.transform, false);
		return part;
	}

	private T Target<T>(string name, Vector3 position) where T : Component
	{
		GameObject target = Box(name, _room, 0, new Vector3(0.3f, 0.3f, 0.3f));
		Place(target, position);
		return target.AddComponent<T>();
	}

	// A Sosig of two links, each a collider: the head (its first link) above the torso.
	private Sosig MakeSosig(Vector3 feet)
	{
		Sosig sosig = new GameObject("Sosig").AddComponent<Sosig>();
		sosig.transform.SetParent(_room.transform, false);
		Place(sosig.gameObject, feet);
		foreach (float height in new[] { 1.7f, 1f })
		{
			GameObject link = Box("SosigLink", sosig.gameObject, 0, new Vector3(0.3f, 0.4f, 0.3f));
			link.transform.localPosition = new Vector3(0f, height, 0f);
			SosigLink sosigLink = link.AddComponent<SosigLink>();
			sosigLink.S = sosig;
			sosig.Links.Add(sosigLink);
		}
		return sosig;
	}
}
