using System.Collections.Generic;
using GameNetcodeStuff;
using ReservedItemSlotCore.Data;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Headlamp
{
    /// <summary>
    /// A worn, battery-powered lamp. Every live instance is listed in All so that setting changes
    /// reach it. Start adds it and OnDestroy removes it.
    /// </summary>
    public class HeadlampItem : GrabbableObject
    {
        // Warm off-white light.
        private static readonly Color Warm = new Color(1.00f, 0.86f, 0.64f);

        // Multiplier for the lens's emissive colour while the lamp is on.
        private const float LensGlow = 12f;
        /// <summary>
        /// Charge fraction below which the beam flickers, so the flicker covers the last tenth of
        /// the battery.
        /// </summary>
        private const float FlickerBelow = 0.1f;

        public Light beam;
        public Light glow;
        public Transform lensPoint;
        public Renderer lensRenderer;
        /// <summary>
        /// -1 means no lens slot was found. Start then leaves the lens material unset and SetLit
        /// skips it.
        /// </summary>
        public int lensMaterialIndex = -1;
        public AudioClip[] clickClips;
        public AudioClip deadClip;
        public AudioSource audioSource;

        // Read at runtime from the Pro-flashlight's bulb.
        public float baseCandela;
        public float baseRange;

        private float _beamIntensity;
        private int _cullMask;
        private bool _ownShadow;
        private Material _lensMat;
        private Vector3 _beamLocalPos;
        private Quaternion _beamLocalRot;
        /// <summary>
        /// Current close-up dimming, eased each frame. 1 is full strength.
        /// </summary>
        private float _near = 1f;

        internal static readonly List<HeadlampItem> All = new List<HeadlampItem>();

        // One cookie shared by every lamp.
        private static Texture2D _cookie;

        internal void Setup(FlashlightItem template, GameObject model)
        {
            audioSource = GetComponent<AudioSource>();
            clickClips = template.flashlightClips;
            deadClip = template.outOfBatteriesClip;

            // Aim the beam from the model's lens point, or from the model itself when it has none.
            lensPoint = model.transform.Find("LensPoint") ?? model.transform;

            // Find the lens material slot, which is lit through its emissive colour.
            var mr = model.GetComponentInChildren<MeshRenderer>();
            var slots = mr.sharedMaterials;
            // The loop has no break, so if several slots match, the last one wins.
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null && slots[i].name.StartsWith("M_HL_Lens"))
                {
                    lensRenderer = mr;
                    lensMaterialIndex = i;
                }

            // Clone the Pro-flashlight's bulb onto the lens point.
            beam = Instantiate(template.flashlightBulb.gameObject, lensPoint, false).GetComponent<Light>();
            beam.name = "Beam";
            beam.transform.localPosition = new Vector3(0f, 0f, 0.05f); // just ahead of the lens
            beam.transform.localRotation = Quaternion.identity;
            // Stays off until SetLit, which Start calls with the synced use state.
            beam.enabled = false;

            // Read the flashlight's own intensity and range; ApplyBeam writes them back in candela.
            var src = template.flashlightBulb;
            baseCandela = src.intensity;
            var hd = src.GetComponent<HDAdditionalLightData>();
            baseRange = (hd != null) ? hd.range : src.range;
            ApplyBeam(beam, baseCandela, baseRange);

            // A faint glow at the lens, switched together with the beam.
            if (template.flashlightBulbGlow != null)
            {
                glow = Instantiate(template.flashlightBulbGlow.gameObject, lensPoint, false).GetComponent<Light>();
                glow.name = "LensGlow";
                glow.transform.localPosition = new Vector3(0f, 0f, 0.03f);
                glow.enabled = false;
                glow.color = Warm;
                var gHd = glow.GetComponent<HDAdditionalLightData>();
                if (gHd != null) gHd.color = Warm;
            }

            // Put the beam and its children on the item's own layer.
            foreach (var t in beam.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = gameObject.layer;
        }

        // Shapes a spot light through HDRP's own data: pyramid shape, cookie, intensity in candela,
        // range, warm colour and fog dimmer, with the legacy values as a fallback.
        internal static void ApplyBeam(Light l, float candela, float range)
        {
            // Both settings are clamped here, so out-of-range config values never reach the light.
            float aspect = Mathf.Clamp(Plugin.BeamAspect.Value, 1f, 4f);
            float width = Mathf.Clamp(Plugin.BeamAngle.Value, 10f, 160f);

            // The spot angle handed to HDRP, derived from the configured angle and the aspect ratio.
            float height = 2f * Mathf.Atan(Mathf.Tan(width * 0.5f * Mathf.Deg2Rad) / aspect) * Mathf.Rad2Deg;

            var hd = l.GetComponent<HDAdditionalLightData>();
            if (hd != null)
            {
                hd.spotLightShape = SpotLightShape.Pyramid;
                hd.aspectRatio = aspect;
                // Example: a 90° angle at aspect 2 gives 2 × atan(tan 45° / 2) = 2 × 26.57° ≈
                // 53.1°.
                hd.SetSpotAngle(height, 0f);
                hd.SetCookie(Cookie);
                hd.lightUnit = LightUnit.Candela;
                hd.intensity = candela * Plugin.Brightness.Value;
                hd.range = range * Plugin.Range.Value;
                hd.color = Warm;
                // How visibly this lamp shows in fog and haze.
                hd.volumetricDimmer = Mathf.Clamp01(Plugin.FogGlow.Value);
            }
            else
            {
                l.spotAngle = width;
                l.range = range * Plugin.Range.Value;
            }

            // Written in both branches so that beam.intensity always holds candela × Brightness.
            // Start and ApplyAll read it back as the base for flicker and close-up dimming.
            l.intensity = candela * Plugin.Brightness.Value;
            l.color = Warm;
        }

        internal static void ApplyAll()
        {
            // Keep the shared prefab in step too.
            if (Registry.Prefab != null)
            {
                var p = Registry.Prefab.GetComponent<HeadlampItem>();
                if (p != null && p.beam != null) ApplyBeam(p.beam, p.baseCandela, p.baseRange);
            }
            // The null check covers a destroyed lamp that is still listed.
            foreach (var h in All)
            {
                if (h == null || h.beam == null) continue;
                ApplyBeam(h.beam, h.baseCandela, h.baseRange);
                // LateUpdate scales the beam from this value.
                h._beamIntensity = h.beam.intensity;
            }
        }

        // A round, feathered beam cookie, built once and shared.
        internal static Texture2D Cookie
        {
            get
            {
                if (_cookie != null) return _cookie;
                const int n = 256;
                // Linear colour space with mipmaps, so the trilinear filter has levels to blend
                // across.
                var tex = new Texture2D(n, n, TextureFormat.RGBAHalf, true, true)
                {
                    name = "HeadlampBeamCookie",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 0
                };
                var c = new Color[n * n];
                for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Sample at pixel centres.
                    float u = (x + 0.5f) / n * 2f - 1f;
                    float v = (y + 0.5f) / n * 2f - 1f;
                    float a = Falloff(Mathf.Sqrt(u * u + v * v));
                    c[y * n + x] = new Color(a, a, a, a);
                }
                tex.SetPixels(c);
                // Rebuilds the mip chain from the new pixels and keeps the texture readable.
                tex.Apply(true, false);
                // The static cache outlives scenes. Without this flag an unused-asset sweep could
                // unload it, and _cookie would then compare as null and be rebuilt.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _cookie = tex;
            }
        }

        // Full out to 0.45 of the radius, then a cosine descent (raised to the power 1.2) to nothing at 0.98.
        internal static float Falloff(float r)
        {
            if (r <= 0.45f) return 1f;
            if (r >= 0.98f) return 0f;
            // Example: r = 0.715 is halfway through the descent. cos(π/4) ≈ 0.707, and raised to
            // 1.2 that gives ≈ 0.66.
            return Mathf.Pow(Mathf.Cos((r - 0.45f) / 0.53f * Mathf.PI * 0.5f), 1.2f);
        }

        public override void Start()
        {
            base.Start();
            All.Add(this);
            // Capture the beam's intensity and culling mask before anything can change them.
            if (beam != null)
            {
                _beamIntensity = beam.intensity;
                _cullMask = beam.cullingMask;
                // The beam's local pose, restored whenever it is not following the camera.
                _beamLocalPos = beam.transform.localPosition;
                _beamLocalRot = beam.transform.localRotation;
            }
            // Renderer.materials returns this renderer's own copies, so the emissive change in
            // SetLit stays on this lamp.
            if (lensRenderer != null && lensMaterialIndex >= 0) _lensMat = lensRenderer.materials[lensMaterialIndex];
            // A lamp with no battery data starts non-empty at full charge.
            if (insertedBattery == null) insertedBattery = new Battery(false, 1f);
            // Matches the light to the synced use state, without a click.
            SetLit(isBeingUsed, false);
        }

        // Release the shadow keep if this lamp still holds it.
        public override void OnDestroy()
        {
            All.Remove(this);
            if (_ownShadow) { OwnShadow.Release(); _ownShadow = false; }
            base.OnDestroy();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            SetLit(used, true);
        }

        public override void UseUpBatteries()
        {
            base.UseUpBatteries();
            // Switches off silently. The dead clip below takes the place of the click.
            SetLit(false, false);
            if (audioSource != null && deadClip != null) audioSource.PlayOneShot(deadClip);
        }

        // For a press that asked to switch on with no charge, where UseUpBatteries (and so the dead
        // clip it plays) never ran.
        internal void PlayDead()
        {
            if (audioSource != null && deadClip != null) audioSource.PlayOneShot(deadClip, 0.8f);
        }

        // `sound` is false where this follows the item's own state rather than the player's input.
        internal void SetLit(bool on, bool sound)
        {
            if (beam != null) beam.enabled = on;
            if (glow != null) glow.enabled = on;
            // The lens glows off its emissive colour, not off the Light above.
            if (_lensMat != null)
            {
                _lensMat.SetColor("_EmissiveColor", on ? Warm * LensGlow : Color.black);
            }
            // The click and the noise follow only player input.
            if (sound && audioSource != null && clickClips != null && clickClips.Length > 0)
            {
                audioSource.pitch = 1.15f; // a touch sharper than a flashlight
                audioSource.PlayOneShot(clickClips[Random.Range(0, clickClips.Length)]);
                // Noise with radius 7 and loudness 0.4 at the lamp. The second-to-last flag is
                // true only inside the elevator with the hangar doors closed.
                if (RoundManager.Instance != null)
                    RoundManager.Instance.PlayAudibleNoise(transform.position, 7f, 0.4f, 0,
                        isInElevator && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed, 0);
            }
        }

        public override void LateUpdate()
        {
            WornFix.Apply(this);
            base.LateUpdate();

            var local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            // First person: the beam is on and the lamp is worn by the local player.
            bool firstPerson = beam != null && beam.enabled && local != null && playerHeldBy == local && IsWorn && local.gameplayCamera != null;

            // The shadow keep is held only while in first person and released as soon as that ends.
            if (beam != null) OwnShadow.SetBeam(beam, _cullMask, firstPerson);
            // _ownShadow marks that this lamp called Keep. Release then runs only for a lamp that
            // did, and only once, on the frame it leaves first person.
            if (firstPerson) { OwnShadow.Keep(local); _ownShadow = true; }
            else if (_ownShadow) { OwnShadow.Release(); _ownShadow = false; }

            // This comes after the shadow handling so that a lamp switching off still gives up the
            // keep.
            if (beam == null || !beam.enabled) return;

            // In first person the beam follows the camera, tilted by the setting; otherwise it keeps its local pose.
            if (firstPerson)
            {
                var cam = local.gameplayCamera.transform;
                // Places the beam 0.25 m ahead of and 0.06 m above the camera. A positive tilt
                // pitches the beam down.
                beam.transform.SetPositionAndRotation(
                    cam.position + cam.forward * 0.25f + cam.up * 0.06f,
                    cam.rotation * Quaternion.Euler(Plugin.FirstPersonTilt.Value, 0f, 0f));
            }
            else
            {
                beam.transform.localPosition = _beamLocalPos;
                beam.transform.localRotation = _beamLocalRot;
            }

            float factor = 1f;
            if (insertedBattery != null && insertedBattery.charge < FlickerBelow)
            {
                // Time × 9 scrolls the noise quickly, and the instance ID offsets each lamp so
                // they don't flicker together. Below 0.35 the beam drops to 15%, otherwise to 85%.
                factor = Mathf.PerlinNoise(Time.time * 9f, GetInstanceID() * 0.01f) < 0.35f ? 0.15f : 0.85f;
            }
            factor *= CloseUpFactor();
            // Recomputed from the stored base each frame, so the factors never compound. Example:
            // a base of 1000 with a 0.15 flicker and a 0.5 close-up factor gives 75.
            beam.intensity = _beamIntensity * factor;
        }

        // Dims the beam as a surface closes in ahead of it, easing towards the target.
        private float CloseUpFactor()
        {
            float near = Plugin.CloseUp.Value;
            float target = 1f;
            // A CloseUp of 0.05 m or less turns the check off, and the factor then eases back to
            // 1.
            if (near > 0.05f && StartOfRound.Instance != null
                && Physics.Raycast(beam.transform.position, beam.transform.forward,
                    out var hit, near, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                // Example: near 2 m and a wall 0.5 m ahead gives 0.25, which is clamped up to 0.3.
                target = Mathf.Clamp(hit.distance / near, 0.3f, 1f);
            }
            // At 3 per second, going from 1 down to 0.3 takes about 0.23 s.
            _near = Mathf.MoveTowards(_near, target, Time.deltaTime * 3f);
            return _near;
        }

        // The item's own mesh renderer, found once.
        private MeshRenderer _firstMesh;
        internal bool MeshShown
        {
            get
            {
                if (_firstMesh == null) _firstMesh = mainObjectRenderer != null ? mainObjectRenderer : GetComponentInChildren<MeshRenderer>(true);
                // With no mesh found, the lamp counts as shown.
                return _firstMesh == null || _firstMesh.enabled;
            }
        }

        // Held in Reserved Items rather than equipped in hand.
        internal bool IsWorn
        {
            get
            {
                if (playerHeldBy == null) return false;
                if (!ReservedPlayerData.allPlayerData.TryGetValue(playerHeldBy, out var data)) return false;
                // Must be in the reserved slot and not the selected item, since a selected item
                // would be in hand.
                return data.IsItemInReservedItemSlot(this) && data.currentlySelectedItem != this;
            }
        }

        // The headlamp a player has: in the reserved slot, in hand, or in any of the item slots.
        internal static HeadlampItem FindOn(PlayerControllerB p)
        {
            // Search order is reserved slot, then hand, then item slots, and the first headlamp
            // found wins. The reserved lookup is skipped when the slot data is missing or the slot
            // is not unlocked.
            if (ReservedPlayerData.allPlayerData.TryGetValue(p, out var data)
                && Slot.Data != null
                && ReservedItemSlotCore.SessionManager.TryGetUnlockedItemSlotData(Slot.Data.slotName, out var slot))
            {
                if (data.GetReservedItem(slot) is HeadlampItem reserved) return reserved;
            }
            if (p.currentlyHeldObjectServer is HeadlampItem held) return held;
            foreach (GrabbableObject item in p.ItemSlots)
                if (item is HeadlampItem headlamp) return headlamp;
            return null;
        }
    }
}
