/*
 * Drives the headlamp plugin through simulated rounds with xUnit facts. Each test builds a local
 * player through the Lethal base and wears a lamp in the reserved slot. It then presses H through
 * the input system and steps frames, checking the lamp's lit state, sounds, noise, battery drain,
 * beam pose and shadow layers. Worn sets _player, so tests that read _player call it first. Plugin
 * config values changed by a test are put back in finally blocks, because the plugin and its
 * prefab are loaded once and shared by every test.
 */
using System.Linq;
using GameNetcodeStuff;
using Headlamp;
using ReservedItemSlotCore.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

public class HeadlampUseTests : Lethal
{
    /// <summary>
    /// Set only by Worn; xUnit makes a new instance per test, so it is null in tests that never
    /// call Worn.
    /// </summary>
    private PlayerControllerB _player;

    // The local player in a round, wearing a new lamp in the reserved slot.
    private HeadlampItem Worn()
    {
        StartRound(_player = MakePlayer());
        HeadlampItem lamp = NewLamp();
        // Failing here, rather than at a later assertion, shows that the reserved slot refused the
        // lamp.
        Assert.True(ReservedPlayerData.allPlayerData[_player].PickUp(lamp));
        Frames();
        return lamp;
    }

    private static void PressH()
    {
        InputAction.Press("<Keyboard>/h");
        Frames();
    }

    /// <summary>
    /// Positions come from transform math, so they are compared within 1e-4 rather than exactly.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4f;

    [Fact]
    public void Toggle_key_switches_the_lamp_through_its_own_use_with_a_click_and_a_noise()
    {
        HeadlampItem lamp = Worn();
        PressH();
        Assert.True(lamp.isBeingUsed && lamp.beam.enabled && lamp.glow.enabled);
        // Exactly one sound is recorded when switching on: the Pro-flashlight's first click clip,
        // with the values 1 and 1.15 as the fake source records them.
        Assert.Equal((Pro.flashlightClips[0], 1f, 1.15f), lamp.audioSource.Played.Single());
        var noise = RoundManager.Instance.Noises.Single();
        // Switching on also raises exactly one noise, with range 7 and loudness 0.4.
        Assert.Equal((7f, 0.4f), (noise.range, noise.loudness));
        PressH();
        Assert.False(lamp.isBeingUsed || lamp.beam.enabled || lamp.glow.enabled);
    }

    [Fact]
    public void Toggle_key_does_nothing_while_blocked_and_an_empty_lamp_plays_its_dead_clip()
    {
        HeadlampItem lamp = Worn();
        var build = Make("Build").AddComponent<ShipBuildModeManager>();
        // Sets one blocking condition, presses H, clears the condition, then checks the lamp
        // stayed off, so each case starts from an unlit lamp.
        void Blocked(System.Action on, System.Action off)
        {
            on();
            PressH();
            off();
            Assert.False(lamp.isBeingUsed);
        }
        Blocked(() => _player.isPlayerDead = true, () => _player.isPlayerDead = false);
        Blocked(() => _player.isTypingChat = true, () => _player.isTypingChat = false);
        Blocked(() => _player.inTerminalMenu = true, () => _player.inTerminalMenu = false);
        Blocked(() => _player.quickMenuManager.isMenuOpen = true, () => _player.quickMenuManager.isMenuOpen = false);
        Blocked(() => _player.isGrabbingObjectAnimation = true, () => _player.isGrabbingObjectAnimation = false);
        Blocked(() => build.InBuildMode = true, () => build.InBuildMode = false);
        // Disabling the StartOfRound component counts as not being in a round.
        Blocked(() => round.enabled = false, () => round.enabled = true);
        // Blocked presses make no sound at all, not even the dead clip.
        Assert.Empty(lamp.audioSource.Played);

        // An empty battery with charge 0: the press leaves the lamp off and plays only the dead
        // clip at volume 0.8.
        lamp.insertedBattery = new Battery(true, 0f);
        PressH();
        Assert.False(lamp.isBeingUsed);
        Assert.Equal((lamp.deadClip, 0.8f), (lamp.audioSource.Played.Single().clip, lamp.audioSource.Played.Single().volume));
    }

    [Fact]
    public void Unavailable_says_why_the_player_cannot_switch()
    {
        PlayerControllerB p = MakePlayer();
        StartRound(p);
        // Returns a reason string, or null when switching is possible; a lamp in ordinary slot 0
        // counts as being on the player.
        Assert.Equal("not in a game", Keys.Unavailable(null));
        Assert.Equal("no headlamp on you", Keys.Unavailable(p));
        p.ItemSlots[0] = NewLamp();
        Assert.Null(Keys.Unavailable(p));
        p.isPlayerDead = true;
        Assert.Equal("you're dead", Keys.Unavailable(p));
    }

    [Fact]
    public void With_InputUtils_the_key_is_its_Toggle_action()
    {
        HeadlampItem lamp = Worn();
        // Keys is disabled before Init so the InputUtils path rebuilds the action; the flag is
        // reset in finally so other tests use the plain key.
        Keys.Enable(false);
        Plugin.InputUtilsLoaded = true;
        try
        {
            Keys.Init();
            Keys.Enable(true);
            Assert.Same(HeadlampInputs.Instance.Toggle, Keys.ToggleAction);
            Assert.Equal("<Keyboard>/h", Keys.ToggleAction.bindings[0].path);
            PressH();
            Assert.True(lamp.isBeingUsed);
        }
        finally { Plugin.InputUtilsLoaded = false; }
    }

    [Fact]
    public void Battery_drains_in_Battery_minutes_flickers_below_a_tenth_then_goes_dead()
    {
        HeadlampItem lamp = Worn();
        PressH();
        // One more frame so that full is read after the beam has come on.
        Frames();
        float full = lamp.beam.intensity;
        // After 9.5 minutes lit, 0.05 of the charge is left, which matches a linear drain over 10
        // minutes: 1 - 9.5/10 = 0.05.
        Engine.RunFrame(60f * 9.5f);
        Assert.Equal(0.05f, lamp.insertedBattery.charge, 3);
        var seen = new System.Collections.Generic.HashSet<float>();
        for (int i = 0; i < 20; i++)
        {
            Engine.RunFrame(0.5f);
            // Ratios are rounded to 4 places so float noise does not add near-duplicate values to
            // the set.
            seen.Add(System.MathF.Round(lamp.beam.intensity / full, 4));
        }
        // Below a tenth of the charge, the intensity only ever takes 0.15 or 0.85 of full.
        Assert.Equal(new[] { 0.15f, 0.85f }, seen.OrderBy(f => f));
        Engine.RunFrame(60f);
        Assert.False(lamp.isBeingUsed || lamp.beam.enabled);
        Assert.True(lamp.insertedBattery.empty);
        // Only two clips play over the whole run: the switch-on click, then the dead clip when the
        // charge runs out.
        Assert.Equal(new[] { Pro.flashlightClips[0], lamp.deadClip }, lamp.audioSource.Played.Select(p => p.clip));
    }

    /// <summary>
    /// Gives the player a replacementModelShadow object; its renderer starts on layer 6, moves to 3
    /// while worn and returns to 6 when the lamp is held.
    /// </summary>
    private class Suit : MonoBehaviour
    {
        public GameObject replacementModelShadow;
    }

    [Fact]
    public void First_person_beam_follows_the_camera_and_own_shadows_move_to_layer_3()
    {
        HeadlampItem lamp = Worn();
        Renderer Shadow(string name, Transform parent, int layer = 0)
        {
            GameObject go = Make(name, parent);
            go.layer = layer;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            return r;
        }
        // Body and Suit are shadow-only and get tagged; Arm sits under thisPlayerModelArms and
        // Solid has a collider, so both stay on layer 0.
        Renderer body = Shadow("Body", _player.transform), arm = Shadow("Arm", _player.thisPlayerModelArms.transform);
        Renderer solid = Shadow("Solid", _player.transform), suit = Shadow("Suit", Make("SuitShadow").transform, 6);
        solid.gameObject.AddComponent<BoxCollider>();
        _player.gameObject.AddComponent<Suit>().replacementModelShadow = suit.transform.parent.gameObject;
        int prefabMask = lamp.beam.cullingMask;

        PressH();
        Transform cam = _player.gameplayCamera.transform, beam = lamp.beam.transform;
        // The first-person beam sits 0.25 ahead of and 0.06 above the camera, tilted 6 degrees
        // about the camera's x axis.
        Assert.True(Near(cam.position + cam.forward * 0.25f + cam.up * 0.06f, beam.position));
        Assert.True(Near(cam.rotation * Quaternion.Euler(6f, 0f, 0f) * Vector3.forward, beam.forward));
        // Bit 8 is layer 3 (1 << 3), so the lit beam ignores the player's own tagged shadows.
        Assert.Equal(prefabMask & ~8, lamp.beam.cullingMask);
        Assert.Equal(new[] { 3, 0, 0, 3 }, new[] { body, arm, solid, suit }.Select(r => r.gameObject.layer));

        // A renderer added later is not tagged on the next frame, but is tagged after half a
        // second more.
        Renderer late = Shadow("Late", _player.transform);
        Frames();
        Assert.Equal(0, late.gameObject.layer);
        Engine.RunFrame(0.5f);
        Assert.Equal(3, late.gameObject.layer);

        // Holding the lamp in hand undoes the tagging (the suit returns to 6), restores the prefab
        // mask and puts the beam back at local (0, 0, 0.05).
        ReservedPlayerData.allPlayerData[_player].Select(lamp);
        Frames();
        Assert.Equal(new[] { 0, 6, 0 }, new[] { body, suit, late }.Select(r => r.gameObject.layer));
        Assert.Equal(prefabMask, lamp.beam.cullingMask);
        Assert.True(Near(new Vector3(0f, 0f, 0.05f), beam.localPosition));

        // Putting it back in the reserved slot while still lit retags the body; switching off then
        // restores both the layer and the mask.
        ReservedPlayerData.allPlayerData[_player].Select(null);
        Frames();
        Assert.Equal(3, body.gameObject.layer);
        PressH();
        Assert.Equal((0, prefabMask), (body.gameObject.layer, lamp.beam.cullingMask));
    }

    [Fact]
    public void OwnShadowRule_tags_only_visible_shadow_only_renderers_outside_the_arms()
    {
        // Only this argument set is tagged; each false case below changes one argument from it.
        Assert.True(OwnShadowRule.ShouldTag(true, true, true, false, false, 0, 1 | 8));
        Assert.False(OwnShadowRule.ShouldTag(false, true, true, false, false, 0, 1 | 8));
        Assert.False(OwnShadowRule.ShouldTag(true, false, true, false, false, 0, 1 | 8));
        Assert.False(OwnShadowRule.ShouldTag(true, true, false, false, false, 0, 1 | 8));
        Assert.False(OwnShadowRule.ShouldTag(true, true, true, true, false, 0, 1 | 8));
        Assert.False(OwnShadowRule.ShouldTag(true, true, true, false, true, 0, 1 | 8));
        // Layer 3 is already the tag layer, so it is rejected even with every mask bit set.
        Assert.False(OwnShadowRule.ShouldTag(true, true, true, false, false, 3, -1));
        Assert.False(OwnShadowRule.ShouldTag(true, true, true, false, false, 0, 8));
        Assert.False(OwnShadowRule.ShouldTag(true, true, true, false, false, 0, 1));
        // BeamMask with true clears bit 8 from -1, giving -9; with false the mask is unchanged.
        Assert.Equal((-9, -1), (OwnShadowRule.BeamMask(-1, true), OwnShadowRule.BeamMask(-1, false)));
    }

    [Fact]
    public void A_wall_close_ahead_dims_the_beam_gently_and_softening_0_05_turns_it_off()
    {
        StartRound(MakePlayer());
        HeadlampItem lamp = NewLamp();
        // The lamp is switched on directly through its use, without being worn.
        lamp.UseItemOnClient();
        Frames();
        float full = lamp.beam.intensity;
        GameObject wall = Make("Wall");
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        wall.transform.position = lamp.beam.transform.position + new Vector3(0f, 0f, 0.6f);
        Frames();
        // A wall 0.6 ahead first dims the beam only to 0.94 of full, then to 0.3 after a second,
        // so the dimming eases in over time.
        Assert.Equal(0.94f, lamp.beam.intensity / full, 3);
        Engine.RunFrame(1f);
        Assert.Equal(0.3f, lamp.beam.intensity / full, 3);

        // Restored to NewCloseUp in finally so other tests see the default.
        Plugin.CloseUp.Value = 0.05f;
        try
        {
            Engine.RunFrame(0.1f);
            Assert.Equal(0.6f, lamp.beam.intensity / full, 3);
        }
        finally { Plugin.CloseUp.Value = Plugin.NewCloseUp; }
        Object.Destroy(wall);
        Engine.RunFrame(1f);
        // One second after the wall is removed, the beam is back at full.
        Assert.Equal(full, lamp.beam.intensity, 3);
    }

    [Fact]
    public void Beam_settings_reapply_to_every_lamp_and_the_prefab_at_once_others_do_not()
    {
        StartRound(MakePlayer());
        HeadlampItem lamp = NewLamp();
        Light prefabBeam = Registry.Prefab.GetComponent<HeadlampItem>().beam;
        try
        {
            Plugin.Brightness.Value = 0.7f;
            Plugin.BeamAngle.Value = 60f;
            // Pro's bulb is 800, so Brightness 0.7 gives 0.7 * 800 = 560 on both the live lamp and
            // the prefab, with no frame in between.
            Assert.Equal(560f, lamp.beam.intensity, 2);
            Assert.Equal(560f, prefabBeam.intensity, 2);
            Assert.Equal(lamp.beam.spotAngle, prefabBeam.spotAngle);
            // A requested angle of 60 ends up below 40 for the spot, and the same on the prefab.
            Assert.True(lamp.beam.spotAngle < 40f);
            lamp.beam.intensity = 1f;
            // Changing an unrelated setting must not reapply brightness, so the hand-set intensity
            // of 1 survives.
            Plugin.FirstPersonTilt.Value = 10f;
            Assert.Equal(1f, lamp.beam.intensity);
        }
        finally
        {
            Plugin.Brightness.Value = Plugin.NewBrightness;
            Plugin.BeamAngle.Value = Plugin.NewAngle;
            Plugin.FirstPersonTilt.Value = 6f;
        }
    }

    [Fact]
    public void Worn_lamp_sits_on_the_head_bone_and_shows_while_the_hand_and_floor_stay_the_games()
    {
        HeadlampItem lamp = Worn();
        Transform head = _player.transform.Find("spine.003").Find("spine.004");
        // A worn lamp sits at the head bone plus HolsterFit.Position, rotated by the head.
        Assert.True(Near(head.position + head.rotation * HolsterFit.Position, lamp.transform.position));
        Assert.True(lamp.MeshShown);

        ReservedPlayerData.allPlayerData[_player].Select(lamp);
        Frames();
        Assert.True(Near(_player.localItemHolder.position, lamp.transform.position));
        // When held, the lamp tracks localItemHolder every frame, not just at the moment it is
        // selected.
        _player.localItemHolder.position = new Vector3(1f, 1f, 1f);
        Frames();
        Assert.True(Near(new Vector3(1f, 1f, 1f), lamp.transform.position));
    }

    [Fact]
    public void Setup_lights_the_last_lens_material_warm_and_back_to_black()
    {
        GameObject model = Make("Model");
        Material lens = new Material { name = "M_HL_Lens" };
        // Two names contain the lens name; index 2 is chosen as the last match, not the first.
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = "M_HL_Lens_Old" }, new Material { name = "M_HL_Body" }, lens };
        GameObject go = Make("Lamp");
        go.AddComponent<AudioSource>();
        var lamp = go.AddComponent<HeadlampItem>();
        lamp.Setup(Pro, model);
        Assert.Equal(2, lamp.lensMaterialIndex);
        Frames();
        // renderer.materials gives per-renderer instances, so lighting changes the lamp's own copy
        // while the shared lens keeps its default colour.
        Material own = lamp.lensRenderer.materials[2];
        lamp.SetLit(true, false);
        // Lit emission is the warm colour (1, 0.86, 0.64) scaled by 12; unlit it is black.
        Assert.Equal(new Color(1f, 0.86f, 0.64f) * 12f, own.GetColor("_EmissiveColor"));
        Assert.Equal(default, lens.GetColor("_EmissiveColor"));
        lamp.SetLit(false, false);
        Assert.Equal(Color.black, own.GetColor("_EmissiveColor"));
    }
}
