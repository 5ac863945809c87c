/*
 * Runs the launcher's whole update against a server folder on disk and checks what it leaves
 * behind: the final state, the copied files, the file list, the change counts, the log and the
 * shown text. Some tests run the update twice, so the second run compares against the file list
 * the first one saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using GCloud.Puffer;
using UnityEngine;
using Xunit;
using static PufferRestoreMgr.PufferResourceState;

public class LauncherJobTests : LauncherTest
{
    [Fact]
    public void UpdateDownloadsBinListsBundlesAndCountsListChanges()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        ServerFile(Bundles + "a.bundle", "a");
        ServerFile(Bundles + "sub/b.bundle", "b");
        ServerFile("notes.txt", "notes");

        Assert.Equal(eDownloadSuccess, RunUpdate());
        Assert.Equal("game", File.ReadAllText(Local("bin/pc/qsgame.exe")));
        Assert.Equal("b", File.ReadAllText(Local(Bundles + "sub/b.bundle")));
        // notes.txt lies outside bin and the bundles folder, so it is never fetched.
        Assert.False(File.Exists(Local("notes.txt")));
        string listed = File.ReadAllText(Local("OutFiles.txt"));
        // The order in which the two bundles are listed is not fixed, so either order passes.
        Assert.True(listed == "a.bundle;sub/b.bundle;" || listed == "sub/b.bundle;a.bundle;", listed);

        ServerFile("bin/pc/qsgame.exe", "game 2");
        ServerFile("bin/new.txt", "new");
        File.Delete(Path.Combine(serverUrl, "7/notes.txt"));
        Assert.Equal(eDownloadSuccess, RunUpdate());
        var counts = launcher.GetComponent<PufferRestoreMgr>().resourceFinalState;
        // Compared with the saved list, qsgame.exe changed (update 1), bin/new.txt is new (add 1),
        // notes.txt is gone (delete 1), and the two bundles are untouched (unchanged 2).
        Assert.Equal(new uint[] { 1, 1, 1, 2 },
            new[] { counts.fileMd5UpdateCount, counts.fileMd5AddCount, counts.fileMd5DeleteCount, counts.fileMd5NotChangeOrNoLocalEifsCache });
        Assert.Equal("game 2", File.ReadAllText(Local("bin/pc/qsgame.exe")));
    }

    [Fact]
    public void RestoreMendsDamagedFilesAndEndsAtOnceWithNoneDamaged()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        ServerFile("data/table.txt", "table");
        Assert.Equal(eDownloadSuccess, RunUpdate(true));
        // On the first run nothing is local yet, so restore finds no damaged file and ends at
        // once.
        Assert.Contains("Restore success, nothing to restore", log.ToString());

        Directory.CreateDirectory(Local("data"));
        File.WriteAllText(Local("data/table.txt"), "damaged");
        Assert.Equal(eDownloadSuccess, RunUpdate(true));
        Assert.Equal("table", File.ReadAllText(Local("data/table.txt")));
    }

    [Fact]
    public void DownloadRetrySucceedsOnceTheFileCanBeWritten()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        ServerFile("bin/pc/data.bin", "data");
        // A folder standing where qsgame.exe must be written makes the copy of that file fail.
        Directory.CreateDirectory(Local("bin/pc/qsgame.exe/in the way"));
        StartUpdate();
        // Four seconds: the first batch has ended, the 10 seconds before its retry have not.
        Play(40, 0.1f);
        // The batch's other file is still written, because one failed file does not stop the rest
        // of the batch.
        Assert.True(File.Exists(Local("bin/pc/data.bin")));
        // Clearing the folder lets the pending retry succeed.
        Directory.Delete(Local("bin/pc/qsgame.exe"), true);

        Assert.Equal(eDownloadSuccess, PlayToEnd());
        Assert.Equal("game", File.ReadAllText(Local("bin/pc/qsgame.exe")));
    }

    [Fact]
    public void DownloadFailsAfterFiveRetriesWhenTheFileNeverCanBeWritten()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        Directory.CreateDirectory(Local("bin/pc/qsgame.exe/in the way"));

        Assert.Equal(eDownloadFailed, RunUpdate());
        // Six pieces mean the retry line appears five times in the log.
        Assert.Equal(6, log.ToString().Split("try DownloadBatchList").Length);
        Assert.NotEqual(0u, UpdateGlobalVariables.errorCode);
        Assert.StartsWith("게임 다운로드 실패. 오류 코드 " + UpdateGlobalVariables.errorCode + ",", UpdateGlobalVariables.errorText);
    }

    [Fact]
    public void InitFailsAfterThreeTriesOrAtOnceWithNoServer()
    {
        Assert.Equal(eInitFailed, RunUpdate());
        // Nothing was put in the server folder, so every init try fails, and the tries stop after
        // the third.
        Assert.Contains("No.3 try", log.ToString());
        Assert.DoesNotContain("No.4 try", log.ToString());
        Assert.NotEqual(0u, UpdateGlobalVariables.errorCode);
        Assert.Equal("게임 초기화 실패. 오류 코드 " + UpdateGlobalVariables.errorCode, UpdateGlobalVariables.errorText);

        // An empty server URL makes init fail at once, before any try reaches a server folder.
        serverUrl = "";
        Assert.Equal(eInitFailed, RunUpdate());
        Assert.Equal("게임 초기화 실패. 오류 코드 0", UpdateGlobalVariables.errorText);
    }

    [Fact]
    public void DownloadClosesTheRunningGame()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        // A copy of sleep, named qsgame, runs for 30 seconds unless the update closes it.
        File.Copy("/bin/sleep", Path.Combine(root, "qsgame"));
        using (Process game = Process.Start(Path.Combine(root, "qsgame"), "30"))
        {
            RunUpdate();
            // Sixty one-second frames give the update time to reach the running game before the
            // wait.
            Play(60, 1f);
            Assert.True(game.WaitForExit(5000));
        }
    }

    [Fact]
    public void DownloadProgressShowsBothSizesInMegabytes()
    {
        ServerFile("bin/big.bin", new string('x', 5000000));
        RunUpdate();
        // 5,000,000 bytes / 1,048,576 = 4.768..., shown rounded as 4.77MB for both the done and
        // the total size.
        Assert.Contains("[4.77MB/4.77MB](100%)", UpdateGlobalVariables.text);
    }

    [Fact]
    public void NoAssetBundlesFolderWritesNoFileList()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        Assert.Equal(eDownloadSuccess, RunUpdate());
        Assert.False(File.Exists(Local("OutFiles.txt")));
    }

    [Fact]
    public void DestroyingTheLauncherReleasesThePufferManager()
    {
        ServerFile("bin/pc/qsgame.exe", "game");
        RunUpdate();
        Assert.NotNull(PufferFactory.GetInstance().GetPufferMgr());
        // Destroying the GameObject sends OnDestroy to its components, and the factory's manager
        // is expected to be released by then.
        GameObject.Destroy(launcher);
        Assert.Null(PufferFactory.GetInstance().GetPufferMgr());
    }
}
