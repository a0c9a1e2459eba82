using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace Headlamp;

/// <summary>
/// Decides which of the local player's shadow-only renderers move to a separate layer, and
/// which layer your own lamp's beam leaves out, so your own body casts no shadow in your own beam.
/// </summary>
public static class OwnShadowRule
{
    /// <summary>The layer the local player's shadow renderers are moved to.</summary>
    public const int Layer = 3;

    public static readonly int[] Reserved = { 31, 23, 17, 27, 20, 4 };

    /// <summary>Only enabled, active, shadow-only renderers outside the arms and without a collider,
    /// on a layer the camera draws, and only while the camera also draws <see cref="Layer"/>.</summary>
    public static bool ShouldTag(bool shadowsOnly, bool enabled, bool active, bool isArms, bool hasCollider,
                                 int ownLayer, int cameraMask)
        => shadowsOnly && enabled && active && !isArms && !hasCollider
           && ownLayer != Layer && (cameraMask & (1 << ownLayer)) != 0 && (cameraMask & (1 << Layer)) != 0;

    /// <summary>Your own lamp's beam mask: the prefab's, minus <see cref="Layer"/>.</summary>
    public static int BeamMask(int prefabMask, bool own) => own ? prefabMask & ~(1 << Layer) : prefabMask;
}

internal static class OwnShadow
{
    internal static int Layer => OwnShadowRule.Layer;
    /// <summary>
    /// Maps each renderer this class moved to the layer it had before, which is restored later.
    /// </summary>
    private static readonly Dictionary<Renderer, int> Saved = new Dictionary<Renderer, int>();
    private static readonly List<Renderer> Candidates = new List<Renderer>();
    private static readonly Dictionary<System.Type, FieldInfo> ShadowField = new Dictionary<System.Type, FieldInfo>();
    private static PlayerControllerB _player;
    private static float _nextScan;

    internal static void Keep(PlayerControllerB local)
    {
        // When the local player changes, the previous player's renderers get their layers back
        // before tracking starts again.
        if (_player != local) { Release(); _player = local; _nextScan = 0f; }
        // The full rescan runs at most every 0.5 s of unscaled time, independent of
        // Time.timeScale. The per-renderer check below runs on every call.
        if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.5f; Rescan(local); }

        var camera = local.gameplayCamera;
        // Without a camera the mask is 0, so ShouldTag fails and every tracked renderer is
        // restored.
        int mask = camera != null ? camera.cullingMask : 0;
        var arms = local.thisPlayerModelArms;
        foreach (var r in Candidates)
        {
            if (r == null) continue;
            bool tracked = Saved.TryGetValue(r, out int own);
            int current = r.gameObject.layer;
            if (tracked && current != Layer) { Saved.Remove(r); tracked = false; } // a mod re-tagged it: let it drop, re-save from here
            if (!tracked) own = current;

            bool want = OwnShadowRule.ShouldTag(
                r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, r.enabled,
                r.gameObject.activeInHierarchy, arms != null && r.transform.IsChildOf(arms.transform),
                r.GetComponent<Collider>() != null, own, mask);
            // The original layer is saved before the renderer is moved, so it can always be put
            // back.
            if (want && !tracked) { Saved[r] = own; r.gameObject.layer = Layer; }
            else if (!want && tracked) { r.gameObject.layer = own; Saved.Remove(r); }
        }
    }

    /// <summary>Collects the player's own renderers plus those under any component's
    /// "replacementModelShadow" field (read by reflection, cached per type), and restores the
    /// layer of saved renderers that are gone.</summary>
    private static void Rescan(PlayerControllerB local)
    {
        Candidates.Clear();
        Candidates.AddRange(local.GetComponentsInChildren<Renderer>(true));
        foreach (var mb in local.GetComponents<MonoBehaviour>())
        {
            if (mb == null) continue;
            var t = mb.GetType();
            // A null result is cached too, so a type without the field is reflected only once.
            if (!ShadowField.TryGetValue(t, out FieldInfo f)) ShadowField[t] = f = AccessField(t, "replacementModelShadow");
            if (f == null) continue;
            if (f.GetValue(mb) is GameObject go && go != null)
                Candidates.AddRange(go.GetComponentsInChildren<Renderer>(true));
        }
        // Gone entries are gathered first, because removing from Saved while enumerating it would
        // throw.
        var gone = new List<Renderer>();
        foreach (var kv in Saved)
            if (kv.Key == null || !Candidates.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (var r in gone)
        {
            // A renderer is restored only if it is still on Layer; one moved elsewhere meanwhile
            // keeps its new layer.
            if (r != null && r.gameObject.layer == Layer) r.gameObject.layer = Saved[r];
            Saved.Remove(r);
        }
    }

    private static FieldInfo AccessField(System.Type t, string name)
    {
        // DeclaredOnly combined with walking base types finds private fields declared on base
        // classes. The walk stops at MonoBehaviour.
        const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
        for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            var fi = t.GetField(name, f);
            // Only a GameObject-typed field counts; a field of the same name with another type is
            // ignored.
            if (fi != null && fi.FieldType == typeof(GameObject)) return fi;
        }
        return null;
    }

    internal static void Release()
    {
        foreach (var kv in Saved)
            if (kv.Key != null && kv.Key.gameObject.layer == Layer) kv.Key.gameObject.layer = kv.Value;
        Saved.Clear();
        // Clearing _player makes the next Keep call rescan from scratch.
        Candidates.Clear();
        _player = null;
    }

    internal static bool Active => Saved.Count > 0;

    /// <summary>Written only on a change.</summary>
    internal static void SetBeam(Light beam, int prefabMask, bool own)
    {
        int mask = OwnShadowRule.BeamMask(prefabMask, own);
        // BeamMask example: a prefab mask of -1 (every layer) gives -9 for your own lamp, clearing
        // bit 3 (value 8); other players' lamps keep -1.
        if (beam.cullingMask != mask) beam.cullingMask = mask;
    }
}
