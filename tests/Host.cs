// The host's part for the tests: one config root per run, objects a test builds and destroys, frames and key presses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a fresh instance for each test and disposes it afterwards, so every root object a
/// test tracked is destroyed, taking children made under it along.
/// </summary>
public abstract class Host : IDisposable
{
    private readonly List<GameObject> _made = new();

    /// <summary>
    /// Runs once, before any plugin loads, so the plugins' config files go into a new temporary
    /// folder.
    /// </summary>
    static Host() => Paths.GameRootPath = Directory.CreateTempSubdirectory("headlamp-tests-").FullName;

    // Loads a plugin type once, reloading it after a test destroyed it.
    protected static T Loaded<T>(string guid, params Type[] dependencies) where T : BaseUnityPlugin
    {
        // A plugin that is still alive is reused; a dependency loads only if its GUID is not yet
        // listed.
        if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null) return (T)info.Instance;
        foreach (Type d in dependencies)
            if (!Chainloader.PluginInfos.ContainsKey(d.GetCustomAttribute<BepInPlugin>().GUID)) Chainloader.Load(d);
        return (T)Chainloader.Load(typeof(T));
    }

    protected GameObject Make(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return parent == null ? Track(go) : go;
    }

    protected GameObject Track(GameObject go)
    {
        _made.Add(go);
        return go;
    }

    protected static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame();
    }

    protected static void Press(KeyCode key, KeyCode? held = null)
    {
        // The modifier goes down before the key and comes up after it, so it is held for the key's
        // whole two frames.
        if (held is KeyCode h) Input.Press(h);
        Input.Press(key);
        Frames(2);
        Input.Release(key);
        if (held is KeyCode h2) Input.Release(h2);
    }

    public virtual void Dispose()
    {
        foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
    }
}
