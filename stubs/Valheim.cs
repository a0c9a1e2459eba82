// Stand-in for the Valheim game types the HeadLamp plugin uses: players and their network views; no game runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    // Host side: false while the player types in chat or sits in a menu.
    public bool m_takeInput = true;
    private bool _dead;

    public bool IsDead() => _dead;

    private bool TakeInput() => m_takeInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    // Host side: the game calls it when the player dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => _dead = true;
}

// The networked state of one object; two players' views share one when they show the same player.
public class ZDO
{
    private readonly Dictionary<string, bool> _bools = new();
    public bool GetBool(string name, bool defaultValue = false) => _bools.GetValueOrDefault(name, defaultValue);
    public void Set(string name, bool value) => _bools[name] = value;
}

public class ZNetView : MonoBehaviour
{
    // Host side: the object's ZDO and whether this client owns it.
    public ZDO m_zdo = new();
    public bool m_isOwner = true;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_isOwner;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    public void Destroy(GameObject go) => Object.Destroy(go);
}
