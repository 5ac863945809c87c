using System.Collections;
using System.IO;
using UnityEngine;

namespace Managers
{
    /// <summary>
    /// The launcher's start: brings the resource folder up to date through PufferRestoreMgr, and every
    /// frame runs the queued SDK callbacks and ticks the timers.
    /// </summary>
    public class UpdateManager : MonoBehaviour
    {
        public string pufferServerUrl;
        public uint pufferProductId;
        public string resourceFolderName;
        public string resourceDisplayName;
        public bool resourceNeedRestore;

        /// <summary>
        /// The folder the launcher keeps its resources in.
        /// </summary>
        public static string GetPufferDownloadPath()
        {
            return Directory.GetCurrentDirectory();
        }

        void Awake()
        {
            QSSingleton<GcloudCallbacksQueueManager>.CreateInstance();
        }

        void Start()
        {
            StartCoroutine(UpdateResourceProgress());
        }

        void Update()
        {
            QSSingleton<GcloudCallbacksQueueManager>.Instance.Update();
            QSTimerSystem.Instance.Update();
        }

        void OnDestroy()
        {
            QSSingleton<GcloudCallbacksQueueManager>.DestroyInstance();
        }

        /// <summary>
        /// Init, then the restore when it is asked for, then the download of "bin" and the file list;
        /// each step goes on only when the one before it succeeded.
        /// </summary>
        IEnumerator UpdateResourceProgress()
        {
            PufferRestoreMgr restoreMgr = gameObject.AddComponent<PufferRestoreMgr>();
            if (!restoreMgr.InitParams(pufferServerUrl, pufferProductId, resourceFolderName, resourceDisplayName, resourceNeedRestore))
            {
                yield break;
            }
            yield return StartCoroutine(restoreMgr.InitPufferResourceProgress());
            if (restoreMgr.resourceFinalState.finalState != PufferRestoreMgr.PufferResourceState.eInitSuccess)
            {
                yield break;
            }
            if (resourceNeedRestore)
            {
                yield return StartCoroutine(restoreMgr.RestorePufferResourceProgress());
                if (restoreMgr.resourceFinalState.finalState != PufferRestoreMgr.PufferResourceState.eRestoreSuccess)
                {
                    yield break;
                }
            }
            yield return StartCoroutine(restoreMgr.DownloadPufferResourceProgress());
            if (restoreMgr.resourceFinalState.finalState == PufferRestoreMgr.PufferResourceState.eDownloadSuccess)
            {
                restoreMgr.BuildFileList();
            }
        }
    }
}
