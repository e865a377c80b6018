// The start: the host's part. Builds the room and the scanner, presses the trigger, lets a second
// pass, presses the touchpad, waits out the fade, destroys the scanner, and prints the screen
// after each step.
using FistVR;
using UnityEngine;

using (Room room = new Room())
{
	Print(room, "Awake");
	room.Frame(new HandInput { TriggerDown = true });
	Print(room, "Trigger pressed");
	room.Frames(1f);
	Print(room, "One second later");
	room.Frame(new HandInput { TouchpadDown = true });
	Print(room, "Touchpad pressed");
	room.Frames(room.Scanner.FadeDuration);
	Print(room, "Fade ended");
	Object.Destroy(room.Scanner.gameObject);
	Print(room, "Scanner destroyed");
}

static void Print(Room room, string step)
{
	System.Console.WriteLine("== " + step + ": zoom " + room.Scanner.ZoomText.text + ", battery " + room.Scanner.BatteryText.text);
	foreach ((string kind, Transform dot, float alpha) in room.Dots())
	{
		System.Console.WriteLine("   " + kind + " at " + dot.localPosition + ", opacity " + alpha.ToString("F2"));
	}
	System.Console.WriteLine("   sounds: " + string.Join(", ", room.Sounds()));
	foreach (var alert in GM.CurrentSceneSettings.PerceivedSounds)
	{
		System.Console.WriteLine("   alert: loudness " + alert.Loudness + ", range " + alert.Range + ", at " + alert.Position + ", IFF " + alert.IFF);
	}
}
