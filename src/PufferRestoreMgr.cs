/*
 * Drives one resource folder through the Puffer SDK in three coroutine phases. InitParams builds
 * the config and obtains the manager. InitPufferResourceProgress, RestorePufferResourceProgress
 * and DownloadPufferResourceProgress each then start an SDK operation and wait until a queued
 * callback moves a state object out of eWaiting. The SDK callbacks log at once and push their real
 * work onto GcloudCallbacksQueueManager, where they fill initState, the per-task records in
 * restoreBatches and downloadBatches, and the shared UpdateGlobalVariables progress and error
 * fields. Update calls pufferMgr.Update every frame, and each phase leaves its outcome in
 * resourceFinalState.finalState.
 */
using UnityEngine;
using GCloud.Puffer;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Managers;

public class PufferRestoreMgr : MonoBehaviour, IPufferCallBack
{
    /// <summary>
    /// Outcome of an operation that ends with one result; state starts at eNone, and
    /// InitPufferResourceProgress sets eWaiting before it waits on initState.
    /// </summary>
    private class TaskSimpleResult
    {
        public State state = State.eNone;
        public uint errorCode = 0;
    }

    /// <summary>
    /// Record for one SDK batch task, stored under its task id in restoreBatches or
    /// downloadBatches. State starts at eWaiting, so a coroutine waiting on it blocks until a
    /// PBT_TaskFinish callback for that id sets eSuccess or eFailed.
    /// </summary>
    private class DownloadBatchResult
    {
        public struct FailedFileInfo
        {
            public UInt64 batchTaskId;
            public UInt32 errorCode;
            public PufferBatchDownloadType batchType;
            public string strRet;
        }
        public UInt32 errorCode = 0;
        public string strRet;
        public State state = State.eWaiting;
        /// <summary>
        /// Filled by PBT_FileTask callbacks with one entry per file id. Its keys are the list
        /// handed to DownloadBatchList on the next retry, and a repeated report for the same id
        /// overwrites the entry instead of adding a new one.
        /// </summary>
        public Dictionary<UInt32, FailedFileInfo> failedFileList = new Dictionary<uint, FailedFileInfo>();

        private UInt64 batchTaskId = UInt64.MaxValue;
        public DownloadBatchResult(UInt64 taskId)
        {
            this.batchTaskId = taskId;
        }
    }

    /// <summary>
    /// Result read by callers: finalState is overwritten by whichever phase ran last, and each
    /// counter grows by one per OnPufferFileListItem callback of the matching status.
    /// </summary>
    public class ResourceDownloadResult
    {
        /// <summary>
        /// Starts as eInitFailed, so a caller that reads it before any phase has finished sees a
        /// failure.
        /// </summary>
        public PufferResourceState finalState = PufferResourceState.eInitFailed;
        public UInt32 fileMd5DeleteCount = 0;
        public UInt32 fileMd5UpdateCount = 0;
        public UInt32 fileMd5AddCount = 0;
        public UInt32 fileMd5NotChangeOrNoLocalEifsCache = 0;
    }

    /// <summary>
    /// Each phase writes only its own pair of values, so finalState shows both which phase ran last
    /// and whether it succeeded.
    /// </summary>
    public enum PufferResourceState
    {
        eInitFailed = 0,
        eInitSuccess,

        eRestoreFailed,
        eRestoreSuccess,

        eDownloadFailed,
        eDownloadSuccess,
    }

    /// <summary>
    /// DownloadBatchResult starts directly in eWaiting, while initState starts in eNone until an
    /// init attempt is made.
    /// </summary>
    private enum State
    {
        eNone = 0,
        eWaiting,
        eSuccess,
        eFailed,
    }

    /// <summary>
    /// Stays null until InitParams obtains a manager; Update and OnDestroy check for null, but the
    /// coroutines use it directly.
    /// </summary>
    IPufferMgrInterface pufferMgr = null;
    PufferConfig pufferConfig = null;
    private string resDirPath;

    string resourceFolderName;
    string resourceDisplayName;

    private bool resourceNeedRestore;

    /// <summary>
    /// Written by the queued OnInitReturn action and polled by InitPufferResourceProgress.
    /// </summary>
    TaskSimpleResult initState = new TaskSimpleResult();

    /// <summary>
    /// Both maps take SDK batch task ids to their result records. OnDownloadBatchReturn looks an id
    /// up in downloadBatches first and then in restoreBatches. OnDownloadBatchProgress uses
    /// membership in restoreBatches to label progress as a restore, and no entry is removed by this
    /// class.
    /// </summary>
    Dictionary<UInt64, DownloadBatchResult> restoreBatches = new Dictionary<UInt64, DownloadBatchResult>();
    Dictionary<UInt64, DownloadBatchResult> downloadBatches = new Dictionary<UInt64, DownloadBatchResult>();

    public ResourceDownloadResult resourceFinalState = new ResourceDownloadResult();

    /// <summary>
    /// Static, so this frame counter is shared by every instance of the component; it advances only
    /// while needKillGameProcess is set.
    /// </summary>
    static int frameCount = 0;

    /// <summary>
    /// Set by OnDownloadBatchProgress and never cleared in this class, so once set, Update calls
    /// KillGameProcess every frameIntervalForKill frames from then on.
    /// </summary>
    bool needKillGameProcess = false;
    private const int frameIntervalForKill = 60;

    #region init

    /// <summary>
    /// Must run before any of the coroutines, since it builds pufferConfig and obtains pufferMgr.
    /// It returns false when the factory yields no manager, and callers should not start the
    /// coroutines in that case.
    /// </summary>
    public bool InitParams(string url, uint id, string folderName, string displayName, bool needRestore)
    {
        this.resourceDisplayName = displayName;
        this.resourceFolderName = folderName;

        // The resource directory is the Puffer download root plus the folder name, with
        // backslashes turned into forward slashes; a root of C:\Game\Puffer and folder res give
        // C:/Game/Puffer/res. BuildFileList relies on this slash form when it strips its prefix.
        this.resDirPath = UpdateManager.GetPufferDownloadPath() + Path.DirectorySeparatorChar + folderName;
        this.resDirPath = this.resDirPath.Replace("\\", "/");

        this.resourceNeedRestore = needRestore;

        pufferConfig = new PufferConfig();
        pufferConfig.resDir = resDirPath;

        pufferConfig.pufferProductId = id;

        pufferConfig.pufferServerUrl = url;
        pufferConfig.needFileRestore = needRestore;

        pufferConfig.maxDownTask = 10;
        pufferConfig.maxDownloadsPerTask = 5;
        // 1024 * 1024 * 1024 evaluates to 1,073,741,824, which still fits in an int.
        pufferConfig.maxDownloadSpeed = 1024 * 1024 * 1024;

        pufferConfig.showFileList = ShowCurrentFileListType.Puffer_ShowCurrentFileList_None;
        pufferConfig.pufferGameId = 100000001;

        // CreatePufferMgr runs before GetPufferMgr fetches the manager the factory holds;
        // OnDestroy later hands it back through ReleasePufferMgr.
        PufferFactory.GetInstance().CreatePufferMgr();
        pufferMgr = PufferFactory.GetInstance().GetPufferMgr();

        return pufferMgr != null;
    }

    /// <summary>
    /// Allows up to three InitResManager attempts, with a one-second pause only after an attempt
    /// that failed through its callback.
    /// </summary>
    private const int InitResMaxRetryCount = 3;
    private const int InitResRetryDelaySeconds = 1;

    /// <summary>
    /// An immediate false from InitResManager counts as a failed attempt and moves on with no
    /// delay. Otherwise the coroutine waits until the queued OnInitReturn moves initState out of
    /// eWaiting, and on eFailed it pauses before the next attempt. Example: an immediate false,
    /// then a callback failure, then a callback success gives three attempts and one 1-second
    /// pause. The file counters logged on success come from OnPufferFileListItem and are not reset
    /// between attempts.
    /// </summary>
    public IEnumerator InitPufferResourceProgress()
    {
        int retry = 0;

        while (retry < InitResMaxRetryCount)
        {
            // Progress and status text are reset at the start of each attempt; OnInitProgress
            // overwrites them as stages arrive.
            UpdateGlobalVariables.amount = 0;
            UpdateGlobalVariables.text = "초기화 중입니다." + this.resourceDisplayName + " (0%)";
            LogUtils.LogNormalEvent(string.Format("{0} InitResManager No.{1} try...", this.resourceFolderName, retry + 1));
            var result = pufferMgr.InitResManager(pufferConfig, this);

            if (result == false)
            {
                this.initState.state = State.eFailed;

                LogUtils.LogError(string.Format("{0} Init No.{1} try Immediately failed", this.resourceFolderName, retry + 1));
            }
            else
            {
                // Set before waiting so the WaitWhile blocks until OnInitReturn's queued action
                // runs; a leftover eFailed from the previous attempt would otherwise end the wait
                // at once.
                this.initState.state = State.eWaiting;

                yield return new WaitWhile(() => { return this.initState.state == State.eWaiting; });

                if (this.initState.state == State.eFailed)
                {
                    LogUtils.LogNormalEvent(string.Format("{0} Init No.{1} try progressively failed", this.resourceFolderName, retry + 1));
                    yield return new WaitForSeconds(InitResRetryDelaySeconds);
                }
                else if (this.initState.state == State.eSuccess)
                {
                    break;
                }
            }

            ++retry;
        }

        // If all attempts fail, initState still holds eFailed, and its errorCode is published to
        // UpdateGlobalVariables.
        if (this.initState.state == State.eSuccess)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Init success, FileNoUpgradeDownload {1} FileUpgradeAdded {2} FileUpgradeDelete {3} FileUpgradeUpdate {4}",
                this.resourceFolderName,
                this.resourceFinalState.fileMd5NotChangeOrNoLocalEifsCache,
                this.resourceFinalState.fileMd5AddCount,
                this.resourceFinalState.fileMd5DeleteCount,
                this.resourceFinalState.fileMd5UpdateCount));

            this.resourceFinalState.finalState = PufferResourceState.eInitSuccess;
        }
        else
        {
            LogUtils.LogError(string.Format("{0} Init failed", this.resourceFolderName));

            this.resourceFinalState.finalState = PufferResourceState.eInitFailed;

            UpdateGlobalVariables.errorText = string.Format("{0} 초기화 실패. 오류 코드 {1}", this.resourceDisplayName, this.initState.errorCode);
            UpdateGlobalVariables.errorCode = this.initState.errorCode;
        }

        yield break;
    }
	#endregion

    #region restore

    /// <summary>
    /// Asks the SDK to restore files; a task id of UInt64.MaxValue means nothing needs restoring
    /// and counts as success without waiting. Otherwise the coroutine registers the id in
    /// restoreBatches and waits for PBT_TaskFinish. On failure it removes the task, and if per-file
    /// failures were reported it re-downloads just those files with DownloadBatchList. A failure
    /// with an empty failedFileList ends with no retry.
    /// </summary>
    public IEnumerator RestorePufferResourceProgress()
    {
        ulong currentTaskId = UInt64.MaxValue;
        DownloadBatchResult currentTaskResult = null;
        // Every path below sets this to eSuccess or eFailed before the final check.
        TaskSimpleResult restoreResultState = new TaskSimpleResult();

        UpdateGlobalVariables.amount = 0;
        UpdateGlobalVariables.text = "복구 중입니다." + this.resourceDisplayName + " (0%)";

        LogUtils.LogNormalEvent(string.Format("{0} StartRestoreFiles", this.resourceFolderName));

        var restoreTaskId = pufferMgr.StartRestoreFiles(10);

        if (restoreTaskId == UInt64.MaxValue)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Restore success, nothing to restore", this.resourceFolderName));

            restoreResultState.state = State.eSuccess;
            restoreResultState.errorCode = 0;
        }
        else
        {
            currentTaskId = restoreTaskId;
            currentTaskResult = new DownloadBatchResult(currentTaskId);
            // Registered before waiting so that the queued OnDownloadBatchReturn can find this
            // record by its task id.
            this.restoreBatches.Add(currentTaskId, currentTaskResult);

            yield return new WaitWhile(() =>
                                       {
                                           return currentTaskResult.state == State.eWaiting;
                                       });

            if (currentTaskResult.state == State.eSuccess)
            {
                LogUtils.LogNormalEvent(string.Format("{0} Restore success, with files fixed", this.resourceFolderName));

                restoreResultState.state = State.eSuccess;
                restoreResultState.errorCode = currentTaskResult.errorCode;
            }
            else
            {
                LogUtils.LogNormalEvent(string.Format("{0} Restore download failed with {1} files failed", this.resourceFolderName, currentTaskResult.failedFileList.Count));

                // The failed task is removed from the SDK before any retry starts a new one.
                this.pufferMgr.RemoveTask(currentTaskId);

                if (currentTaskResult.failedFileList.Count == 0)
                {
                    restoreResultState.state = State.eFailed;
                    restoreResultState.errorCode = currentTaskResult.errorCode;

                    // The generic restore-failure text at the end of the method replaces this
                    // message, while errorCode keeps the same value.
                    UpdateGlobalVariables.errorText = string.Format("{0} 다운로드 실패. 실패 파일을 가져오지 못했습니다. 오류 코드 {1}, 정보 {2}", this.resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
                    UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
                }
                else
                {
                    int retry = 0;

                    // DownloadBatchListMaxRetryCount and DownloadBatchListRetryDelaySeconds are
                    // declared in the download region and shared with
                    // DownloadPufferResourceProgress.
                    while (retry < DownloadBatchListMaxRetryCount)
                    {
                        // The pause comes before every attempt, including the first, so the first
                        // retry starts 10 seconds after the failure.
                        yield return new WaitForSeconds(DownloadBatchListRetryDelaySeconds);

                        LogUtils.LogNormalEvent(string.Format("{0} Restore try DownloadBatchList", this.resourceFolderName));

                        // Retries use only the failed ids of the task just before. Each new
                        // DownloadBatchResult starts with an empty failedFileList, so a failed
                        // retry's own PBT_FileTask callbacks decide what the next retry fetches.
                        var lastFailedFiles = new List<uint>(currentTaskResult.failedFileList.Keys);
                        currentTaskId = this.pufferMgr.DownloadBatchList(lastFailedFiles, true, 10);
                        // Replacing the captured local also redirects the WaitWhile lambda below,
                        // which reads currentTaskResult again each time it polls.
                        currentTaskResult = new DownloadBatchResult(currentTaskId);
                        this.restoreBatches.Add(currentTaskId, currentTaskResult);

                        yield return new WaitWhile(() =>
                                                   {
                                                       return currentTaskResult.state == State.eWaiting;
                                                   });

                        if (currentTaskResult.state == State.eFailed)
                        {
                            // The logged retry number is zero-based, so the first retry appears as
                            // No.0.
                            LogUtils.LogError(string.Format("{0} Restore DownloadBatchList No.{1} failed", this.resourceFolderName, retry));
                            this.pufferMgr.RemoveTask(currentTaskId);

                            restoreResultState.state = State.eFailed;
                            restoreResultState.errorCode = currentTaskResult.errorCode;
                        }
                        else
                        {
                            restoreResultState.state = State.eSuccess;
                            restoreResultState.errorCode = currentTaskResult.errorCode;

                            break;
                        }

                        ++retry;
                    }
                }
            }
        }

        if (restoreResultState.state == State.eSuccess)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Restore success", this.resourceFolderName));

            this.resourceFinalState.finalState = PufferResourceState.eRestoreSuccess;
        }
        else
        {
            LogUtils.LogError(string.Format("{0} Restore failed", this.resourceFolderName));

            this.resourceFinalState.finalState = PufferResourceState.eRestoreFailed;

            UpdateGlobalVariables.errorText = string.Format("{0} 복구 실패. 오류 코드 {1}", this.resourceDisplayName, restoreResultState.errorCode);
            UpdateGlobalVariables.errorCode = restoreResultState.errorCode;
        }
    }
	#endregion

    #region download
    /// <summary>
    /// Shared by the restore and download paths: at most 5 DownloadBatchList attempts, each
    /// preceded by a 10-second wait, so five failed retries add at least 50 seconds.
    /// </summary>
    private const int DownloadBatchListMaxRetryCount = 5;
    private const int DownloadBatchListRetryDelaySeconds = 10;
    /// <summary>
    /// Downloads the whole bin directory as one batch task, then handles failure like the restore
    /// path. The task is removed, and if specific files failed they are requested again with
    /// DownloadBatchList up to five times. The outcome is read straight from currentTaskResult, the
    /// record of the last task started, so success on any retry counts as overall success.
    /// </summary>
    public IEnumerator DownloadPufferResourceProgress()
    {
        ulong currentTaskId = UInt64.MaxValue;
        DownloadBatchResult currentTaskResult = null;

        UpdateGlobalVariables.amount = 0;
        UpdateGlobalVariables.text = "다운로드 중입니다." + this.resourceDisplayName + " (0%)";

        LogUtils.LogNormalEvent(string.Format("{0} start DownloadBatchDir", this.resourceFolderName));
        currentTaskId = this.pufferMgr.DownloadBatchDir("bin", true, false, 10);
        currentTaskResult = new DownloadBatchResult(currentTaskId);
        // Registered before waiting so the queued OnDownloadBatchReturn can find the record under
        // this id.
        this.downloadBatches.Add(currentTaskId, currentTaskResult);

        yield return new WaitWhile(() =>
                                   {
                                       return currentTaskResult.state == State.eWaiting;
                                   });

        if (currentTaskResult.state == State.eFailed)
        {
            LogUtils.LogNormalEvent(string.Format("{0} DownloadBatchDir failed with {1} files failed", this.resourceFolderName, currentTaskResult.failedFileList.Count));

            this.pufferMgr.RemoveTask(currentTaskId);

            // With no per-file failures there is nothing to retry; currentTaskResult stays
            // eFailed, and the code below replaces this error text with the generic
            // download-failure message.
            if (currentTaskResult.failedFileList.Count == 0)
            {
                UpdateGlobalVariables.errorText = string.Format("{0} 다운로드 실패. 실패 파일을 가져오지 못했습니다. 오류 코드 {1}, 정보 {2}", this.resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
                UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
            }
            else
            {
                int retry = 0;

                while (retry < DownloadBatchListMaxRetryCount)
                {
                    yield return new WaitForSeconds(DownloadBatchListRetryDelaySeconds);
                    LogUtils.LogNormalEvent(string.Format("{0} try DownloadBatchList", this.resourceFolderName));
                    // Copies the keys into a new list so the ids of the failed task are fixed
                    // before currentTaskResult is replaced on the next line.
                    var lastFailedFiles = new List<uint>(currentTaskResult.failedFileList.Keys);
                    currentTaskId = this.pufferMgr.DownloadBatchList(lastFailedFiles, true, 10);
                    currentTaskResult = new DownloadBatchResult(currentTaskId);
                    this.downloadBatches.Add(currentTaskId, currentTaskResult);

                    yield return new WaitWhile(() =>
                                               {
                                                   return currentTaskResult.state == State.eWaiting;
                                               });

                    if (currentTaskResult.state == State.eFailed)
                    {
                        LogUtils.LogError(string.Format("{0} DownloadBatchList No.{1} failed", this.resourceFolderName, retry));

                        this.pufferMgr.RemoveTask(currentTaskId);
                    }
                    else
                    {
                        break;
                    }

                    ++retry;
                }
            }
        }

        // After the retries run out, errorCode and strRet describe only the final attempt.
        if (currentTaskResult.state == State.eSuccess)
        {
            this.resourceFinalState.finalState = PufferResourceState.eDownloadSuccess;

            LogUtils.LogNormalEvent(string.Format("{0} DownloadBatch success", this.resourceFolderName));
        }
        else
        {
            this.resourceFinalState.finalState = PufferResourceState.eDownloadFailed;

            LogUtils.LogError(string.Format("{0} DownloadBatch failed", this.resourceFolderName));

            UpdateGlobalVariables.errorText = string.Format("{0} 다운로드 실패. 오류 코드 {1}, 정보{2}", this.resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
            UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
        }

        yield break;
    }
	#endregion

    #region api
    /// <summary>
    /// Calls pufferMgr.Update every frame once InitParams has obtained a manager. Once a batch has
    /// reported partial progress, it also calls KillGameProcess every 60 frames, which is about
    /// once a second at 60 fps.
    /// </summary>
    void Update()
    {
        if (pufferMgr != null)
        {
            pufferMgr.Update();
        }

        if (needKillGameProcess)
        {
            frameCount++;
            if (frameCount >= frameIntervalForKill)
            {
                frameCount = 0;
                KillGameProcess();
            }
        }
    }

    /// <summary>
    /// Uninitializes the resource manager before releasing it from the factory; skipped entirely if
    /// InitParams never obtained one.
    /// </summary>
    void OnDestroy()
    {
        if (pufferMgr != null)
        {
            pufferMgr.UnInitResManager();
            PufferFactory.GetInstance().ReleasePufferMgr();
        }
    }
    #endregion

    #region PufferCallBack

    /// <summary>
    /// Logs at once but applies the result through GcloudCallbacksQueueManager, so initState
    /// changes only when the queue runs that action; the WaitWhile in InitPufferResourceProgress
    /// sees the new state on a later poll.
    /// </summary>
    public void OnInitReturn(bool isSuccess, UInt32 errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnInitReturn isSuccess {1} errorCode {2}",
            this.resourceFolderName, isSuccess, errorCode));

        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(() =>
        {
            LogUtils.LogNormalEvent(string.Format("{0} OnInitReturn result {1} errorCode {2}", this.resourceFolderName, isSuccess, errorCode));

            this.initState.state = isSuccess ? State.eSuccess : State.eFailed;
            this.initState.errorCode = errorCode;
        });
    }

    /// <summary>
    /// Maps each init stage to a status label, leaving it empty for stages not listed. Progress is
    /// nowSize/totalSize, or 0 when totalSize is 0; 30 of 120 gives amount 0.25, shown as 25% by
    /// the F0 format.
    /// </summary>
    public void OnInitProgress(PufferInitStage stage, UInt32 nowSize, UInt32 totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnInitProgress stage {1} nowSize {2} totalSize {3}", this.resourceFolderName, stage, nowSize, totalSize));

        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(() =>
        {
            string stageStr = string.Empty;

            switch (stage)
            {
                case PufferInitStage.PIS_Start: stageStr = string.Empty; break;
                case PufferInitStage.PIS_DownResSnapshot: stageStr = "리소스 스냅샷을 불러오는 중입니다."; break;
                case PufferInitStage.PIS_UpdateFileList: stageStr = "파일 목록을 업데이트 중입니다."; break;
                case PufferInitStage.PIS_GetResURL: stageStr = "파일 주소를 준비 중입니다."; break;
                case PufferInitStage.PIS_GETFILELIST: stageStr = "파일 목록을 가져오는 중입니다."; break;
            }

            UpdateGlobalVariables.amount = totalSize != 0 ? (float)nowSize / totalSize : 0;
            UpdateGlobalVariables.text = string.Format("{0} {1} ({2:F0}%) 검사 중입니다.", this.resourceDisplayName, stageStr, UpdateGlobalVariables.amount * 100.0f);
        });
    }

    /// <summary>
    /// Only logs; batch outcomes are tracked through OnDownloadBatchReturn.
    /// </summary>
    public void OnDownloadReturn(UInt64 taskId, UInt32 fileid, bool isSuccess, UInt32 errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadReturn taskId {1} fileid {2} isSuccess {3} errorCode {4}", this.resourceFolderName, taskId, fileid, isSuccess, errorCode));
    }

    public void OnDownloadProgress(UInt64 taskId, UInt64 nowSize, UInt64 totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadProgress taskId {1} nowSize {2} totalSize {3}", this.resourceFolderName, taskId, nowSize, totalSize));
    }

    /// <summary>
    /// Only logs; RestorePufferResourceProgress takes its result from the batch records filled by
    /// OnDownloadBatchReturn.
    /// </summary>
    public void OnRestoreReturn(bool isSuccess, UInt32 errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnRestoreReturn isSuccess {1} errorCode {2}", this.resourceFolderName, isSuccess, errorCode));
    }

    /// <summary>
    /// Progress is computed as in OnInitProgress, but the percentage goes through Mathf.Round, so 2
    /// of 3 shows 67%.
    /// </summary>
    public void OnRestoreProgress(PufferRestoreStage stage, UInt32 nowSize, UInt32 totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnRestoreProgress stage {1} nowSize {2} totalSize {3}", this.resourceFolderName, stage, nowSize, totalSize));

        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(() =>
        {
            string stageStr = string.Empty;

            switch (stage)
            {
                case PufferRestoreStage.PIS_StartRestore: stageStr = "추가 리소스 검사를 시작합니다."; break;
                case PufferRestoreStage.PIS_LoadLocalFilelist: stageStr = "로컬 리소스 파일을 불러오는 중입니다."; break;
                case PufferRestoreStage.PIS_CheckFilelistMd5: stageStr = "파일 상응 MD5를 검사 중입니다."; break;
                case PufferRestoreStage.PIS_RestoreEnd: stageStr = "추가 리소스 복구를 준비 중입니다."; break;
            }

            UpdateGlobalVariables.amount = totalSize != 0 ? (float)nowSize / totalSize : 0;
            UpdateGlobalVariables.text = string.Format("{0} {1} ({2}%) 스캔 중입니다.", this.resourceDisplayName, stageStr, Mathf.Round(UpdateGlobalVariables.amount * 100.0f));
        });
    }

    /// <summary>
    /// Routes each batch event to the record stored under batchTaskId, checking downloadBatches
    /// before restoreBatches; ids found in neither are only logged. PBT_TaskFinish settles the
    /// record's state, which releases the waiting coroutine. PBT_FileTask records or overwrites one
    /// file entry whatever isSuccess says, and PBT_FileTask_Retry changes nothing.
    /// </summary>
    public void OnDownloadBatchReturn(UInt64 batchTaskId, UInt32 fileid, bool isSuccess, UInt32 errorCode, PufferBatchDownloadType batchType, string strRet)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadBatchReturn batchTaskId {1} fileid {2} isSuccess {3} errorCode {4} batchType {5} strRet {6}", this.resourceFolderName, batchTaskId, fileid, isSuccess, errorCode, batchType, strRet));
        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(
            () =>
            {
                LogUtils.LogNormalEvent(
                    string.Format(
                    "{0} OnDownloadBatchReturn batchTaskId {1} fileid {2} result {3} errorCode {4} batchType {5} strRet {6}",
                    this.resourceFolderName, batchTaskId, fileid, isSuccess, errorCode, batchType, strRet));

                DownloadBatchResult result = null;

                if (this.downloadBatches.ContainsKey(batchTaskId))
                {
                    result = this.downloadBatches[batchTaskId];
                }
                else if (this.restoreBatches.ContainsKey(batchTaskId))
                {
                    result = this.restoreBatches[batchTaskId];
                }

                if (result == null)
                {
                    LogUtils.LogNormalEvent(
                        string.Format("{0} OnDownloadBatchReturn taskid {1} not match any download task",
                        this.resourceFolderName, batchTaskId));
                }
                else
                {
                    switch (batchType)
                    {
                        case PufferBatchDownloadType.PBT_TaskFinish:
                            result.state = isSuccess ? State.eSuccess : State.eFailed;
                            result.errorCode = errorCode;
                            result.strRet = strRet;
                            break;

                        case PufferBatchDownloadType.PBT_FileTask:

                            // Events with file id UInt32.MaxValue are skipped, so they never
                            // become a target for DownloadBatchList.
                            if (fileid != UInt32.MaxValue)
                            {
                                if (result.failedFileList.ContainsKey(fileid) == false)
                                {
                                    result.failedFileList.Add(fileid, new DownloadBatchResult.FailedFileInfo());
                                }

                                // FailedFileInfo is a struct, so the indexer returns a copy; the
                                // edited copy has to be stored back below, or the changes are
                                // lost.
                                var failedInfo = result.failedFileList[fileid];
                                failedInfo.batchTaskId = batchTaskId;
                                failedInfo.errorCode = errorCode;
                                failedInfo.batchType = batchType;
                                failedInfo.strRet = strRet;

                                result.failedFileList[fileid] = failedInfo;
                            }

                            break;

                        case PufferBatchDownloadType.PBT_FileTask_Retry:
                            break;
                    }
                }
            });
    }

    /// <summary>
    /// Sets needKillGameProcess at once, outside the queue, whenever a batch is partway through
    /// (nowSize &lt; totalSize); only the display update is queued. Speed from GetCurrentSpeed is
    /// divided by 1024*1024 and shown as MB/s above 1, otherwise multiplied back by 1024; 524,288
    /// gives 0.5, shown as 512.00KB/s.
    /// </summary>
    public void OnDownloadBatchProgress(UInt64 batchTaskId, UInt64 nowSize, UInt64 totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadBatchProgress batchTaskId {1} nowSize {2} totalSize {3}", this.resourceFolderName, batchTaskId, nowSize, totalSize));

        if (nowSize < totalSize)
        {
            this.needKillGameProcess = true;
        }

        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(() =>
        {
            UpdateGlobalVariables.amount = totalSize != 0 ? (float)nowSize / totalSize : 0;

            double speed = pufferMgr.GetCurrentSpeed() / (1024.0 * 1024.0);
            string speedStr = speed > 1 ? string.Format("속도 {0:F2}MB/s", speed) : string.Format("속도 {0:F2}KB/s", speed * 1024);

            // Any id not in restoreBatches, including an unknown one, is labelled as a download.
            string actionStr = this.restoreBatches.ContainsKey(batchTaskId) ? "복구" : "다운로드";

            // Both sizes are shown in MB with two decimals: 5,000,000 bytes shows as "4.77MB".
            UpdateGlobalVariables.text = string.Format("{0} {1} 중입니다. [{2:F2}MB/{3:F2}MB]({4}%) {5}",
                actionStr,
                this.resourceDisplayName,
                nowSize / 1024.0f / 1024.0f,
                totalSize / 1024.0f / 1024.0f,
                Mathf.Round(UpdateGlobalVariables.amount * 100.0f),
                speedStr);
        });
    }

    /// <summary>
    /// Counts each reported file under its status in resourceFinalState; statuses other than the
    /// four listed are not counted.
    /// </summary>
    public void OnPufferFileListItem(string fileName, PufferFileListStatus st)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnPufferFileListItem fileName {1} st {2}", this.resourceFolderName, fileName, st));
        QSSingleton<GcloudCallbacksQueueManager>.Instance.AddCallbackToQueue(() =>
        {
            switch (st)
            {
                case PufferFileListStatus.Puffer_FileListStatus_Add:
                    this.resourceFinalState.fileMd5AddCount++;
                    break;

                case PufferFileListStatus.Puffer_FileListStatus_Delete:
                    this.resourceFinalState.fileMd5DeleteCount++;
                    break;

                case PufferFileListStatus.Puffer_FileListStatus_Update:
                    this.resourceFinalState.fileMd5UpdateCount++;
                    break;

                case PufferFileListStatus.Puffer_FileListStatus_Normal:
                    this.resourceFinalState.fileMd5NotChangeOrNoLocalEifsCache++;
                    break;
            }
        });
    }
    #endregion

    #region private func

    /// <summary>
    /// Kills every running process named qsgame; with none running, the array is empty and nothing
    /// happens.
    /// </summary>
    public void KillGameProcess()
    {
        Process[] localProcessByName = Process.GetProcessesByName("qsgame");//应用进程名
        foreach (Process p in localProcessByName)
        {
            p.Kill();
        }
    }

    /// <summary>
    /// Fields are not zero-padded, so 3725 seconds gives "1:2:5". Hours are the total hours: 90000
    /// seconds gives "25:0:0".
    /// </summary>
    public string GetNeedTimeStr(int totalTime)
    {
        TimeSpan ts = new TimeSpan(0, 0, totalTime);
        string strTimer = string.Empty;
        if (ts.TotalHours >= 1)
        {
            strTimer = string.Format("{0}:{1}:{2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }
        else if (ts.Minutes > 0)
        {
            // Between one and fifty-nine minutes the format is m:s, so 125 seconds gives "2:5".
            strTimer = string.Format("{0}:{1}", ts.Minutes, ts.Seconds);
        }
        else
        {
            // Under a minute only seconds appear, with no colon: 45 gives "45", and 0 gives "0".
            strTimer = ts.Seconds.ToString();
        }
        return strTimer;
    }

    /// <summary>
    /// Writes OutFiles.txt in the resource directory, listing every file under the AssetBundles
    /// folder inside bin/pc, searched recursively. Each entry is a path relative to that folder
    /// followed by a semicolon. Nothing is written if the folder is missing, and an earlier
    /// OutFiles.txt is overwritten.
    /// </summary>
    public void BuildFileList()
    {
        LogUtils.LogNormalEvent(string.Format("{0} BuildFileList start {1}", this.resourceFolderName, Time.realtimeSinceStartup));

        string strRootDir = this.resDirPath;
        string strOutFile = strRootDir + "/OutFiles.txt";

        string assetBundlesDir = strRootDir + "/bin/pc/qsgame_Data/StreamingAssets/AssetBundles/";
        if (Directory.Exists(assetBundlesDir))
        {
            StringBuilder sb = new StringBuilder();
            string[] files = Directory.GetFiles(assetBundlesDir, "*.*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // Backslashes become forward slashes before the prefix is stripped, because
                // assetBundlesDir is built with '/' from resDirPath. A file at
                // .../AssetBundles/ui/main.ab becomes "ui/main.ab".
                string f = files[i].Replace("\\", "/").Replace(assetBundlesDir, string.Empty);
                sb.Append(f + ";");
            }

            File.WriteAllText(strOutFile, sb.ToString());
        }
    }
    #endregion
}
