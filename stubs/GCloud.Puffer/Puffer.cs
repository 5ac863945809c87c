// Replaces the GCloud Puffer SDK, which cannot be had here; it is not the SDK. Its server is a folder on
// this machine: PufferConfig.pufferServerUrl names it (a path or a file:// URL), and the product's files
// lie in <that folder>/<pufferProductId>/, laid out as they are to be under PufferConfig.resDir. A file's
// id is its index in the file list: every file there, its relative path with '/', sorted ordinally.
// Every callback is made from inside Update(), which moves the running work on by one bounded step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GCloud.Puffer
{
    public enum PufferBatchDownloadType { PBT_TaskFinish, PBT_FileTask, PBT_FileTask_Retry }

    public enum PufferInitStage { PIS_Start, PIS_DownResSnapshot, PIS_UpdateFileList, PIS_GetResURL, PIS_GETFILELIST }

    public enum PufferRestoreStage { PIS_StartRestore, PIS_LoadLocalFilelist, PIS_CheckFilelistMd5, PIS_RestoreEnd }

    public enum PufferFileListStatus
    {
        Puffer_FileListStatus_Add,
        Puffer_FileListStatus_Delete,
        Puffer_FileListStatus_Update,
        Puffer_FileListStatus_Normal,
    }

    public enum ShowCurrentFileListType { Puffer_ShowCurrentFileList_None }

    public class PufferConfig
    {
        public string resDir;
        public uint pufferProductId;
        public string pufferServerUrl;
        public bool needFileRestore;
        public uint maxDownTask;
        public uint maxDownloadsPerTask;
        public uint maxDownloadSpeed;
        public ShowCurrentFileListType showFileList;
        public uint pufferGameId;
    }

    public interface IPufferCallBack
    {
        void OnInitReturn(bool isSuccess, UInt32 errorCode);
        void OnInitProgress(PufferInitStage stage, UInt32 nowSize, UInt32 totalSize);
        void OnDownloadReturn(UInt64 taskId, UInt32 fileid, bool isSuccess, UInt32 errorCode);
        void OnDownloadProgress(UInt64 taskId, UInt64 nowSize, UInt64 totalSize);
        void OnRestoreReturn(bool isSuccess, UInt32 errorCode);
        void OnRestoreProgress(PufferRestoreStage stage, UInt32 nowSize, UInt32 totalSize);
        void OnDownloadBatchReturn(UInt64 batchTaskId, UInt32 fileid, bool isSuccess, UInt32 errorCode, PufferBatchDownloadType batchType, string strRet);
        void OnDownloadBatchProgress(UInt64 batchTaskId, UInt64 nowSize, UInt64 totalSize);
        void OnPufferFileListItem(string fileName, PufferFileListStatus st);
    }

    public interface IPufferMgrInterface
    {
        bool InitResManager(PufferConfig config, IPufferCallBack callback);
        UInt64 StartRestoreFiles(uint priority);
        UInt64 DownloadBatchDir(string dir, bool blSubDir, bool forceSync, uint priority);
        UInt64 DownloadBatchList(List<uint> fileIds, bool forceSync, uint priority);
        bool RemoveTask(UInt64 taskId);
        double GetCurrentSpeed();
        void Update();
        void UnInitResManager();
    }

    public class PufferFactory
    {
        private static readonly PufferFactory instance = new PufferFactory();
        private IPufferMgrInterface pufferMgr;

        public static PufferFactory GetInstance()
        {
            return instance;
        }

        public void CreatePufferMgr()
        {
            if (pufferMgr == null)
            {
                pufferMgr = new PufferMgr();
            }
        }

        public IPufferMgrInterface GetPufferMgr()
        {
            return pufferMgr;
        }

        public void ReleasePufferMgr()
        {
            pufferMgr = null;
        }
    }

    internal class PufferMgr : IPufferMgrInterface
    {
        private enum ErrorCode : uint { ProductMissing = 1, FileMissing, WriteFailed, Md5Mismatch, NotOnList }

        // Where the last successful init keeps the file list, under resDir: "md5<TAB>path" a line.
        private const string SavedListName = ".puffer_filelist";

        private PufferConfig config;
        private IPufferCallBack callback;
        private string productDir;
        private List<string> paths = new List<string>();
        private List<string> md5s = new List<string>();
        // The work runs one piece after another, keyed by its task id (0 for init and restore reports).
        private readonly List<KeyValuePair<UInt64, IEnumerator>> work = new List<KeyValuePair<UInt64, IEnumerator>>();
        private UInt64 lastTaskId;
        private UInt64 taskBytes;
        private readonly Stopwatch taskClock = new Stopwatch();

        public bool InitResManager(PufferConfig config, IPufferCallBack callback)
        {
            if (config == null || callback == null || string.IsNullOrEmpty(config.resDir) || string.IsNullOrEmpty(config.pufferServerUrl))
            {
                return false;
            }
            this.config = config;
            this.callback = callback;
            string serverDir = config.pufferServerUrl.StartsWith("file://") ? new Uri(config.pufferServerUrl).LocalPath : config.pufferServerUrl;
            productDir = Path.Combine(serverDir, config.pufferProductId.ToString());
            work.Add(new KeyValuePair<UInt64, IEnumerator>(0, Stages<PufferInitStage>(callback.OnInitProgress, CompareFileList)));
            return true;
        }

        private void CompareFileList()
        {
            if (!Directory.Exists(productDir))
            {
                callback.OnInitReturn(false, (uint)ErrorCode.ProductMissing);
                return;
            }
            paths = Directory.GetFiles(productDir, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(productDir, file).Replace('\\', '/'))
                .OrderBy(path => path, StringComparer.Ordinal).ToList();
            md5s = paths.Select(path => Md5(Path.Combine(productDir, path))).ToList();

            string savedList = Path.Combine(config.resDir, SavedListName);
            Dictionary<string, string> saved = File.Exists(savedList)
                ? File.ReadAllLines(savedList).Select(line => line.Split('\t')).ToDictionary(fields => fields[1], fields => fields[0])
                : null;
            for (int i = 0; i < paths.Count; i++)
            {
                string savedMd5 = null;
                bool unchanged = saved == null || (saved.TryGetValue(paths[i], out savedMd5) && savedMd5 == md5s[i]);
                callback.OnPufferFileListItem(paths[i], unchanged ? PufferFileListStatus.Puffer_FileListStatus_Normal
                    : savedMd5 == null ? PufferFileListStatus.Puffer_FileListStatus_Add : PufferFileListStatus.Puffer_FileListStatus_Update);
            }
            foreach (string path in saved == null ? Enumerable.Empty<string>() : saved.Keys.Except(paths))
            {
                callback.OnPufferFileListItem(path, PufferFileListStatus.Puffer_FileListStatus_Delete);
            }
            Directory.CreateDirectory(config.resDir);
            File.WriteAllLines(savedList, paths.Select((path, i) => md5s[i] + "\t" + path));
            callback.OnInitReturn(true, 0);
        }

        /// <summary>
        /// The files on the list that stand under resDir with another md5; UInt64.MaxValue when there are none.
        /// </summary>
        public UInt64 StartRestoreFiles(uint priority)
        {
            List<uint> damaged = FileIds().Where(id => File.Exists(LocalPath(id)) && Md5(LocalPath(id)) != md5s[(int)id]).ToList();
            work.Add(new KeyValuePair<UInt64, IEnumerator>(0, Stages<PufferRestoreStage>(callback.OnRestoreProgress, () => callback.OnRestoreReturn(true, 0))));
            return damaged.Count == 0 ? UInt64.MaxValue : AddBatch(damaged, true);
        }

        public UInt64 DownloadBatchDir(string dir, bool blSubDir, bool forceSync, uint priority)
        {
            string prefix = dir.TrimEnd('/') + "/";
            return AddBatch(FileIds().Where(id => paths[(int)id].StartsWith(prefix, StringComparison.Ordinal)
                && (blSubDir || paths[(int)id].IndexOf('/', prefix.Length) < 0)), forceSync);
        }

        public UInt64 DownloadBatchList(List<uint> fileIds, bool forceSync, uint priority)
        {
            return AddBatch(fileIds, forceSync);
        }

        public bool RemoveTask(UInt64 taskId)
        {
            return work.RemoveAll(item => item.Key == taskId) > 0;
        }

        public double GetCurrentSpeed()
        {
            double seconds = taskClock.Elapsed.TotalSeconds;
            return seconds > 0 ? taskBytes / seconds : 0;
        }

        public void Update()
        {
            if (work.Count > 0 && !work[0].Value.MoveNext())
            {
                work.RemoveAt(0);
            }
        }

        public void UnInitResManager()
        {
            work.Clear();
            config = null;
            callback = null;
        }

        private IEnumerator Stages<T>(Action<T, uint, uint> report, Action end)
        {
            T[] stages = (T[])Enum.GetValues(typeof(T));
            for (int i = 0; i < stages.Length; i++)
            {
                report(stages[i], (uint)i + 1, (uint)stages.Length);
                yield return null;
            }
            end();
        }

        /// <summary>
        /// Leaves out the files whose local copy already has the list's md5, unless forceSync.
        /// </summary>
        private UInt64 AddBatch(IEnumerable<uint> fileIds, bool forceSync)
        {
            List<uint> files = fileIds.Where(id => forceSync || id >= paths.Count || !File.Exists(LocalPath(id)) || Md5(LocalPath(id)) != md5s[(int)id]).ToList();
            UInt64 taskId = ++lastTaskId;
            work.Add(new KeyValuePair<UInt64, IEnumerator>(taskId, Batch(taskId, files)));
            return taskId;
        }

        private IEnumerator Batch(UInt64 taskId, List<uint> files)
        {
            UInt64 totalBytes = 0;
            foreach (uint id in files.Where(id => id < paths.Count && File.Exists(ServerPath(id))))
            {
                totalBytes += (UInt64)new FileInfo(ServerPath(id)).Length;
            }
            taskBytes = 0;
            taskClock.Restart();
            callback.OnDownloadBatchProgress(taskId, 0, totalBytes);
            int failed = 0;
            uint lastErrorCode = 0;
            foreach (uint id in files)
            {
                yield return null;
                uint errorCode = Copy(id);
                UInt64 size = errorCode == 0 ? (UInt64)new FileInfo(LocalPath(id)).Length : 0;
                taskBytes += size;
                callback.OnDownloadProgress(taskId, size, size);
                callback.OnDownloadReturn(taskId, id, errorCode == 0, errorCode);
                if (errorCode != 0)
                {
                    failed++;
                    lastErrorCode = errorCode;
                    callback.OnDownloadBatchReturn(taskId, id, false, errorCode, PufferBatchDownloadType.PBT_FileTask, string.Format("file {0}: {1}", id, (ErrorCode)errorCode));
                }
                callback.OnDownloadBatchProgress(taskId, taskBytes, totalBytes);
            }
            taskClock.Stop();
            callback.OnDownloadBatchReturn(taskId, UInt32.MaxValue, failed == 0, lastErrorCode, PufferBatchDownloadType.PBT_TaskFinish,
                string.Format("{0} succeeded, {1} failed", files.Count - failed, failed));
        }

        private uint Copy(uint id)
        {
            if (id >= paths.Count)
            {
                return (uint)ErrorCode.NotOnList;
            }
            if (!File.Exists(ServerPath(id)))
            {
                return (uint)ErrorCode.FileMissing;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LocalPath(id)));
                File.Copy(ServerPath(id), LocalPath(id), true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return (uint)ErrorCode.WriteFailed;
            }
            return Md5(LocalPath(id)) == md5s[(int)id] ? 0 : (uint)ErrorCode.Md5Mismatch;
        }

        private IEnumerable<uint> FileIds()
        {
            return Enumerable.Range(0, paths.Count).Select(i => (uint)i);
        }

        private string ServerPath(uint id)
        {
            return Path.Combine(productDir, paths[(int)id]);
        }

        private string LocalPath(uint id)
        {
            return Path.Combine(config.resDir, paths[(int)id]);
        }

        private static string Md5(string file)
        {
            return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file)));
        }
    }
}
