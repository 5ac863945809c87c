/*
 * Generic base for plain-class singletons: CreateInstance builds T once, and Instance returns null
 * until then. DestroyInstance runs the virtual OnDestroy hook before clearing the slot, so a later
 * CreateInstance makes a fresh object.
 */
using UnityEngine;
public class QSSingleton<T> where T : QSSingleton<T>, new()
{
    protected static T instance;
    protected QSSingleton()
    {
        if (instance != null)
        {
            throw new System.InvalidOperationException("Cannot create duplicated singleton object!");
        }
    }
    public static T Instance
    {
        get
        {
            return instance;
        }
    }
    public static void CreateInstance()
    {
        if(instance==null)
        {
            instance = new T();
        }
    }
    public static void DestroyInstance()
    {
        if (instance == null)
        {
            return;
        }
        instance.OnDestroy();
        instance = null;
    }
    public virtual void OnDestroy()
    { }
}
