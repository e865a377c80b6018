using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FistVR;

/// <summary>
/// A handheld radar. A ping scans for walls, Sosigs, health pickups and loose items, shows them on
/// a top-down screen, and fades them over FadeDuration. Continuous mode instead rescans every
/// frame.
/// </summary>
public class BDarScanner : FVRPhysicalObject
{
	[Header("Orientation Settings")]
	[Tooltip("Selects which local axis of the 3D model points forward into the room.")]
	public ScannerForwardAxis ForwardAxis = ScannerForwardAxis.PositiveX;

	[Header("Screen & HUD References")]
	[Tooltip("The root RectTransform of the radar screen area with pivot set to bottom-center (0.5, 0).")]
	public RectTransform RadarScreenArea;
	[Tooltip("Persistent UI element representing the player at bottom-center.")]
	public RectTransform PlayerDot;
	[Tooltip("Text component displaying current zoom range.")]
	public Text ZoomText;
	[Tooltip("Text component displaying current battery percentage.")]
	public Text BatteryText;

	[Header("Dot & Wall Templates")]
	[Tooltip("Prefab or Canvas template GameObject for detected Sosigs.")]
	public GameObject SosigDotPrefab;
	[Tooltip("Prefab or Canvas template GameObject for detected powerups (RW_Powerup).")]
	public GameObject PowerupDotPrefab;
	[Tooltip("Prefab or Canvas template GameObject for detected health pickups (HealthPickUp).")]
	public GameObject HealthPickupDotPrefab;
	[Tooltip("Prefab or Canvas template GameObject for detected firearms (FVRFireArm).")]
	public GameObject FirearmDotPrefab;
	[Tooltip("Prefab or Canvas template GameObject for generic physical items (FVRPhysicalObject).")]
	public GameObject ItemDotPrefab;
	[Tooltip("Prefab or Canvas template GameObject for detected walls.")]
	public GameObject WallDotPrefab;

	[Header("Radar Scanning & Zoom")]
	[Tooltip("Available scanning zoom ranges in meters.")]
	public float[] ZoomRanges = new float[] { 50f, 30f, 15f };
	[Tooltip("Duration in seconds that manual ping blips remain visible before fading out.")]
	public float FadeDuration = 4.0f;
	[Tooltip("Minimum time in seconds required between manual pings.")]
	public float PingCooldown = 1.0f;
	[Tooltip("If enabled, radial raycasts will scan and render walls.")]
	public bool EnableWallScanning = true;
	[Tooltip("Number of radial raycasts cast in a 360-degree circle for wall detection.")]
	public int WallRaycastCount = 90;
	[Tooltip("Layer mask used for detecting walls and obstacles.")]
	public LayerMask WallScanningMask = -1;
	[Tooltip("Layer mask used for detecting Sosig bodies and links (LatchingMask).")]
	public LayerMask SosigScanningMask = -1;
	[Tooltip("Layer mask used for detecting items, weapons, and pickups.")]
	public LayerMask ItemScanningMask = -1;
	[Header("Scanning Mode")]
	[Tooltip("If enabled, continuously scans every frame without manual pings. If disabled, operates as a manual ping pulse.")]
	public bool ContinuousScanning = false;

	[Header("Passive Wall Settings")]
	[Tooltip("If enabled, shows faint ambient walls when not actively pinged.")]
	public bool EnablePassiveWalls = true;
	[Tooltip("If true, passive wall scan uses the current zoom range. If false, uses PassiveWallRange.")]
	public bool PassiveWallsUseZoomRange = false;
	[Tooltip("Maximum range in meters for passive wall detection.")]
	public float PassiveWallRange = 10.0f;
	[Tooltip("Base opacity of passive idle walls.")]
	public float PassiveWallAlpha = 0.25f;
	[Tooltip("Interval in seconds between passive wall updates.")]
	public float PassiveWallUpdateInterval = 1.0f;

	[Header("Antenna / Mechanical Animation")]
	[Tooltip("Transform that translates and/or rotates when ping is active.")]
	public Transform AnimatedComponent;
	[Tooltip("Enables translation animation.")]
	public bool AnimatesPosition = true;
	[Tooltip("Rest local position.")]
	public Vector3 RestLocalPos;
	[Tooltip("Deployed active local position.")]
	public Vector3 DeployedLocalPos;
	[Tooltip("Speed of position translation in meters per second.")]
	public float PositionSpeed = 2.0f;
	[Tooltip("Enables rotation animation.")]
	public bool AnimatesRotation = true;
	[Tooltip("Rest local Euler rotation.")]
	public Vector3 RestLocalRot;
	[Tooltip("Deployed active local Euler rotation.")]
	public Vector3 DeployedLocalRot;
	[Tooltip("Speed of rotation in degrees per second.")]
	public float RotationSpeed = 360.0f;

	[Header("Sosig Gunfire Sound Alert")]
	[Tooltip("Loudness value dispatched to the native AI hearing system when a ping is fired.")]
	public float AlertLoudness = 80.0f;

	[Header("Battery Settings")]
	[Tooltip("If enabled, manual pinging drains battery which recharges over time.")]
	public bool UsesBattery = false;
	[Tooltip("Maximum battery capacity.")]
	public float MaxBattery = 100f;
	private float _currentBattery = 100f;
	[Tooltip("Amount of battery drained per manual ping.")]
	public float BatteryCostPerPing = 25f;
	[Tooltip("Battery regeneration rate per second.")]
	public float BatteryRegenRate = 5f;

	[Header("Audio Events")]
	[Tooltip("Audio played when a ping is activated.")]
	public AudioEvent PingSound;
	[Tooltip("Audio played when cycling zoom levels.")]
	public AudioEvent ZoomSound;
	[Tooltip("Audio played when manual ping blips finish fading out.")]
	public AudioEvent FadeOutSound;

	[Tooltip("Enables verbose console logging for debugging.")]
	public bool EnableDebugLogging = false;

	// Private field variables
	private GameObject _directionReference;
	private int _currentZoomIndex = 0;
	private float _pingCooldownTimer = 0f;
	private float _pingAge = 0f;
	private bool _isPingActive = false;
	private float _antennaHoldTimer = 0f;
	private Vector3 _curPos;
	private Vector3 _tarPos;
	private Vector3 _curRot;
	private Vector3 _tarRot;
	private float _passiveScanTimer = 0f;
	private int _lastTickFrame = -1;

	// Dictionaries mapping real objects to their UI instances
	private readonly Dictionary<SosigLink, BlipTracked> _pingsSosig = new Dictionary<SosigLink, BlipTracked>();
	private readonly Dictionary<HealthPickUp, BlipTracked> _pingsHealth = new Dictionary<HealthPickUp, BlipTracked>();
	private readonly Dictionary<FVRPhysicalObject, BlipTracked> _pingsItem = new Dictionary<FVRPhysicalObject, BlipTracked>();

	// Radial Wall Cast pool
	private GameObject[] _wallPool = null;
	private CanvasGroup[] _wallCanvasGroups = null;
	private Image[] _wallImages = null;

	// Reused storage lists
	private readonly List<SosigLink> _foundSosigHeadsBuffer = new List<SosigLink>();
	private readonly List<FVRPhysicalObject> _currentDetectedItems = new List<FVRPhysicalObject>();
	private readonly List<HealthPickUp> _currentDetectedHealth = new List<HealthPickUp>();
	private readonly List<SosigLink> _deadSosigsPruneBuffer = new List<SosigLink>();
	private readonly List<HealthPickUp> _deadHealthPruneBuffer = new List<HealthPickUp>();
	private readonly List<FVRPhysicalObject> _deadItemsPruneBuffer = new List<FVRPhysicalObject>();

	// Helper class to track UI components
	public class BlipTracked
	{
		public GameObject BlipObject;
		public CanvasGroup CanvasGroup;
		public Image ImageComponent;
	}

	public override void Awake()
	{
		base.Awake();

		// Initialize direction reference
		_directionReference = new GameObject("BDarScanner DirectionReference");
		_directionReference.transform.SetParent(this.transform);
		_directionReference.transform.localPosition = Vector3.zero;
		_directionReference.transform.localRotation = Quaternion.identity;

		// Pre-instantiate wall object pool
		if (WallDotPrefab != null && WallRaycastCount > 0 && RadarScreenArea != null)
		{
			// The pool is allocated only when the template, a positive count and the screen are
			// all present. Otherwise _wallPool stays null, and every wall path checks for that.
			_wallPool = new GameObject[WallRaycastCount];
			_wallCanvasGroups = new CanvasGroup[WallRaycastCount];
			_wallImages = new Image[WallRaycastCount];

			for (int i = 0; i < WallRaycastCount; i++)
			{
				GameObject wallObj = UnityEngine.Object.Instantiate(WallDotPrefab);
				wallObj.transform.SetParent(RadarScreenArea, false);
				wallObj.transform.localRotation = WallDotPrefab.transform.localRotation;
				wallObj.transform.localScale = WallDotPrefab.transform.localScale;
				wallObj.SetActive(false);
				_wallPool[i] = wallObj;

				_wallCanvasGroups[i] = wallObj.GetComponent<CanvasGroup>();
				if (_wallCanvasGroups[i] == null)
				{
					_wallCanvasGroups[i] = wallObj.AddComponent<CanvasGroup>();
				}

				_wallImages[i] = wallObj.GetComponent<Image>();
			}
		}

		// Initialize Battery
		if (MaxBattery <= 0f)
		{
			MaxBattery = 100f;
		}
		_currentBattery = MaxBattery;

		_currentZoomIndex = 0;
		UpdateZoomDisplay();
		UpdateBatteryDisplay();

		// Parent and enable Player Dot
		if (PlayerDot != null && RadarScreenArea != null)
		{
			PlayerDot.SetParent(RadarScreenArea, false);
			PlayerDot.localPosition = new Vector3(0f, 0.015f, -0.0005f); // Tiny depth offset to sit cleanly above walls/blips
			PlayerDot.gameObject.SetActive(true);
			PlayerDot.SetAsLastSibling(); // Ensure Player Dot renders on top
		}

		// Initialize animation target stats
		if (AnimatedComponent != null)
		{
			_curPos = RestLocalPos;
			_tarPos = RestLocalPos;
			_curRot = RestLocalRot;
			_tarRot = RestLocalRot;

			if (AnimatesPosition)
			{
				AnimatedComponent.localPosition = RestLocalPos;
			}
			if (AnimatesRotation)
			{
				AnimatedComponent.localEulerAngles = RestLocalRot;
			}
		}

		// Ensure templates are inactive in their scene hierarchies
		if (SosigDotPrefab != null && SosigDotPrefab.scene.rootCount > 0)
		{
			SosigDotPrefab.SetActive(false);
		}
		if (PowerupDotPrefab != null && PowerupDotPrefab.scene.rootCount > 0)
		{
			PowerupDotPrefab.SetActive(false);
		}
		if (HealthPickupDotPrefab != null && HealthPickupDotPrefab.scene.rootCount > 0)
		{
			HealthPickupDotPrefab.SetActive(false);
		}
		if (FirearmDotPrefab != null && FirearmDotPrefab.scene.rootCount > 0)
		{
			FirearmDotPrefab.SetActive(false);
		}
		if (ItemDotPrefab != null && ItemDotPrefab.scene.rootCount > 0)
		{
			ItemDotPrefab.SetActive(false);
		}
		if (WallDotPrefab != null && WallDotPrefab.scene.rootCount > 0)
		{
			WallDotPrefab.SetActive(false);
		}
	}
	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);

		if (hand == null) return;

		// Trigger Down: Run ping if off cooldown and manual mode
		if (hand.Input.TriggerDown && _pingCooldownTimer <= 0f && !ContinuousScanning)
		{
			ExecutePing();
		}

		// Touchpad / AXButton / BYButton: Cycle zoom
		bool zoomPressed = false;
		// In streamlined mode the AX or BY buttons cycle the zoom. Otherwise a touchpad press
		// does.
		if (hand.IsInStreamlinedMode)
		{
			if (hand.Input.AXButtonDown || hand.Input.BYButtonDown)
				zoomPressed = true;
		}
		else
		{
			if (hand.Input.TouchpadDown)
				zoomPressed = true;
		}

		if (zoomPressed)
		{
			CycleZoom();
		}
	}

	// Use Update() as a secondary safety net — only ticks if FVRUpdate didn't already do work this frame.
	public virtual void Update()
	{
		TickScanner(Time.deltaTime);
	}

	// Runs the scanner tick from the engine's per-frame update.
	public override void FVRUpdate()
	{
		base.FVRUpdate();
		TickScanner(Time.deltaTime);
	}

	public override void OnDestroy()
	{
		ClearAllPings();

		// Cleanup dynamic components
		if (_directionReference != null)
		{
			UnityEngine.Object.Destroy(_directionReference);
		}

		base.OnDestroy();
	}

	// Logic content methods, separated from the Unity Event methods.

	[ContextMenu("Test Ping")]
	public void ContextMenu_TestPing()
	{
		ExecutePing();
	}

	[ContextMenu("Cycle Zoom")]
	public void ContextMenu_CycleZoom()
	{
		CycleZoom();
	}

	private void TickScanner(float deltaTime)
	{
		// Idempotent guard: only run once per frame even if called from both Update() and FVRUpdate().
		if (Time.frameCount == _lastTickFrame) return;
		_lastTickFrame = Time.frameCount;

		// Always ensure Player Dot is on top of walls and blips every frame.
		if (PlayerDot != null)
		{
			// Blips created later are appended as last children of RadarScreenArea and would draw
			// over the dot unless it is moved back to the end each frame.
			PlayerDot.SetAsLastSibling();
		}

		// Tick cooldown timer
		if (_pingCooldownTimer > 0f)
		{
			_pingCooldownTimer -= deltaTime;
			if (_pingCooldownTimer < 0f)
			{
				_pingCooldownTimer = 0f;
			}
		}

		// Tick battery regeneration
		if (UsesBattery)
		{
			if (_currentBattery < MaxBattery)
			{
				_currentBattery += BatteryRegenRate * deltaTime;
				if (_currentBattery > MaxBattery)
				{
					_currentBattery = MaxBattery;
				}
			}
			UpdateBatteryDisplay();
		}

		// Tick antenna deployment hold timer
		if (_antennaHoldTimer > 0f)
		{
			_antennaHoldTimer -= deltaTime;
			if (_antennaHoldTimer <= 0f)
			{
				_antennaHoldTimer = 0f;
				_tarPos = RestLocalPos;
				_tarRot = RestLocalRot;
			}
		}

		// Advance continuous smooth mechanical animations for position and rotation
		if (AnimatedComponent != null)
		{
			// These thresholds stop rewriting the transform once the pose has arrived.
			if (AnimatesPosition && Vector3.Distance(_curPos, _tarPos) > 0.0001f)
			{
				_curPos = Vector3.MoveTowards(_curPos, _tarPos, deltaTime * PositionSpeed);
				AnimatedComponent.localPosition = _curPos;
			}

			if (AnimatesRotation && Vector3.Distance(_curRot, _tarRot) > 0.01f)
			{
				// Euler angles move componentwise with no wraparound. For example, a rest of 350
				// and a deployed value of 10 sweeps 340 degrees, not 20.
				_curRot = Vector3.MoveTowards(_curRot, _tarRot, deltaTime * RotationSpeed);
				AnimatedComponent.localEulerAngles = _curRot;
			}
		}

		float currentRange = GetCurrentScanningRange();

		// In continuous mode, blips are drawn at full alpha every frame and the ping fade and
		// passive-wall settings are ignored.
		if (ContinuousScanning)
		{
			// Keep targets refreshed every frame
			if (EnableWallScanning && _wallPool != null)
			{
				ScanWalls(currentRange, 1.0f);
			}
			ScanSosigs(currentRange, 1.0f);
			ScanItems(currentRange, 1.0f);
		}
		else if (_isPingActive)
		{
			_pingAge += deltaTime;
			// This falls linearly from 1 to 0 over FadeDuration. With 4 s and an age of 1 s it is
			// 0.75. A FadeDuration of zero or less expires the ping on the first tick.
			float remainingAlpha = Mathf.Clamp01(1f - (_pingAge / FadeDuration));

			if (_pingAge >= FadeDuration)
			{
				// Expired manual ping
				_isPingActive = false;
				// Expired blips are only deactivated, not destroyed. The next ping reuses them
				// through the dictionaries.
				HideTargetPings();

				// Fall back to passive walls or hide them
				if (EnablePassiveWalls)
				{
					ApplyAlphaToWallPool(PassiveWallAlpha);
				}
				else
				{
					HideWallPool();
				}

				// Play generic fade out sound
				if (FadeOutSound != null)
				{
					SM.PlayGenericSound(FadeOutSound, transform.position);
				}
			}
			else
			{
				// Keep blips positioned relative to the scanner as it rotates
				UpdatePositionsAndAlpha(remainingAlpha);

				if (EnableWallScanning && _wallPool != null)
				{
					// With passive walls, the walls settle at PassiveWallAlpha instead of
					// vanishing. With alpha 0.25 and 0.75 remaining, this gives 0.25 + 0.75 × 0.75
					// = 0.8125.
					float wallAlpha = EnablePassiveWalls ? Mathf.Lerp(PassiveWallAlpha, 1.0f, remainingAlpha) : remainingAlpha;
					ApplyAlphaToWallPool(wallAlpha);
				}
			}
		}
		else if (EnableWallScanning && EnablePassiveWalls && WallDotPrefab != null)
		{
			// Idle passive wall refresh
			_passiveScanTimer += deltaTime;
			if (_passiveScanTimer >= PassiveWallUpdateInterval)
			{
				_passiveScanTimer = 0f;
				float passiveRange = PassiveWallsUseZoomRange ? currentRange : PassiveWallRange;
				ScanWalls(passiveRange, PassiveWallAlpha);
			}
		}
	}

	public void ExecutePing()
	{
		// Auto-recharge if battery hits 0 and player pings again.
		if (UsesBattery && _currentBattery <= 0f && MaxBattery > 0f)
		{
			_currentBattery = MaxBattery;
		}

		if (UsesBattery)
		{
			if (_currentBattery < BatteryCostPerPing)
			{
				if (EnableDebugLogging) Debug.Log("[BDarScanner] Ping aborted: insufficient battery.");
				return;
			}
		}

		_pingCooldownTimer = PingCooldown;

		if (UsesBattery)
		{
			_currentBattery -= BatteryCostPerPing;
			if (_currentBattery < 0f)
			{
				_currentBattery = 0f;
			}
			UpdateBatteryDisplay();
		}

		if (AnimatedComponent != null)
		{
			_tarPos = DeployedLocalPos;
			_tarRot = DeployedLocalRot;
			// The antenna holds its deployed pose for exactly the ping's fade time, then retracts
			// to rest.
			_antennaHoldTimer = FadeDuration;
		}

		// Play generic ping sound using AudioEvent
		if (PingSound != null)
		{
			SM.PlayGenericSound(PingSound, transform.position);
		}

		float currentRange = GetCurrentScanningRange();

		// Dispatch loud sound pulse to native Sosig AI hearing systems
		DispatchAcousticAlert(currentRange);

		_isPingActive = true;
		_pingAge = 0f;

		// Run scans for Walls, Sosigs, and Items at full alpha on active ping
		if (EnableWallScanning && _wallPool != null)
		{
			ScanWalls(currentRange, 1.0f);
		}
		ScanSosigs(currentRange, 1.0f);
		ScanItems(currentRange, 1.0f);

		if (EnableDebugLogging)
		{
			Debug.Log("[BDarScanner] Ping executed. Sosigs: " + _pingsSosig.Count + " Items: " + _pingsItem.Count);
		}
	}

	public void CycleZoom()
	{
		if (ZoomRanges == null || ZoomRanges.Length == 0) return;

		_currentZoomIndex++;
		// The zoom wraps back to the first range after the last one.
		if (_currentZoomIndex >= ZoomRanges.Length)
		{
			_currentZoomIndex = 0;
		}

		UpdateZoomDisplay();

		// Immediately reposition currently tracked blips for the new range; in manual mode a faded
		// ping's blips stay hidden until the next ping.
		if (ContinuousScanning || _isPingActive)
		{
			UpdatePositionsAndAlpha(!_isPingActive ? 1.0f : Mathf.Clamp01(1f - (_pingAge / FadeDuration)));
		}

		// Play generic zoom sound using AudioEvent
		if (ZoomSound != null)
		{
			SM.PlayGenericSound(ZoomSound, transform.position);
		}

		if (EnableDebugLogging)
		{
			Debug.Log("[BDarScanner] Zoom cycled to: " + GetCurrentScanningRange() + "m");
		}
	}

	private float GetCurrentScanningRange()
	{
		// An empty or missing ZoomRanges falls back to a fixed 50 m range.
		if (ZoomRanges == null || ZoomRanges.Length == 0) return 50f;
		return ZoomRanges[_currentZoomIndex];
	}

	/// <summary>
	/// The pivot is at bottom-centre, so x runs from -width/2 to +width/2 while y runs from 0 up to
	/// the full height.
	/// </summary>
	private void GetScreenBounds(out float xMax, out float yMax)
	{
		// Must use RadarScreenArea local bounds because local positions on HUD canvas are anchored relative to canvas scale
		// rather than true 3D world space. This prevents dots from looking deformed or overelongated.
		if (RadarScreenArea == null)
		{
			xMax = 0.14f;
			yMax = 0.22f;
			return;
		}

		// Calculate RadarScreenArea bounds. Assumes pivot at (0.5, 0.0) Bottom-Center.
		xMax = RadarScreenArea.rect.width / 2f;
		yMax = RadarScreenArea.rect.height;

		// If rect dimensions are uninitialized (0 or negative), use default fallback sizes
		if (xMax <= 0.001f) xMax = 0.14f;
		if (yMax <= 0.001f) yMax = 0.22f;
	}

	private Vector3 GetModelForwardVector()
	{
		switch (ForwardAxis)
		{
			case ScannerForwardAxis.PositiveZ:
				return transform.forward;
			case ScannerForwardAxis.NegativeZ:
				return -transform.forward;
			case ScannerForwardAxis.PositiveX:
				return transform.right;
			case ScannerForwardAxis.NegativeX:
				return -transform.right;
			case ScannerForwardAxis.PositiveY:
				return transform.up;
			case ScannerForwardAxis.NegativeY:
				return -transform.up;
			default:
				return transform.forward;
		}
	}

	private void UpdateDirectionReference()
	{
		// The reference is recreated if it was destroyed. Its rotation is set below, so only its
		// parent and position need restoring.
		if (_directionReference == null)
		{
			_directionReference = new GameObject("BDarScanner DirectionReference");
			_directionReference.transform.SetParent(this.transform);
			_directionReference.transform.localPosition = Vector3.zero;
		}

		// Get absolute world forward vector based on selected 3D model axis
		Vector3 forwardVec = GetModelForwardVector();

		// Project forward onto horizontal room plane (flat XZ coordinate space)
		Vector3 projectedForward = Vector3.ProjectOnPlane(forwardVec, Vector3.up);

		// If forward axis is pointing straight up or down, use local up axis instead
		if (projectedForward.sqrMagnitude < 0.001f)
		{
			Vector3 altForward = transform.up;
			if (ForwardAxis == ScannerForwardAxis.PositiveY || ForwardAxis == ScannerForwardAxis.NegativeY)
			{
				altForward = transform.forward;
			}
			projectedForward = Vector3.ProjectOnPlane(altForward, Vector3.up);
		}

		// Absolute fallback
		if (projectedForward.sqrMagnitude < 0.001f)
		{
			projectedForward = Vector3.forward;
		}

		// Initialize the direction reference with flat horizontal world rotation so
		// InverseTransformPoint ALWAYS projects items onto pure local X-Z horizontal plane
		// regardless of scanner tilt.
		_directionReference.transform.rotation = Quaternion.LookRotation(projectedForward.normalized, Vector3.up);
	}

	private void DispatchAcousticAlert(float scanningRange)
	{
		// With no scene settings or player body there is no hearing system to notify, so the ping
		// goes out silently to the AI.
		if (GM.CurrentSceneSettings == null || GM.CurrentPlayerBody == null) return;

		// Get local sound environment properties and multipliers to accurately model audio propagation
		FVRSoundEnvironment soundEnvironment = SM.GetSoundEnvironment(transform.position);
		float environmentMult = SM.GetSoundTravelDistanceMultByEnvironment(soundEnvironment);

		int playerIFF = GM.CurrentPlayerBody.GetPlayerIFF();

		// Retrieve first available player entity for acoustic history source tracking
		AIEntity playerEntity = null;
		if (GM.CurrentPlayerBody.PlayerEntities != null && GM.CurrentPlayerBody.PlayerEntities.Count > 0)
		{
			// The first player entity is used as the sound's source. When the list is empty, the
			// source stays null.
			playerEntity = GM.CurrentPlayerBody.PlayerEntities[0];
		}

		// Apply environment multiplier to effective sound cast range
		float effectiveSoundRange = Mathf.Max(AlertLoudness * environmentMult, scanningRange);

		// Dispatch sound pulse to the current scene's acoustic hearing system
		GM.CurrentSceneSettings.OnPerceiveableSound(AlertLoudness, effectiveSoundRange, transform.position, playerIFF, playerEntity);

		if (EnableDebugLogging)
		{
			Debug.Log("[BDarScanner] Sonic alert dispatched at range: " + effectiveSoundRange);
		}
	}

	private void ScanWalls(float currentRange, float targetAlpha)
	{
		if (_wallPool == null || _wallPool.Length == 0 || RadarScreenArea == null) return;

		UpdateDirectionReference();

		// One ray per pool slot, spaced evenly around world up. For example, 90 slots gives 4
		// degrees per ray. The pool size is fixed in Awake, so changing WallRaycastCount later has
		// no effect.
		float step = 360f / _wallPool.Length;
		// The ray origin is raised 0.1 m above the scanner's position.
		Vector3 rayOrigin = transform.position + Vector3.up * 0.1f;

		// Calculate viewable radar screen boundaries
		GetScreenBounds(out float xMax, out float yMax);

		for (int i = 0; i < _wallPool.Length; i++)
		{
			float currentAngle = i * step;

			// Rotate the direction reference's forward vector around the world up axis
			Vector3 direction = Quaternion.Euler(0f, currentAngle, 0f) * _directionReference.transform.forward;
			direction.Normalize();

			// Raycast all collisions to correctly filter self-collisions and select nearest valid hit
			RaycastHit[] hits = Physics.RaycastAll(rayOrigin, direction, currentRange, WallScanningMask, QueryTriggerInteraction.Ignore);
			RaycastHit hit = default(RaycastHit);
			float nearestDist = float.MaxValue;
			bool hitFound = false;

			if (hits != null)
			{
				for (int j = 0; j < hits.Length; j++)
				{
					RaycastHit h = hits[j];
					if (h.collider == null) continue;

					// Ignore hits on self (scanner model or attached colliders)
					if (h.collider.transform.IsChildOf(this.transform)) continue;

					if (h.distance < nearestDist)
					{
						nearestDist = h.distance;
						hit = h;
						hitFound = true;
					}
				}
			}

			if (hitFound)
			{
				// Convert perfectly horizontally flattened local coordinate space relative to the direction reference
				Vector3 relativeOffset = _directionReference.transform.InverseTransformPoint(hit.point);

				Vector3 targetLocalPos = new Vector3(
					(relativeOffset.x / currentRange) * xMax,
					(relativeOffset.z / currentRange) * yMax,
					-0.0001f
				);

				// Clip back faces or points exceeding screen dimensions
				if (targetLocalPos.y < 0f || targetLocalPos.y > yMax || Mathf.Abs(targetLocalPos.x) > xMax)
				{
					_wallPool[i].SetActive(false);
					continue;
				}

				_wallPool[i].transform.localPosition = targetLocalPos;

				// Calculate perfectly flat orthogonal direction along the horizontal wall surface.
				// Using Vector3.up as the reference normal ensures that the rotation angle stays in horizontal X-Z plane
				// regardless of scanner tilt.
				Vector3 pureWallDir = Vector3.Cross(hit.normal, Vector3.up);
				pureWallDir.y = 0f;

				if (pureWallDir.sqrMagnitude > 0.001f)
				{
					pureWallDir.Normalize();
				}
				else
				{
					pureWallDir = Vector3.forward;
				}

				// Transform back into the direction reference's pure horizontal local X-Z space
				Vector3 finalLocalDir = _directionReference.transform.InverseTransformDirection(pureWallDir);
				// This is the tangent's angle in the screen plane, measured from the screen's x
				// axis. A wall running straight ahead gives 90 degrees.
				float wallAngleDeg = Mathf.Atan2(finalLocalDir.z, finalLocalDir.x) * Mathf.Rad2Deg;

				// Rotate around the screen's Z axis
				_wallPool[i].transform.localRotation = Quaternion.Euler(0f, 0f, wallAngleDeg);

				// Apply alpha and activate
				ApplyAlphaToComponent(_wallCanvasGroups[i], _wallImages[i], targetAlpha);
				_wallPool[i].SetActive(true);
			}
			else
			{
				_wallPool[i].SetActive(false);
			}
		}
	}

	private void ApplyAlphaToWallPool(float alpha)
	{
		if (_wallPool == null) return;

		for (int i = 0; i < _wallPool.Length; i++)
		{
			if (_wallPool[i] != null && _wallPool[i].activeSelf)
			{
				ApplyAlphaToComponent(_wallCanvasGroups[i], _wallImages[i], alpha);
			}
		}
	}

	private void ScanSosigs(float currentRange, float alpha)
	{
		if (SosigDotPrefab == null || RadarScreenArea == null) return;

		// Fetch active references
		List<SosigLink> activeSosigs = FindSosigs(currentRange);

		// Prune dots of Sosigs that died or fell out of range
		PruneSosigPings(activeSosigs);

		for (int i = 0; i < activeSosigs.Count; i++)
		{
			SosigLink link = activeSosigs[i];

			if (!_pingsSosig.TryGetValue(link, out BlipTracked tracked))
			{
				// Instantiate new blip inside local screen area
				GameObject newDot = UnityEngine.Object.Instantiate(SosigDotPrefab);
				newDot.transform.SetParent(RadarScreenArea, false);
				newDot.transform.localRotation = SosigDotPrefab.transform.localRotation;
				newDot.transform.localScale = SosigDotPrefab.transform.localScale;

				tracked = new BlipTracked();
				tracked.BlipObject = newDot;
				tracked.CanvasGroup = newDot.GetComponent<CanvasGroup>();
				if (tracked.CanvasGroup == null)
				{
					tracked.CanvasGroup = newDot.AddComponent<CanvasGroup>();
				}
				tracked.ImageComponent = newDot.GetComponent<Image>();

				_pingsSosig.Add(link, tracked);
			}

			if (tracked != null && tracked.BlipObject != null)
			{
				PositionAndFadeBlip(tracked, link.transform.position, currentRange, alpha);
			}
		}
	}

	/// <summary>
	/// Every collider of a Sosig is collapsed to Links[0], so a Sosig hit by many colliders still
	/// yields one entry and one blip. The dictionary is keyed by that first link. The returned list
	/// is a shared buffer that the next call clears, so callers must not keep it.
	/// </summary>
	private List<SosigLink> FindSosigs(float range)
	{
		_foundSosigHeadsBuffer.Clear();

		// Gather colliders within range, including triggers.
		Collider[] colliders = Physics.OverlapSphere(transform.position, range, SosigScanningMask, QueryTriggerInteraction.Collide);

		for (int i = 0; i < colliders.Length; i++)
		{
			Collider c = colliders[i];
			if (c == null) continue;

			// Ignore self (scanner interior colliders)
			if (c.transform.IsChildOf(this.transform)) continue;

			// Check for SosigLink component on collider, parent, or attached Rigidbody
			SosigLink link = c.GetComponent<SosigLink>();
			if (link == null)
			{
				link = c.GetComponentInParent<SosigLink>();
			}
			if (link == null && c.attachedRigidbody != null)
			{
				link = c.attachedRigidbody.GetComponent<SosigLink>();
			}

			if (link != null && link.S != null)
			{
				// Exclude dead Sosigs
				if (link.S.BodyState != Sosig.SosigBodyState.Dead)
				{
					if (link.S.Links != null && link.S.Links.Count > 0 && link.S.Links[0] != null)
					{
						SosigLink head = link.S.Links[0];
						if (!_foundSosigHeadsBuffer.Contains(head))
						{
							_foundSosigHeadsBuffer.Add(head);
						}
					}
				}
			}
		}

		return _foundSosigHeadsBuffer;
	}

	private void ScanItems(float currentRange, float alpha)
	{
		if (RadarScreenArea == null) return;

		// Clear active detected item buffers for re-population
		_currentDetectedItems.Clear();
		_currentDetectedHealth.Clear();

		// Gather colliders within range, including triggers.
		Collider[] colliders = Physics.OverlapSphere(transform.position, currentRange, ItemScanningMask, QueryTriggerInteraction.Collide);

		for (int i = 0; i < colliders.Length; i++)
		{
			Collider c = colliders[i];
			if (c == null) continue;

			// Ignore self (scanner interior colliders)
			if (c.transform.IsChildOf(this.transform)) continue;

			// 1. Check if it's a Health Pickup
			HealthPickUp health = c.GetComponent<HealthPickUp>();
			if (health == null)
			{
				health = c.GetComponentInParent<HealthPickUp>();
			}

			if (health != null)
			{
				if (!_currentDetectedHealth.Contains(health))
				{
					_currentDetectedHealth.Add(health);
				}
				continue;
			}

			// 2. Check if it's a generic FVRPhysicalObject (weapons, magazines, powerups, items, etc.)
			FVRPhysicalObject item = c.GetComponent<FVRPhysicalObject>();
			if (item == null)
			{
				item = c.GetComponentInParent<FVRPhysicalObject>();
			}

			if (item != null)
			{
				// Ignore self (scanner itself is an FVRPhysicalObject)
				if (item == this) continue;

				// Ignore items currently held by a player hand
				if (item.IsHeld) continue;

				if (!_currentDetectedItems.Contains(item))
				{
					_currentDetectedItems.Add(item);
				}
				continue;
			}
		}

		// 1. Update/Spawn Health Pickup Pings
		PruneHealthPings(_currentDetectedHealth);
		for (int i = 0; i < _currentDetectedHealth.Count; i++)
		{
			HealthPickUp health = _currentDetectedHealth[i];
			if (!_pingsHealth.TryGetValue(health, out BlipTracked tracked))
			{
				// Use fallback ItemDotPrefab if HealthPickupDotPrefab is unassigned
				GameObject prefabToSpawn = HealthPickupDotPrefab != null ? HealthPickupDotPrefab : ItemDotPrefab;

				if (prefabToSpawn != null)
				{
					GameObject newDot = UnityEngine.Object.Instantiate(prefabToSpawn);
					newDot.transform.SetParent(RadarScreenArea, false);
					newDot.transform.localRotation = prefabToSpawn.transform.localRotation;
					newDot.transform.localScale = prefabToSpawn.transform.localScale;

					tracked = new BlipTracked();
					tracked.BlipObject = newDot;
					tracked.CanvasGroup = newDot.GetComponent<CanvasGroup>();
					if (tracked.CanvasGroup == null)
					{
						tracked.CanvasGroup = newDot.AddComponent<CanvasGroup>();
					}
					tracked.ImageComponent = newDot.GetComponent<Image>();

					_pingsHealth.Add(health, tracked);
				}
			}

			if (tracked != null && tracked.BlipObject != null)
			{
				PositionAndFadeBlip(tracked, health.transform.position, currentRange, alpha);
			}
		}

		// 2. Update/Spawn Generic Item Pings
		PruneItemPings(_currentDetectedItems);
		for (int i = 0; i < _currentDetectedItems.Count; i++)
		{
			FVRPhysicalObject item = _currentDetectedItems[i];
			if (!_pingsItem.TryGetValue(item, out BlipTracked tracked))
			{
				// Select apt visual template based on item class type with fallback to ItemDotPrefab
				GameObject prefabToSpawn = ItemDotPrefab;

				// RW_Powerup takes precedence over FVRFireArm. The template is chosen once, when
				// the blip is created, and is kept for as long as the object stays tracked.
				if (item is RW_Powerup && PowerupDotPrefab != null)
				{
					prefabToSpawn = PowerupDotPrefab;
				}
				else if (item is FVRFireArm && FirearmDotPrefab != null)
				{
					prefabToSpawn = FirearmDotPrefab;
				}

				if (prefabToSpawn != null)
				{
					GameObject newDot = UnityEngine.Object.Instantiate(prefabToSpawn);
					newDot.transform.SetParent(RadarScreenArea, false);
					newDot.transform.localRotation = prefabToSpawn.transform.localRotation;
					newDot.transform.localScale = prefabToSpawn.transform.localScale;

					tracked = new BlipTracked();
					tracked.BlipObject = newDot;
					tracked.CanvasGroup = newDot.GetComponent<CanvasGroup>();
					if (tracked.CanvasGroup == null)
					{
						tracked.CanvasGroup = newDot.AddComponent<CanvasGroup>();
					}
					tracked.ImageComponent = newDot.GetComponent<Image>();

					_pingsItem.Add(item, tracked);
				}
			}

			if (tracked != null && tracked.BlipObject != null)
			{
				PositionAndFadeBlip(tracked, item.transform.position, currentRange, alpha);
			}
		}
	}

	private void PositionAndFadeBlip(BlipTracked tracked, Vector3 worldPos, float currentRange, float alpha)
	{
		// Refresh reference to account for the scanner's current rotation
		UpdateDirectionReference();

		// Convert designated point into perfectly horizontal relative local coordinates
		Vector3 relativeOffset = _directionReference.transform.InverseTransformPoint(worldPos);

		GetScreenBounds(out float xMax, out float yMax);

		// Project into 2D local dimensions based on current range and calculated radar boundaries
		// Range maps to the screen edge on each axis separately. With range 30, xMax 0.14 and yMax
		// 0.22, a target 15 m right and 15 m ahead lands at (0.07, 0.11). Anything behind the
		// scanner has a negative y and is hidden, so only the forward half is shown.
		Vector3 targetLocalPos = new Vector3(
			(relativeOffset.x / currentRange) * xMax,
			(relativeOffset.z / currentRange) * yMax,
			-0.0001f
		);

		// Hide the blip if the point is outside viewable screen bounds
		if (targetLocalPos.y < 0f || targetLocalPos.y > yMax || Mathf.Abs(targetLocalPos.x) > xMax)
		{
			tracked.BlipObject.SetActive(false);
		}
		else
		{
			tracked.BlipObject.SetActive(true);
			ApplyAlphaToComponent(tracked.CanvasGroup, tracked.ImageComponent, alpha);
		}

		tracked.BlipObject.transform.localPosition = targetLocalPos;
	}

	/// <summary>
	/// CanvasGroup alpha multiplies with the Image color alpha, so only one of them is set, or the
	/// visible opacity would be alpha squared.
	/// </summary>
	private void ApplyAlphaToComponent(CanvasGroup cg, Image img, float alpha)
	{
		// Modify alpha using the CanvasGroup (cheap overlay), or the Image color without one
		if (cg != null)
		{
			cg.alpha = alpha;
		}
		else if (img != null)
		{
			Color c = img.color;
			c.a = alpha;
			img.color = c;
		}
	}

	/// <summary>
	/// Repositions the existing blips without rescanning, for example after a zoom change, and
	/// drops any whose target or dot is gone.
	/// </summary>
	private void UpdatePositionsAndAlpha(float alpha)
	{
		if (RadarScreenArea == null) return;

		float currentRange = GetCurrentScanningRange();

		// Clear pre-allocated removal buffer
		_deadSosigsPruneBuffer.Clear();

		// Update all active SosigBlips
		foreach (var pair in _pingsSosig)
		{
			if (pair.Key == null || pair.Value == null || pair.Value.BlipObject == null)
			{
				// Dead or destroyed, schedule removal
				_deadSosigsPruneBuffer.Add(pair.Key);
				continue;
			}

			PositionAndFadeBlip(pair.Value, pair.Key.transform.position, currentRange, alpha);
		}

		// Remove dead dots
		for (int i = 0; i < _deadSosigsPruneBuffer.Count; i++)
		{
			if (_pingsSosig.ContainsKey(_deadSosigsPruneBuffer[i]))
			{
				if (_pingsSosig[_deadSosigsPruneBuffer[i]] != null && _pingsSosig[_deadSosigsPruneBuffer[i]].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsSosig[_deadSosigsPruneBuffer[i]].BlipObject);
				}
				_pingsSosig.Remove(_deadSosigsPruneBuffer[i]);
			}
		}

		// Clear pre-allocated removal buffer
		_deadHealthPruneBuffer.Clear();

		// Update all active HealthBlips
		foreach (var pair in _pingsHealth)
		{
			if (pair.Key == null || pair.Value == null || pair.Value.BlipObject == null)
			{
				_deadHealthPruneBuffer.Add(pair.Key);
				continue;
			}

			PositionAndFadeBlip(pair.Value, pair.Key.transform.position, currentRange, alpha);
		}

		// Remove dead health dots
		for (int i = 0; i < _deadHealthPruneBuffer.Count; i++)
		{
			HealthPickUp deadHealth = _deadHealthPruneBuffer[i];
			if (_pingsHealth.ContainsKey(deadHealth))
			{
				if (_pingsHealth[deadHealth] != null && _pingsHealth[deadHealth].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsHealth[deadHealth].BlipObject);
				}
				_pingsHealth.Remove(deadHealth);
			}
		}

		// Clear pre-allocated removal buffer
		_deadItemsPruneBuffer.Clear();

		// Update all active ItemBlips
		foreach (var pair in _pingsItem)
		{
			if (pair.Key == null || pair.Value == null || pair.Value.BlipObject == null)
			{
				_deadItemsPruneBuffer.Add(pair.Key);
				continue;
			}

			PositionAndFadeBlip(pair.Value, pair.Key.transform.position, currentRange, alpha);
		}

		// Remove dead item dots
		for (int i = 0; i < _deadItemsPruneBuffer.Count; i++)
		{
			FVRPhysicalObject deadItem = _deadItemsPruneBuffer[i];
			if (_pingsItem.ContainsKey(deadItem))
			{
				if (_pingsItem[deadItem] != null && _pingsItem[deadItem].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsItem[deadItem].BlipObject);
				}
				_pingsItem.Remove(deadItem);
			}
		}
	}

	private void PruneSosigPings(List<SosigLink> activeSosigs)
	{
		_deadSosigsPruneBuffer.Clear();
		// Any tracked key missing from this scan's results loses its blip. This covers Sosigs that
		// died, left range or were destroyed since the last scan.
		foreach (var pair in _pingsSosig)
		{
			if (pair.Key == null || !activeSosigs.Contains(pair.Key))
			{
				_deadSosigsPruneBuffer.Add(pair.Key);
			}
		}

		for (int i = 0; i < _deadSosigsPruneBuffer.Count; i++)
		{
			SosigLink deadLink = _deadSosigsPruneBuffer[i];
			if (_pingsSosig.ContainsKey(deadLink))
			{
				if (_pingsSosig[deadLink] != null && _pingsSosig[deadLink].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsSosig[deadLink].BlipObject);
				}
				_pingsSosig.Remove(deadLink);
			}
		}
	}

	private void PruneHealthPings(List<HealthPickUp> activeHealth)
	{
		_deadHealthPruneBuffer.Clear();
		foreach (var pair in _pingsHealth)
		{
			if (pair.Key == null || !activeHealth.Contains(pair.Key))
			{
				_deadHealthPruneBuffer.Add(pair.Key);
			}
		}

		for (int i = 0; i < _deadHealthPruneBuffer.Count; i++)
		{
			HealthPickUp deadHealth = _deadHealthPruneBuffer[i];
			if (_pingsHealth.ContainsKey(deadHealth))
			{
				if (_pingsHealth[deadHealth] != null && _pingsHealth[deadHealth].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsHealth[deadHealth].BlipObject);
				}
				_pingsHealth.Remove(deadHealth);
			}
		}
	}

	private void PruneItemPings(List<FVRPhysicalObject> activeItems)
	{
		_deadItemsPruneBuffer.Clear();
		foreach (var pair in _pingsItem)
		{
			if (pair.Key == null || !activeItems.Contains(pair.Key))
			{
				_deadItemsPruneBuffer.Add(pair.Key);
			}
		}

		for (int i = 0; i < _deadItemsPruneBuffer.Count; i++)
		{
			FVRPhysicalObject deadItem = _deadItemsPruneBuffer[i];
			if (_pingsItem.ContainsKey(deadItem))
			{
				if (_pingsItem[deadItem] != null && _pingsItem[deadItem].BlipObject != null)
				{
					UnityEngine.Object.Destroy(_pingsItem[deadItem].BlipObject);
				}
				_pingsItem.Remove(deadItem);
			}
		}
	}

	private void HideTargetPings()
	{
		foreach (var pair in _pingsSosig)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				pair.Value.BlipObject.SetActive(false);
			}
		}
		foreach (var pair in _pingsHealth)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				pair.Value.BlipObject.SetActive(false);
			}
		}
		foreach (var pair in _pingsItem)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				pair.Value.BlipObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Deactivates every wall dot without destroying it, so the pool can be reused by the next
	/// scan.
	/// </summary>
	private void HideWallPool()
	{
		if (_wallPool == null) return;
		for (int i = 0; i < _wallPool.Length; i++)
		{
			if (_wallPool[i] != null)
			{
				_wallPool[i].SetActive(false);
			}
		}
	}

	/// <summary>
	/// This destroys every blip and the wall pool and nulls their arrays. After this call, none of
	/// the scan paths can draw anything.
	/// </summary>
	private void ClearAllPings()
	{
		foreach (var pair in _pingsSosig)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				UnityEngine.Object.Destroy(pair.Value.BlipObject);
			}
		}
		_pingsSosig.Clear();

		foreach (var pair in _pingsHealth)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				UnityEngine.Object.Destroy(pair.Value.BlipObject);
			}
		}
		_pingsHealth.Clear();

		foreach (var pair in _pingsItem)
		{
			if (pair.Value != null && pair.Value.BlipObject != null)
			{
				UnityEngine.Object.Destroy(pair.Value.BlipObject);
			}
		}
		_pingsItem.Clear();

		if (_wallPool != null)
		{
			for (int i = 0; i < _wallPool.Length; i++)
			{
				if (_wallPool[i] != null)
				{
					UnityEngine.Object.Destroy(_wallPool[i]);
				}
			}
			_wallPool = null;
		}
		_wallCanvasGroups = null;
		_wallImages = null;

		_isPingActive = false;
	}

	private void UpdateZoomDisplay()
	{
		if (ZoomText != null)
		{
			// F0 drops the decimals, so 30 shows as "30m".
			ZoomText.text = GetCurrentScanningRange().ToString("F0") + "m";
		}
	}

	private void UpdateBatteryDisplay()
	{
		if (BatteryText != null)
		{
			if (UsesBattery)
			{
				// For example, 75 out of 100 shows as "75%". This runs every tick while the
				// battery is in use.
				float pct = (_currentBattery / MaxBattery) * 100f;
				BatteryText.text = Mathf.RoundToInt(pct).ToString() + "%";
			}
			else
			{
				BatteryText.text = "100%";
			}
		}
	}

	/// <summary>
	/// The model axis that is treated as "ahead" when laying out the radar.
	/// </summary>
	public enum ScannerForwardAxis
	{
		PositiveZ,
		NegativeZ,
		PositiveX,
		NegativeX,
		PositiveY,
		NegativeY
	}
}
