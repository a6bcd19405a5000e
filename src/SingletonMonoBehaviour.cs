using UnityEngine;

/// <summary>A behaviour of which one instance runs: the engine's Awake makes it the Instance.</summary>
public abstract class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; private set; }

    protected void Awake()
    {
        Instance = (T)this;
        singletonCreated();
    }

    protected void OnDestroy()
    {
        singletonDestroy();
    }

    protected virtual void singletonCreated()
    {
    }

    protected virtual void singletonDestroy()
    {
    }
}
