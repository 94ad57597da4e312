// Stand-in for the game's singleton bases: a scene's one instance (Singleton), its networked one
// (NetworkSingleton) and one kept across scenes (SingletonPersistent). The instance registers itself
// when it wakes and clears when destroyed; a subclass that wakes or dies itself overrides Awake/OnDestroy
// and calls the base.
using System;
using Unity.Netcode;
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; private set; }

    protected Singleton(IntPtr pointer) : base(pointer) { }

    protected virtual void Awake() => Instance = (T)(object)this;

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkBehaviour
{
    public static T Instance { get; private set; }

    protected NetworkSingleton(IntPtr pointer) : base(pointer) { }

    protected virtual void Awake() => Instance = (T)(object)this;

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

/// <summary>The first one lives on through scene loads; a later one destroys itself.</summary>
public abstract class SingletonPersistent<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; private set; }

    protected SingletonPersistent(IntPtr pointer) : base(pointer) { }

    protected virtual void Awake()
    {
        if (Instance != null && !ReferenceEquals(Instance, this)) { Destroy(gameObject); return; }
        Instance = (T)(object)this;
        DontDestroyOnLoad(gameObject);
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}
