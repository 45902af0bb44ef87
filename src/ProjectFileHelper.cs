/*
 * Helpers that build a project file, write it to disk for an offline boot project, download it to
 * a connected device, or delete it there. Device operations look up the online device by GUID and
 * do nothing unless it is connected. Both device operations start an asynchronous call and then
 * pump Windows messages while waiting, so the UI stays responsive. Deletion waits on a state
 * object that its callback marks done, while downloads wait on the async handle and report
 * progress. Errors during waiting are swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;
using _3S.CoDeSys.PlcLogicObject;

using Galvitec.DeviceManager.Properties;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// State passed through the asynchronous delete; Infos stays null until the callback runs,
    /// which is how the caller detects completion.
    /// </summary>
    public class DirServiceStateInformation
    {
        private readonly IDirectoryFunctionService _dirService;
        public DirServiceStateInformation(IDirectoryFunctionService dirService )
        {
            _dirService = dirService;
        }
        public IDirectoryFunctionService DirService
        {
            get { return _dirService; }
        }
        public IDirInfo[] Infos
        {
            get; set;
        }
    }

    public static class ProjectFileHelper
    {
        /// <summary>
        /// Builds a dotted application path by walking up parent objects until a PLC logic object
        /// is found, whose device name is returned; e.g. app "B" under folder "A" under a PLC logic
        /// object gives appName "A.B". If no PLC logic ancestor exists, deviceName stays empty and
        /// appName holds the full parent chain.
        /// </summary>
        private static void GetAppAndDeviceName(int projectHandle, Guid appGuid, out string appName, out string deviceName)
        {
            IMetaObjectStub app = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, appGuid);
            appName = app.Name;
            deviceName = string.Empty;
            while (app.ParentObjectGuid != Guid.Empty)
            {
                app = APEnvironment.ObjectMgr.GetMetaObjectStub(app.ProjectHandle, app.ParentObjectGuid);
                if (typeof(IPlcLogicObject).IsAssignableFrom(app.ObjectType))
                {
                    // hier muss der device name ausgelesen werden
                    IPlcLogicObject plcLogicObject = (IPlcLogicObject)APEnvironment.ObjectMgr.GetObjectToRead(app.ProjectHandle, app.ObjectGuid).Object;
                    deviceName = plcLogicObject.DeviceName;
                    return;
                }
                appName = app.Name + "." + appName;
            }
        }
        
        /// <summary>
        /// FileMode.Create replaces any existing file at the path with exactly fileData.
        /// </summary>
        public static void CreateProjectFileOfflineBootProject(string filePath, byte[] fileData)
        {
            using (AuthFileStream fs = LongPathFile.Open(filePath, System.IO.FileMode.Create))
            {
                fs.Write(fileData, 0, fileData.Length);
            }
        }
        /// <summary>
        /// Best-effort delete that returns after at most about 50 ms even if the device has not
        /// answered; failures are silently ignored.
        /// </summary>
        public static void DeleteProjectFileFromDevice(Guid guidDevice, string fileName)
        {
            var device = APEnvironment.OnlineMgr.GetOnlineDevice(guidDevice) as IOnlineDevice3;
            if (device == null || !device.IsConnected)
                return;
            IDirectoryFunctionService dirService = device.CreateDirFunctionService();
            IAsyncResult res = null;
            try
            {
                // The state object carries the directory service that begins the delete, so the
                // callback ends it on the same service.
                var delState = new DirServiceStateInformation(dirService);
                // Device paths use forward slashes, so Windows separators are converted.
                string deviceFileName = fileName.Replace("\\", "/");
                res = dirService.BeginDeleteFile(CallbackDeleteRuntimeSync, delState, deviceFileName);
                // When the call finished synchronously the callback is invoked here, so the wait
                // loop below sees Infos set.
                if (res.CompletedSynchronously)
                {
                    CallbackDeleteRuntimeSync(res);
                }

                long start = System.DateTime.Now.Ticks;
                while (delState.Infos == null)
                {
                    Application.DoEvents();
                    // wait max 50ms
                    if (System.DateTime.Now.Ticks - start > 500000)
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends the delete on the service carried in the state, and in finally always sets Infos to
        /// an empty array, so the waiting loop stops whether the delete succeeded or threw.
        /// </summary>
        private static void CallbackDeleteRuntimeSync(IAsyncResult result)
        {
            DirServiceStateInformation status = result.AsyncState as DirServiceStateInformation;
            try
            {
                status.DirService.EndDeleteFile(result);
            }
            catch 
            {
            }
            finally
            {
                if (status != null)
                    status.Infos = new IDirInfo[] { };
            }
        }
        
        /// <summary>
        /// Wraps the bytes in a stream for TransferFile; the stream is disposed only after the
        /// transfer and EndDownload return.
        /// </summary>
        public static void DownloadProjectFileToDevice(Guid guidDevice,  string fileName, byte[] fileData)
        {
            using (ChunkedMemoryStream s = new ChunkedMemoryStream(fileData))
            {
                TransferFile(guidDevice, s, fileName);
            }
        } 
        
        /// <summary>
        /// Builds file content as a zero header, then a CRC32 checksum, then the hex payload
        /// rewritten as comma-separated byte values in ASCII. The checksum is taken over the input
        /// before surrounding single quotes are trimmed. For example "'0AFF'" is trimmed to "0AFF"
        /// and the pairs "0A" and "FF" become the bytes 10 and 255. An odd number of hex digits or
        /// a non-hex character makes this method throw.
        /// </summary>
        public static byte[] GetProjectFileData(string deployData)
        {
            byte[] deployInfo = BitConverter.GetBytes((ushort)0x0000);
            byte[] bytedeployData = Encoding.ASCII.GetBytes(deployData);
            CRCSum cs = new CRCSum();
            byte[] dataChecksum = BitConverter.GetBytes(cs.CRC32Finish(bytedeployData, bytedeployData.Length));
            LStringBuilder data = new LStringBuilder();
            deployData = deployData.Trim(new char[] {'\''});
            for (int i = 0; i < deployData.Length; i += 2)
            {
                if (i > 0)
                    data.Append(", ");
                byte b = byte.Parse(string.Format("{0}{1}", deployData[i], deployData[i + 1]), System.Globalization.NumberStyles.HexNumber);
                data.Append(b);
            }
            byte[] content = Encoding.ASCII.GetBytes(data.ToString());
            byte[] fileData = new byte[deployInfo.Length + dataChecksum.Length + content.Length];
            Array.Copy(deployInfo, 0, fileData, 0, deployInfo.Length);
            Array.Copy(dataChecksum, 0, fileData, deployInfo.Length, dataChecksum.Length);
            Array.Copy(content, 0, fileData, deployInfo.Length + dataChecksum.Length, content.Length);

            return fileData;
        }

        /// <summary>
        /// Downloads the stream with checked transfer turned off where the download supports it,
        /// showing an abortable progress operation.
        /// </summary>
        private static void TransferFile(Guid guidDevice, Stream stream, string fileName)
        {
            var device = APEnvironment.OnlineMgr.GetOnlineDevice(guidDevice) as IOnlineDevice3;
            if (device == null || !device.IsConnected)
                return;
            IFileDownload2 fileDownload = (IFileDownload2)device.CreateFileDownload(stream, fileName);
            ICheckedFileTransfer ctrlFile = fileDownload as ICheckedFileTransfer;
            if (ctrlFile != null)
            {
                ctrlFile.DisableCheckedFileTransfer();
            }
            IAsyncResult res = fileDownload.BeginDownload(true, null, null);

            IProgressCallback prog = APEnvironment.Engine.StartLengthyOperation();
            prog.Abortable = true;
            try
            {
                long pos = 0;
                // Polls every 10 ms until the download signals completion.
                while (!res.AsyncWaitHandle.WaitOne(10, false))
                {
                    DownloadProgress progress;
                    long done, size;
                    fileDownload.GetProgress(res, out progress, out done, out size);

                    switch (progress)
                    {
                        case DownloadProgress.Initializing:
                            {
                                prog.TaskProgress(Resources.FileTrasferStateInitializing, 0);
                                break;
                            }
                        case DownloadProgress.Download:
                            {
                                // TaskProgress receives the bytes transferred since the previous
                                // poll, not the running total; e.g. done going 400 then 1000
                                // reports 400 then 600.
                                prog.TaskProgress(Resources.FileTransferStateDownload, (int)(done - pos));
                                pos = done;
                                break;
                            }
                        case DownloadProgress.Finished:
                            {
                                prog.TaskProgress(Resources.FileTransferStateFinish, 0);
                                break;
                            }
                    }

                    if (prog.Aborting)
                    {
                        // Cancelling only requests the stop; the loop keeps polling until the wait
                        // handle signals.
                        fileDownload.CancelDownload(res);
                    }

                    Application.DoEvents();
                }
            }
            catch 
            {
            }
            finally
            {
                prog.Finish();
            }
            // Called after the progress operation is finished and outside the try, so any error it
            // reports reaches the caller.
            fileDownload.EndDownload(res);
        }
    }
}
