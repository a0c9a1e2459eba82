/*
 * Per-player component that shows or hides that player's lamp every frame, based on the bool
 * stored under EnabledKey in the player's ZDO. When the flag is on, it instantiates the shared
 * prefab under the humanoid head bone and applies the current settings. When the flag is off, the
 * player is dead, or the component is disabled or destroyed, it removes the light. A static
 * registry of live instances lets RefreshLights and Shutdown reach every player's lamp. For the
 * local player it also mirrors the state into HeadLamp.HeadLampSwitchedOn and
 * HeadLamp.fxHeadLampInstance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadLamp
{
    public class PlayerHeadLamp : MonoBehaviour
    {
        /// <summary>
        /// Entries are added in Awake and removed in OnDestroy.
        /// </summary>
        private static readonly List<PlayerHeadLamp> instances = new List<PlayerHeadLamp>();
        internal const string EnabledKey = "HeadLamp.Enabled";

        private Player player;
        private ZNetView view;
        private GameObject lightInstance;

        private void Awake()
        {
            player = GetComponent<Player>();
            view = GetComponent<ZNetView>();
            instances.Add(this);
        }

        internal static void Shutdown()
        {
            // Iterates a copy so the loop stays valid if the list changes while it runs.
            foreach (PlayerHeadLamp instance in instances.ToArray())
            {
                // Disabling runs OnDisable at once and removes the light, while Destroy of the
                // component itself is deferred to the end of the frame.
                instance.enabled = false;
                UnityEngine.Object.Destroy(instance);
            }

            HeadLamp.HeadLampSwitchedOn = false;
        }

        private void LateUpdate()
        {
            // IsValid is checked before GetZDO. A missing key reads as off.
            bool isOn = view != null && view.IsValid() && !player.IsDead() && view.GetZDO().GetBool(EnabledKey, false);

            if (player == Player.m_localPlayer)
            {
                HeadLamp.HeadLampSwitchedOn = isOn;
            }

            if (!isOn)
            {
                DestroyLight();
                return;
            }

            // No light is created when the graphics device type is Null, as on a headless process.
            if (lightInstance == null && HeadLamp.fxHeadLampPrefab != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                Animator animator = player.GetComponentInChildren<Animator>();
                // GetBoneTransform needs a humanoid avatar. Returning leaves lightInstance null,
                // so creation is retried next frame.
                if (animator == null || !animator.isHuman)
                {
                    return;
                }

                Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
                if (head == null)
                {
                    return;
                }

                // Passing false keeps the prefab's local transform relative to the head bone,
                // which the sphere offsets rely on.
                lightInstance = UnityEngine.Object.Instantiate(HeadLamp.fxHeadLampPrefab, head, false);
                lightInstance.transform.localRotation = Quaternion.Euler(0f, 270f, 180f);
                ApplySettings();
            }

            // Reassigned every frame so the static field follows this lamp after it is recreated.
            if (player == Player.m_localPlayer)
            {
                HeadLamp.fxHeadLampInstance = lightInstance;
            }
        }

        private void OnDisable()
        {
            DestroyLight();
        }

        private void OnDestroy()
        {
            instances.Remove(this);
            DestroyLight();

            if (player == Player.m_localPlayer)
            {
                HeadLamp.HeadLampSwitchedOn = false;
            }
        }

        /// <summary>
        /// Safe to call for lamps without a light, because both Update methods ignore a null
        /// object.
        /// </summary>
        internal static void RefreshLights()
        {
            foreach (PlayerHeadLamp instance in instances)
            {
                instance.ApplySettings();
            }
        }

        private void ApplySettings()
        {
            HeadLamp.UpdateLightProperties(lightInstance);
            HeadLamp.UpdateLightSphereProperties(lightInstance);
        }

        private void DestroyLight()
        {
            if (lightInstance != null)
            {
                // The static reference is cleared only when it points at this lamp, so removing
                // another player's light leaves the local one registered.
                if (HeadLamp.fxHeadLampInstance == lightInstance)
                {
                    HeadLamp.fxHeadLampInstance = null;
                }

                UnityEngine.Object.Destroy(lightInstance);
                lightInstance = null;
            }
        }
    }
}
