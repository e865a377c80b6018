using System;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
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
	private static readonly HandInput Touchpad = new HandInput { TouchpadDown = true };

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

	private static Vector3 SosigHead(Room room)
	{
		return room.LivingSosig.Links[0].transform.position;
	}

	[Fact]
	public void AwakeSetsUpTheScreen()
	{
		using Room room = new Room();
		BDarScanner scanner = room.Scanner;
		Transform screen = scanner.RadarScreenArea;

		Assert.Equal(scanner.WallRaycastCount + 1, screen.childCount);
		Assert.Empty(room.Dots());
		Assert.Same(screen, scanner.PlayerDot.parent);
		Assert.True(Near(new Vector3(0f, 0.015f, -0.0005f), scanner.PlayerDot.localPosition));
		Assert.True(scanner.PlayerDot.gameObject.activeSelf);
		GameObject[] templates = { scanner.SosigDotPrefab, scanner.PowerupDotPrefab, scanner.HealthPickupDotPrefab, scanner.FirearmDotPrefab, scanner.ItemDotPrefab, scanner.WallDotPrefab };
		Assert.All(templates, t => Assert.False(t.activeSelf));
		Assert.Equal("50m", scanner.ZoomText.text);
		Assert.Equal("100%", scanner.BatteryText.text);
		Assert.True(Near(scanner.RestLocalPos, scanner.AnimatedComponent.localPosition));

		// Blips made by a ping come after the player's dot, which the next frame puts last again.
		room.Frame(Trigger);
		room.Frame();
		Assert.Same(scanner.PlayerDot, screen.GetChild(screen.childCount - 1));
	}

	[Fact]
	public void TriggerPingShowsWallsAndTargets()
	{
		using Room room = new Room();
		room.Frame(Trigger);

		var dots = room.Dots();
		// The wall ahead at 9.9 m, past the antenna that stands in front of the ray.
		Assert.True(Shows(room, "Wall", OnScreen(new Vector3(9.9f, 0f, 0f), 50f)));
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

	[Fact]
	public void BlipsFadeFollowTheScannerAndTargetsThenHide()
	{
		using (Room room = new Room())
		{
			room.Frame(Trigger);
			room.Frames(1f);
			Assert.All(room.Dots(), d => Assert.Equal(d.Kind == "Wall" ? 0.8125f : 0.75f, d.Alpha, 4));

			// Turned to face +Z, the scanner sees the moved Sosig's head at (6, 4) ahead and right.
			room.Scanner.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
			room.LivingSosig.transform.position = new Vector3(6f, 0f, 4f);
			room.Frame();
			Assert.True(Shows(room, "Sosig", new Vector3(6f / 50f * 0.14f, 4f / 50f * 0.22f, -0.0001f)));

			room.Frames(3f);
			Assert.NotEmpty(room.Dots());
			Assert.All(room.Dots(), d => Assert.Equal(("Wall", 0.25f), (d.Kind, d.Alpha)));
			Assert.Equal(new[] { "Ping", "FadeOut" }, room.Sounds());
		}
		using (Room room = new Room(s => s.EnablePassiveWalls = false))
		{
			room.Frame(Trigger);
			room.Frames(1f);
			Assert.All(room.Dots(), d => Assert.Equal(0.75f, d.Alpha, 4));
			room.Frames(3f);
			Assert.Empty(room.Dots());
		}
	}

	[Fact]
	public void TouchpadZoomsAndPlacesBlipsAgain()
	{
		using Room room = new Room();
		room.Frame(Trigger);
		room.Frame(Touchpad);

		Assert.Equal("30m", room.Scanner.ZoomText.text);
		Assert.True(Shows(room, "Sosig", OnScreen(SosigHead(room), 30f)));
		Assert.Equal(new[] { "Ping", "Zoom" }, room.Sounds());

		// Once the ping has faded, a zoom leaves its blips hidden.
		room.Frames(room.Scanner.FadeDuration);
		room.Frame(Touchpad);
		Assert.All(room.Dots(), d => Assert.Equal("Wall", d.Kind));
	}

	[Fact]
	public void ContinuousScanningTracksTargetsEveryFrame()
	{
		using Room room = new Room(s => s.ContinuousScanning = true);
		room.Frame();
		Assert.True(Shows(room, "Item", OnScreen(room.Item.transform.position, 50f)));
		Assert.All(room.Dots(), d => Assert.Equal(1f, d.Alpha));

		// The loose item goes, the held one is let go: the blips follow on the next frame.
		UnityEngine.Object.Destroy(room.Item.gameObject);
		room.HeldItem.IsHeld = false;
		room.Frame();
		Assert.Single(room.Dots(), d => d.Kind == "Item");
		Assert.True(Shows(room, "Item", OnScreen(room.HeldItem.transform.position, 50f)));
	}

	[Fact]
	public void IdleWallsAreScannedAtPassiveAlphaWithinTheirRange()
	{
		using (Room room = new Room())
		{
			room.Frames(0.875f);
			Assert.Empty(room.Dots());
			room.Frame();
			// Within 10 m only the rays straight ahead and to each side reach a wall.
			Assert.Equal(3, room.Dots().Count);
			Assert.All(room.Dots(), d => Assert.Equal(0.25f, d.Alpha));
			Assert.True(Shows(room, "Wall", OnScreen(new Vector3(9.9f, 0f, 0f), 10f)));
		}
		using (Room room = new Room(s => s.PassiveWallsUseZoomRange = true))
		{
			room.Frames(1f);
			Assert.True(Shows(room, "Wall", OnScreen(new Vector3(9.9f, 0f, 0f), 50f)));
		}
	}

	[Fact]
	public void BatteryPaysForPingsAndRefills()
	{
		using Room room = new Room(s => s.UsesBattery = true);
		room.Frame(Trigger);
		Assert.Equal("75%", room.Scanner.BatteryText.text);
		room.Frames(1f);
		Assert.Equal("80%", room.Scanner.BatteryText.text);
	}

	[Fact]
	public void AntennaDeploysHoldsAndReturns()
	{
		using Room room = new Room(s =>
		{
			s.PositionSpeed = 0.2f;
			s.RotationSpeed = 120f;
		});
		Transform antenna = room.Scanner.AnimatedComponent;
		Vector3 up = new Vector3(0f, 1f, 0f);

		// An eighth of a second covers half the 0.05 m and 30 degrees.
		room.Frame(Trigger);
		room.Frame();
		Assert.True(Near(new Vector3(0.1f, 0.125f, 0f), antenna.localPosition));
		Assert.True(Near(Quaternion.Euler(0f, 0f, -15f) * up, antenna.localRotation * up));

		// Held until FadeDuration has passed since the ping, then back to rest.
		room.Frames(3.75f);
		Assert.True(Near(room.Scanner.DeployedLocalPos, antenna.localPosition));
		Assert.True(Near(Quaternion.Euler(0f, 0f, -30f) * up, antenna.localRotation * up));
		room.Frames(0.25f);
		Assert.True(Near(room.Scanner.RestLocalPos, antenna.localPosition));
		Assert.True(Near(up, antenna.localRotation * up));
	}

	[Fact]
	public void PingAlertsTheSosigsHearing()
	{
		using Room room = new Room(s => s.AlertLoudness = 20f);
		GM.CurrentPlayerBody.PlayerIFF = 3;
		room.Frame(Trigger);

		// The scan range of 50 outreaches the loudness of 20.
		var sound = Assert.Single(GM.CurrentSceneSettings.PerceivedSounds);
		Assert.Equal((20f, 50f, 3, GM.CurrentPlayerBody.PlayerEntities[0]), (sound.Loudness, sound.Range, sound.IFF, sound.Source));
		Assert.True(Near(room.Scanner.transform.position, sound.Position));
	}

	[Fact]
	public void DestroyingTheScannerDestroysItsDots()
	{
		using Room room = new Room();
		room.Frame(Trigger);
		Transform screen = room.Scanner.RadarScreenArea;
		var dots = new System.Collections.Generic.List<GameObject>();
		for (int i = 0; i < screen.childCount; i++)
		{
			dots.Add(screen.GetChild(i).gameObject);
		}
		dots.Remove(room.Scanner.PlayerDot.gameObject);
		Transform reference = room.Scanner.transform.GetChild(room.Scanner.transform.childCount - 1);
		Assert.Equal("BDarScanner DirectionReference", reference.gameObject.name);

		UnityEngine.Object.Destroy(room.Scanner);
		Assert.All(dots, d => Assert.True(d == null));
		Assert.True(reference == null);
	}

	[Fact]
	public void TriggerWaitsOutTheCooldownAndIsIgnoredInContinuousMode()
	{
		using (Room room = new Room())
		{
			room.Frame(Trigger);
			room.Frames(0.75f);
			room.Frame(Trigger);
			Assert.Equal(new[] { "Ping" }, room.Sounds());
			room.Frame(Trigger);
			Assert.Equal(new[] { "Ping", "Ping" }, room.Sounds());
		}
		using (Room room = new Room(s => s.ContinuousScanning = true))
		{
			room.Frame(Trigger);
			Assert.Empty(room.Sounds());
			Assert.Empty(GM.CurrentSceneSettings.PerceivedSounds);
		}
	}

	[Fact]
	public void BatteryRefusesLowPingsCapsRegenerationAndRefillsWhenEmpty()
	{
		using Room room = new Room(s =>
		{
			s.UsesBattery = true;
			s.BatteryCostPerPing = 30f;
			s.BatteryRegenRate = 0f;
		});
		BDarScanner scanner = room.Scanner;
		for (int i = 0; i < 4; i++)
		{
			scanner.ExecutePing();
		}
		Assert.Equal("10%", scanner.BatteryText.text);
		Assert.Equal(3, room.Sounds().Count);

		scanner.BatteryRegenRate = 200f;
		room.Frames(1f);
		Assert.Equal("100%", scanner.BatteryText.text);

		// Two pings of 50 empty it; the next finds it empty, refills it and pays.
		scanner.BatteryRegenRate = 0f;
		scanner.BatteryCostPerPing = 50f;
		scanner.ExecutePing();
		scanner.ExecutePing();
		Assert.Equal("0%", scanner.BatteryText.text);
		scanner.ExecutePing();
		Assert.Equal("50%", scanner.BatteryText.text);
	}

	[Fact]
	public void ZoomWrapsTakesStreamlinedButtonsAndFallsBackTo50()
	{
		using (Room room = new Room())
		{
			Text zoom = room.Scanner.ZoomText;
			room.Frame(Touchpad);
			room.Frame(Touchpad);
			room.Frame(Touchpad);
			Assert.Equal("50m", zoom.text);

			room.Hand.IsInStreamlinedMode = true;
			room.Frame(Touchpad);
			Assert.Equal("50m", zoom.text);
			room.Frame(new HandInput { AXButtonDown = true });
			Assert.Equal("30m", zoom.text);
			room.Frame(new HandInput { BYButtonDown = true });
			Assert.Equal("15m", zoom.text);
		}
		using (Room room = new Room(s => s.ZoomRanges = new float[0]))
		{
			room.Frame(Touchpad);
			room.Frame(Trigger);
			Assert.Equal("50m", room.Scanner.ZoomText.text);
			Assert.True(Shows(room, "Sosig", OnScreen(SosigHead(room), 50f)));
		}
	}

	[Fact]
	public void TemplatesFollowTheKindAndFallBack()
	{
		// Without their own templates, the powerup, the firearm and the pickup take the item's;
		// without the Sosig's, the Sosig gets none.
		using (Room room = new Room(s => s.PowerupDotPrefab = s.FirearmDotPrefab = s.HealthPickupDotPrefab = s.SosigDotPrefab = null))
		{
			room.Frame(Trigger);
			var blips = room.Dots().FindAll(d => d.Kind != "Wall");
			Assert.Equal(4, blips.Count);
			Assert.All(blips, d => Assert.Equal("Item", d.Kind));
			Assert.True(Shows(room, "Item", OnScreen(room.Powerup.transform.position, 50f)));
			Assert.True(Shows(room, "Item", OnScreen(room.Health.transform.position, 50f)));
		}
		using (Room room = new Room(s => s.ItemDotPrefab = s.HealthPickupDotPrefab = null))
		{
			room.Frame(Trigger);
			Assert.Equal(new[] { "Sosig", "Firearm", "Powerup" }, room.Dots().FindAll(d => d.Kind != "Wall").ConvertAll(d => d.Kind));
		}
	}

	[Fact]
	public void BlipsBehindOrPastTheEdgeHideAndForwardAxisChoosesAhead()
	{
		using (Room room = new Room())
		{
			room.Item.transform.position = new Vector3(-3f, 0.2f, 0f);
			room.Firearm.transform.position = new Vector3(5f, 1f, -20f);
			room.Frame(Trigger);
			Assert.DoesNotContain(room.Dots(), d => d.Kind == "Item");
			Assert.True(Shows(room, "Firearm", OnScreen(room.Firearm.transform.position, 50f)));

			// At 15 m the firearm, 20 m to the right, is past the screen's edge.
			room.Frame(Touchpad);
			room.Frame(Touchpad);
			Assert.DoesNotContain(room.Dots(), d => d.Kind == "Firearm");
		}
		using (Room room = new Room(s => s.ForwardAxis = BDarScanner.ScannerForwardAxis.PositiveZ))
		{
			// Facing +Z, the head at (6, 2) lies 6 m right and 2 m ahead.
			room.Frame(Trigger);
			Assert.True(Shows(room, "Sosig", new Vector3(6f / 50f * 0.14f, 2f / 50f * 0.22f, -0.0001f)));
		}
	}

	[Fact]
	public void NoAlertWithoutSceneSettingsOrPlayerBody()
	{
		using Room room = new Room();
		FVRSceneSettings settings = GM.CurrentSceneSettings;
		FVRPlayerBody body = GM.CurrentPlayerBody;

		GM.CurrentPlayerBody = null;
		room.Scanner.ExecutePing();
		GM.CurrentPlayerBody = body;
		GM.CurrentSceneSettings = null;
		room.Scanner.ExecutePing();

		Assert.Empty(settings.PerceivedSounds);
		Assert.Equal(new[] { "Ping", "Ping" }, room.Sounds());
	}
}
