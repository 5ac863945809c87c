/*
 * Frame-driven timers: each QSTimer registers itself with the QSTimerSystem singleton when
 * constructed. QSTimerSystem.Update has to be called every frame; it advances all timers and drops
 * those whose repeat count has reached zero. A timer counts time only while started, and DelayExec
 * and RepeatExec create and start one in a single call.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
public class QSTimer
{
    public delegate void Timeout(QSTimer timer);

    private Timeout OnTimeout;
    private float interval = 1f; //秒
    private int repeatCount = -1;//-1表示循环不停止
    private bool started = false;
    private float timerAccumulate = 0;
    public object[] UserData;
    public Vector3 mVec3_0 = Vector3.zero;
    public int mInt_0 = 0;
    public QSTimer(Timeout callback, float interval, int repeatCount = -1)
    {
        this.OnTimeout = callback;
        this.interval = interval;
        this.repeatCount = repeatCount;
        QSTimerSystem.Instance.AddTimer(this);
    }

    public static QSTimer DelayExec(float time, Timeout callback,params object[] userdata)
    {
        QSTimer timer = new QSTimer(callback, time, 1);
        timer.UserData = userdata;
        timer.Start();
        return timer;
    }
    public static QSTimer RepeatExec(float time, Timeout callback, int repeatCount, params object[] userdata)
    {
        QSTimer timer = new QSTimer(callback, time, repeatCount);
        timer.UserData = userdata;
        timer.Start();
        return timer;
    }
    public int RepeatCount
    {
        get { return repeatCount; }
    }
    public bool Started
    {
        get { return started; }
    }
    public void Start()
    {
        started = true;
    }
    public void Start(float interval)
    {
        this.interval = interval;
        started = true;
    }
    public void Stop()
    {
        started = false;
    }
    /// <summary>
    /// Sets repeatCount to 0 so that the system removes the timer on its next Update, optionally
    /// firing the callback one last time first.
    /// </summary>
    public void ToDelete(bool callTimeoutFunc = false)
    {
        repeatCount = 0;
        if (callTimeoutFunc)
        {
            if (OnTimeout != null)
            {
                OnTimeout(this);
            }
        }
        OnTimeout = null;
    }
    /// <summary>
    /// Adds Time.deltaTime and fires once the total reaches interval, then resets the total to zero
    /// instead of carrying the excess; with interval 1 and 0.3-second frames it fires on the fourth
    /// frame, at 1.2 seconds. A positive count drops by one before the call, so a count of 1 fires
    /// once, while a negative count never reaches zero. A null callback forces the count to 0.
    /// </summary>
    public void Update()
    {
        if (OnTimeout == null)
        {
            repeatCount = 0;
        }
        if (repeatCount == 0 || !started)
        {
            return;
        }
        timerAccumulate += Time.deltaTime;
        if (timerAccumulate >= interval)
        {
            timerAccumulate = 0;
            if (repeatCount > 0)
            {
                repeatCount--;
            }
            try
            {
                OnTimeout(this);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Catch exception:" + e);
            }
        }
    }
}


public class QSTimerSystem
{
    static QSTimerSystem instance = null;
    List<QSTimer> timerList = new List<QSTimer>();

    public QSTimerSystem()
    {

    }
    public static QSTimerSystem Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new QSTimerSystem();
            }
            return instance;
        }
    }
    public void Init()
    {

    }
    public void Clear()
    {
        timerList.Clear();
    }
    /// <summary>
    /// Updates every timer first, then removes finished ones in a backward pass so that removals do
    /// not shift indices still to be visited. A timer created inside a callback is appended and
    /// updated in the same pass.
    /// </summary>
    public void Update()
    {
        for (int i = 0; i < timerList.Count; i++)
        {
            var timer = timerList[i];
            try
            {
                timer.Update();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Catch exception:" + e);
            }
        }
        for (int i = timerList.Count - 1; i >= 0; i--)
        {
            var timer = timerList[i];
            if (timer.RepeatCount == 0)
            {
                timerList.RemoveAt(i);
            }
        }
    }
    /// <summary>
    /// A timer already in the list is ignored, so registering it twice adds it once.
    /// </summary>
    public void AddTimer(QSTimer timer)
    {
        if (timerList.IndexOf(timer) != -1)
        {
            return;
        }
        timerList.Add(timer);
    }
}
