// The host's part: what the Unity engine does for the launcher, played with the engine stand-in. It
// makes the launcher's GameObject, plays frames at real time until the update has ended, and shows
// the progress lines as the launcher's screen would.
using System;
using Managers;
using UnityEngine;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: <server folder> <product id> <resource folder> <display name> [restore]");
            return 2;
        }
        GameObject launcher = new GameObject("Launcher");
        launcher.AddComponent<RunInBackground>();
        UpdateManager updateManager = launcher.AddComponent<UpdateManager>();
        updateManager.pufferServerUrl = args[0];
        updateManager.pufferProductId = uint.Parse(args[1]);
        updateManager.resourceFolderName = args[2];
        updateManager.resourceDisplayName = args[3];
        updateManager.resourceNeedRestore = args.Length > 4 && args[4] == "restore";

        PufferRestoreMgr restoreMgr = null;
        string shownText = null;
        Player.Run(() =>
        {
            restoreMgr = launcher.GetComponent<PufferRestoreMgr>();
            if (UpdateGlobalVariables.text != shownText)
            {
                shownText = UpdateGlobalVariables.text;
                Console.WriteLine(shownText);
            }
        });

        PufferRestoreMgr.PufferResourceState finalState = restoreMgr.resourceFinalState.finalState;
        Console.WriteLine("final state: " + finalState);
        if (UpdateGlobalVariables.errorText != null)
        {
            Console.WriteLine(string.Format("{0} (error code {1})", UpdateGlobalVariables.errorText, UpdateGlobalVariables.errorCode));
        }
        return finalState == PufferRestoreMgr.PufferResourceState.eDownloadSuccess ? 0 : 1;
    }
}
