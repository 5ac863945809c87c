using System;
using System.IO;
using Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in a temporary folder, the current directory while it runs: the server folder is
/// "server" (product 7) and the launcher's resources go to "Game". The log is kept in log, and what
/// the test made is destroyed after it.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected const string Bundles = "bin/pc/qsgame_Data/StreamingAssets/AssetBundles/";
    protected readonly string root = Directory.CreateTempSubdirectory().FullName;
    protected readonly StringWriter log = new StringWriter();
    protected string serverUrl;
    protected GameObject launcher;
    private readonly string oldDirectory = Directory.GetCurrentDirectory();
    private readonly TextWriter oldOut = Console.Out;

    protected LauncherTest()
    {
        serverUrl = Path.Combine(root, "server");
        Directory.SetCurrentDirectory(root);
        Console.SetOut(log);
    }

    public void Dispose()
    {
        if (launcher != null)
        {
            GameObject.Destroy(launcher);
        }
        QSTimerSystem.Instance.Clear();
        Console.SetOut(oldOut);
        Directory.SetCurrentDirectory(oldDirectory);
        Directory.Delete(root, true);
    }

    protected void ServerFile(string path, string content)
    {
        string file = Path.Combine(serverUrl, "7", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
    }

    protected string Local(string path)
    {
        return Path.Combine(root, "Game", path);
    }

    /// <summary>
    /// Puts a new launcher on a GameObject, as the host does; its update starts on the next frame.
    /// </summary>
    protected void StartUpdate(bool restore = false)
    {
        if (launcher != null)
        {
            GameObject.Destroy(launcher);
        }
        launcher = new GameObject("Launcher");
        UpdateManager updateManager = launcher.AddComponent<UpdateManager>();
        updateManager.pufferServerUrl = serverUrl;
        updateManager.pufferProductId = 7;
        updateManager.resourceFolderName = "Game";
        updateManager.resourceDisplayName = "게임";
        updateManager.resourceNeedRestore = restore;
    }

    protected static void Play(int frames, float deltaTime)
    {
        for (int i = 0; i < frames; i++)
        {
            Player.Frame(deltaTime);
        }
    }

    /// <summary>
    /// Plays frames of a second until the update has ended.
    /// </summary>
    protected PufferRestoreMgr.PufferResourceState PlayToEnd()
    {
        for (int i = 0; i < 1000 && Player.Frame(1f); i++)
        {
        }
        return launcher.GetComponent<PufferRestoreMgr>().resourceFinalState.finalState;
    }

    protected PufferRestoreMgr.PufferResourceState RunUpdate(bool restore = false)
    {
        StartUpdate(restore);
        return PlayToEnd();
    }
}
