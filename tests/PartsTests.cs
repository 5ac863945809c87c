/*
 * Tests the timer, singleton, background-runner and remaining-time parts, driving frames by hand
 * in the base class's temporary folder with console output captured in log. Tick plays one frame
 * and then runs the timer system's update, so timers fire only as that update sees the frame's
 * time pass.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class PartsTests : LauncherTest
{
    public class Probe : QSSingleton<Probe>
    {
        public bool destroyed;

        public override void OnDestroy()
        {
            destroyed = true;
        }
    }

    private static void Tick(float deltaTime)
    {
        Player.Frame(deltaTime);
        QSTimerSystem.Instance.Update();
    }

    [Fact]
    public void TimersFireAsOftenAsTheirCountsSay()
    {
        int once = 0, twice = 0, forever = 0;
        QSTimer.DelayExec(1f, timer => once++);
        QSTimer.RepeatExec(1f, timer => twice++, 2);
        QSTimer.RepeatExec(1f, timer => forever++, -1);
        // Half a second is short of the one-second delay, so nothing fires yet.
        Tick(0.5f);
        Assert.Equal(0, once);
        for (int i = 0; i < 5; i++)
        {
            Tick(1f);
        }
        // After 5.5 seconds the delay fires once, the count of 2 stops after two runs, and -1
        // repeats on each of the five ticks.
        Assert.Equal(new[] { 1, 2, 5 }, new[] { once, twice, forever });
    }

    [Fact]
    public void StoppedTimerWaitsForStartAndToDeleteFiresOneLastTime()
    {
        int stopped = 0, deleted = 0;
        QSTimer stoppedTimer = QSTimer.RepeatExec(1f, timer => stopped++, -1);
        QSTimer deletedTimer = QSTimer.RepeatExec(1f, timer => deleted++, -1);
        stoppedTimer.Stop();
        Tick(1f);
        Assert.Equal(0, stopped);

        stoppedTimer.Start();
        // After ToDelete(true) the timer fires once more on the next tick and then no more, so
        // deleted ends at 2.
        deletedTimer.ToDelete(true);
        Tick(1f);
        Tick(1f);
        Assert.Equal(2, stopped);
        Assert.Equal(2, deleted);
    }

    [Fact]
    public void SingletonKeepsOneInstanceUntilDestroyed()
    {
        Probe.CreateInstance();
        Probe first = Probe.Instance;
        Probe.CreateInstance();
        Assert.Same(first, Probe.Instance);
        // A second instance can't be built directly while one exists.
        Assert.Throws<InvalidOperationException>(() => new Probe());

        Probe.DestroyInstance();
        Assert.True(first.destroyed);
        Assert.Null(Probe.Instance);
    }

    [Fact]
    public void RunInBackgroundKeepsRunningAndLogsResizesUntilDestroyed()
    {
        launcher = new GameObject("Launcher");
        RunInBackground runner = launcher.AddComponent<RunInBackground>();
        Tick(1f);
        Assert.True(runner.isRunInBackground);
        Assert.Equal(runner.isRunInBackground, Application.runInBackground);
        Assert.True(launcher.keptAcrossLoads);

        Screen.SetResolution(800, 600, false);
        Tick(1f);
        Assert.Contains("window resized to 800x600", log.ToString());

        GameObject.Destroy(launcher);
        Screen.SetResolution(640, 480, false);
        Tick(1f);
        // Once the object is destroyed, later resizes are no longer logged.
        Assert.DoesNotContain("640x480", log.ToString());
    }

    [Fact]
    public void NeedTimeShowsTotalHoursAndUnpaddedFields()
    {
        PufferRestoreMgr restoreMgr = new PufferRestoreMgr();
        // Seconds become unpadded fields, e.g. 3725 is 1 h 2 min 5 s, giving "1:2:5"; 90000 stays
        // 25 hours.
        Assert.Equal(new[] { "59", "2:5", "1:2:5", "25:0:0" }, new[] { 59, 125, 3725, 90000 }.Select(restoreMgr.GetNeedTimeStr));
    }
}
