using System;
using FistVR;
using UnityEngine;
using Xunit;

// The engine, the game and the room are shared statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the scanner in the example's room as the host does. The scanner stands at
/// (0, 1.2, 0) facing +X, on a screen 0.28 wide and 0.22 high.
/// </summary>
public class ScannerTests
{
	private static readonly HandInput Trigger = new HandInput { TriggerDown = true };

	// Where the scanner facing +X puts a point: its offset toward -Z is across, +X is ahead.
	private static Vector3 OnScreen(Vector3 world, float range)
	{
		return new Vector3(-world.z / range * 0.14f, world.x / range * 0.22f, -0.0001f);
	}

	private static bool Near(Vector3 a, Vector3 b)
	{
		return Vector3.Distance(a, b) < 1e-5f;
	}

	private static bool Shows(Room room, string kind, Vector3 expected)
	{
		return room.Dots().Exists(d => d.Kind == kind && Near(d.Dot.localPosition, expected));
	}

	[Fact]
	public void TriggerPingShowsWallsAndTargets()
	{
		using Room room = new Room();
		room.Frame(Trigger);

		var dots = room.Dots();
		// The wall ahead at 9.9 m, past the antenna that stands in front of the ray.
		var ahead = dots.Find(d => d.Kind == "Wall" && Near(d.Dot.localPosition, OnScreen(new Vector3(9.9f, 0f, 0f), 50f)));
		Assert.NotNull(ahead.Dot);
		// The wall to the right runs ahead, so its dot is turned to lie along the screen's y.
		var right = dots.Find(d => d.Kind == "Wall" && Near(d.Dot.localPosition, OnScreen(new Vector3(0f, 0f, -9.9f), 50f)));
		Assert.Equal(1f, Math.Abs((right.Dot.localRotation * new Vector3(1f, 0f, 0f)).y), 3);
		Assert.All(dots, d => Assert.Equal(1f, d.Alpha));

		// One blip each for the living Sosig's head, the pickup and the loose items; none for
		// the dead Sosig, the held item or the scanner.
		Assert.Equal(5, dots.FindAll(d => d.Kind != "Wall").Count);
		Assert.True(Shows(room, "Sosig", OnScreen(room.LivingSosig.Links[0].transform.position, 50f)));
		Assert.True(Shows(room, "HealthPickUp", OnScreen(room.Health.transform.position, 50f)));
		Assert.True(Shows(room, "Firearm", OnScreen(room.Firearm.transform.position, 50f)));
		Assert.True(Shows(room, "Powerup", OnScreen(room.Powerup.transform.position, 50f)));
		Assert.True(Shows(room, "Item", OnScreen(room.Item.transform.position, 50f)));
		Assert.Equal(new[] { "Ping" }, room.Sounds());
	}
}
