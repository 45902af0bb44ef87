/*
 * Reads and edits the tasks of the I/O application linked to a system bus device's host, and turns
 * them into script-like text for the device's web view and connector editor pages. The host
 * device's driver info names the I/O application, and every lookup falls back to an empty result
 * when that application is unset or missing. Other helpers find, move, insert or remove the
 * IoDrvUR20Control.SYNC_PRG call in a task, with names compared ignoring case. Task intervals are
 * parsed with a shared language-model scanner.
 */
using System;
using System.Linq;
using System.Text;
using _3S.CoDeSys;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;
using _3S.CoDeSys.TaskConfig;
using Galvitec.DeviceManager.Properties;

namespace Galvitec.DeviceManager
{
    public static class TasksHelper
    {
        /// <summary>
        /// One scanner and one token are shared by ScanDuration and ScanDWORD. Each scan calls
        /// Initialize first, so nothing from an earlier string remains.
        /// </summary>
        private static readonly IScanner s_scanner = APEnvironment.LanguageModelMgr.CreateScanner("", false, false, false, false);
        private static IToken s_token;

        /// <summary>
        /// Returns the command-line switch read by the change handler, so the answer is the same
        /// for every device passed in.
        /// </summary>
        public static bool SupportsTaskSyncronization(IDeviceObject systemBusDevice)
        {
            return APEnvironment.TaskConfigChangeHandler.SupportTaskSynchronization;
        }

        ///  <summary>
        ///  Gets the task configuration string of the tasks of the I/O application
        ///  linked to the system bus.
        ///  </summary>
        ///  <param name="projectHandle">
        ///  The project handle of the system bus device.
        ///  </param>
        ///  <param name="systemBusGuid"> 
        ///  The guid of the systemBus in which task configuration
        ///  object is displayed.
        ///  </param> 
        ///  <param name="guidIoApp"> 
        ///  the guid of the IoApp which is linked to the
        ///  system bus. This may be Empty if no IoApp is linked to the
        ///  system bus. 
        ///  </param>
        public static string GetTaskConfigurationString(int projectHandle, Guid systemBusGuid, out Guid guidIoApp)
        {
            // Driver info comes from the host of the system bus; the system bus device itself only
            // feeds the synchronization check.
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(projectHandle, systemBusGuid);

            var device = (IDeviceObject2)APEnvironment.ObjectMgr.GetObjectToRead(hostStub.ProjectHandle, hostStub.ObjectGuid).Object;

            var systemBusDevice = (IDeviceObject)APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, systemBusGuid).Object;

            guidIoApp = Guid.Empty;

            ITaskObject[] configs;
            // With synchronization off, or no existing I/O application, the task list is empty.
            // The result is then "var tasks = [];" and guidIoApp stays Empty.
            if (SupportsTaskSyncronization(systemBusDevice))
            {
                var driverInfo = device.DriverInfo as IDriverInfo2;
                if (driverInfo != null && driverInfo.IoApplication != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(projectHandle, driverInfo.IoApplication))
                {
                    guidIoApp = driverInfo.IoApplication;
                    configs = ObjectsHelper.GetTasks(projectHandle, driverInfo.IoApplication);
                }
                else
                {
                    configs = new ITaskObject[0];
                }
            }
            else
            {
                configs = new ITaskObject[0];
            }

            StringBuilder taskDeclarations = new StringBuilder();
            StringBuilder taskConfiguration = new StringBuilder();

            taskConfiguration.Append("var tasks = [");
            // Tasks are numbered from 1 in list order, and cyclic tasks also get a cycle time.
            // Example: cyclic Main with interval 10 and unit ms, then event task Ev, gives var
            // task1 = { name: 'Main', cycleTime: '10ms' };var task2 = { name: 'Ev' };var tasks =
            // [task1, task2];
            for (int i = 0; i < configs.Length; i++)
            {
                if (configs[i].KindOf == KindOfTask.Cyclic)
                {
                    // GetInterval replaces the unit with ms when the interval is a duration
                    // literal.
                    string unit = configs[i].IntervalUnit;
                    uint interval = GetInterval(configs[i].Interval, ref unit);

                    taskDeclarations.Append(string.Format("var task{0} = {{ name: '{1}', cycleTime: '{2}{3}' }};", i + 1, configs[i].Name, interval, unit));
                }
                else
                {
                    taskDeclarations.Append(string.Format("var task{0} = {{ name: '{1}' }};", i + 1, configs[i].Name));
                }
                if (i > 0)
                {
                    taskConfiguration.Append(", ");
                }
                taskConfiguration.Append($"task{i + 1}");
            }
            taskConfiguration.Append("];");

            // The declarations are placed before the tasks array that refers to them.
            return taskDeclarations.ToString() + taskConfiguration.ToString();
        }

       

        /// <summary>
        /// Update the web view of device editors.
        /// </summary>
        public static void UpdateTaskConfiguration(int projectHandle, Guid systemBusGuid)
        {
            // SetTaskConfiguration
            string taskConfigurationString;
            Guid ioApplication;
            // Called at once from TaskConfigChangeHandler or after a compound action ends. The
            // same string and I/O application GUID go to the device's web view and to the
            // connector editor pages.
            taskConfigurationString = GetTaskConfigurationString(projectHandle, systemBusGuid, out ioApplication);
            APEnvironment.DevicesChangeHandler.GetWebView2(projectHandle, systemBusGuid).SetTaskConfiguration(taskConfigurationString, ioApplication);
            EditorsHelper.UpdateTaskConfigurationInConnectorEditorPages(projectHandle, systemBusGuid, ioApplication, taskConfigurationString);
       }

        /// <summary>
        /// Same I/O application lookup as GetTaskConfigurationString, but without the
        /// synchronization check.
        /// </summary>
        private static ITaskObject[] GetTasks(int projectHandle, Guid systemBusGuid)
        {
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(projectHandle, systemBusGuid);
            var device = (IDeviceObject2)APEnvironment.ObjectMgr.GetObjectToRead(hostStub.ProjectHandle, hostStub.ObjectGuid).Object;

            var driverInfo = device.DriverInfo as IDriverInfo2;
            if (driverInfo != null && driverInfo.IoApplication != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(projectHandle, driverInfo.IoApplication))
            {
                return ObjectsHelper.GetTasks(projectHandle, driverInfo.IoApplication);
            }
            else
            {
                return new ITaskObject[0];
            }
        }

        /// <summary>
        /// Returns the GUID of the task named taskName in the linked I/O application. It gives
        /// Guid.Empty when there is no such application or no task of that name.
        /// </summary>
        public static Guid GetTask(int projectHandle, Guid systemBusGuid, string taskName)
        {
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(projectHandle, systemBusGuid);
            var device = (IDeviceObject2)APEnvironment.ObjectMgr.GetObjectToRead(hostStub.ProjectHandle, hostStub.ObjectGuid).Object;
            IMetaObjectStub ioApp = null;
            var driverInfo = device.DriverInfo as IDriverInfo2;
            if (driverInfo != null && driverInfo.IoApplication != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(projectHandle, driverInfo.IoApplication))
            {
                ioApp = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, driverInfo.IoApplication);
            }
            if (ioApp != null)
            {
                ITaskObject currentTask = ObjectsHelper.GetTask(ioApp, taskName);
                if (currentTask != null)
                {
                    return currentTask.MetaObject.ObjectGuid;
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Each matching call adds a (task GUID, task name) pair. A task listing the sync program
        /// twice therefore appears twice, which the compile check counts as more than one.
        /// </summary>
        public static Tuple<Guid, string>[] GetTasksWithSystemBusSyncPrg(int projectHandle, Guid systemBusGuid)
        {
            LList<Tuple<Guid, string>> tasks = new LList<Tuple<Guid, string>>();
            foreach (ITaskObject currentTask in GetTasks(projectHandle, systemBusGuid))
            {
                if (currentTask.POUs != null)
                {
                    foreach (IPouObject pou in currentTask.POUs)
                    {
                        if (string.Compare(pou.Name, "IoDrvUR20Control.SYNC_PRG", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            tasks.Add(new Tuple<Guid, string>(currentTask.MetaObject.ObjectGuid, currentTask.Name));
                        }
                    }
                }
            }

            return tasks.ToArray();
        }

        /// <summary>
        /// True only when the object exists and is a task; any other object type gives false.
        /// </summary>
        public static bool CheckTaskExists(int projectHandle, Guid objectGuid)
        {
            return APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid) &&
                APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid).Object is ITaskObject;
        }

        /// <summary>
        /// Gives the position of the first sync program call in the task's POU list. It returns -1
        /// when the object is missing, is not a task, or has no such call.
        /// </summary>
        public static int GetSyncPrgIndex(int projectHandle, Guid taskGuid)
        {
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, taskGuid))
            {
                return -1;
            }
            ITaskObject task = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, taskGuid).Object as ITaskObject;
            if (task != null && task.POUs != null)
            {
                for (int i = 0; i < task.POUs.Count; i++)
                {
                    if (string.Compare(task.POUs[i].Name, "IoDrvUR20Control.SYNC_PRG", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Makes the sync program the first call of the task. Example: POUs [A, SYNC, B] give index
        /// 1, so SYNC is removed and reinserted, giving [SYNC, A, B]. At index 0 nothing is opened
        /// for modification and true is returned; at -1 a new call is created at the front.
        /// </summary>
        public static bool AddSystemBusSyncPrg(int projectHandle, Guid taskGuid)
        {
            // An empty or unknown task GUID gives false without touching the project.
            if (taskGuid == Guid.Empty || !APEnvironment.ObjectMgr.ExistsObject(projectHandle, taskGuid))
            {
                return false;
            }
            IMetaObject metaObject = null;
            try
            {
                metaObject = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, taskGuid);
                ITaskObject task = (ITaskObject)metaObject.Object;
                int indexSyncTask = -1;
                for (int i = 0; i < task.POUs.Count; i++)
                {
                    if (string.Compare(task.POUs[i].Name, "IoDrvUR20Control.SYNC_PRG", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        indexSyncTask = i;
                        break;
                    }
                }

                if (indexSyncTask != 0)
                {
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, taskGuid);
                    ITaskObject taskToModify = (ITaskObject)metaObject.Object;

                    IPouObject syncTaskPouObject;
                    if (indexSyncTask == -1)
                    {
                        syncTaskPouObject = taskToModify.CreatePOU("IoDrvUR20Control.SYNC_PRG");
                    }
                    else
                    {
                        syncTaskPouObject = taskToModify.POUs[indexSyncTask];
                        taskToModify.POUs.RemoveAt(indexSyncTask);
                    }
                    taskToModify.POUs.Insert(0, syncTaskPouObject);
                }
                return true;
            }
            catch { }
            finally
            {
                // The object is written back whenever it was opened for modification, even when
                // the edit threw; in that case the method returns false.
                if (metaObject != null && metaObject.IsToModify)
                {
                    APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the first sync program call; later duplicates stay. An empty or unknown
        /// GUID, or any exception, ends the call without a result.
        /// </summary>
        public static void RemoveSystemBusSyncPrg(int projectHandle, Guid taskGuid)
        {
            if (taskGuid == Guid.Empty || !APEnvironment.ObjectMgr.ExistsObject(projectHandle, taskGuid))
            {
                return;
            }
            IMetaObject metaObject = null;
            try
            {
                metaObject = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, taskGuid);
                ITaskObject task = (ITaskObject)metaObject.Object;
                int indexSyncTask = -1;
                for (int i = 0; i < task.POUs.Count; i++)
                {
                    // Matched ignoring case, like the other sync program lookups.
                    if (string.Compare(task.POUs[i].Name, "IoDrvUR20Control.SYNC_PRG", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        indexSyncTask = i;
                        break;
                    }
                }
                if (indexSyncTask != -1)
                {
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, taskGuid);
                    ITaskObject taskToModify = (ITaskObject)metaObject.Object;
                    taskToModify.POUs.RemoveAt(indexSyncTask);
                }
                return;
            }
            catch { }
            finally
            {
                // Writing back in finally ensures the object taken for modification is always
                // stored.
                if (metaObject != null && metaObject.IsToModify)
                {
                    APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                }
            }
        }

        /// <summary>
        /// Tries a duration literal first, which forces the unit to ms, then a plain unsigned
        /// 32-bit number, which keeps the caller's unit. If neither parses, 0 is returned and the
        /// unit is left as it was.
        /// </summary>
        public static uint GetInterval(string taskInterval, ref string taskIntervalUnit)
        {
            uint interval;
            if (ScanDuration(taskInterval, out interval))
            {
                taskIntervalUnit = "ms";
                return interval;
            }
            if (ScanDWORD(taskInterval, out interval))
            {
                return interval;
            }

            return 0;
        }

        /// <summary>
        /// Succeeds only when the whole string is a single duration token without overflow; any
        /// trailing token makes it fail.
        /// </summary>
        private static bool ScanDuration(string st, out uint duration)
        {
            duration = 0;

            s_scanner.Initialize(st);

            bool overflow;
            if (s_scanner.GetNext(out s_token) == TokenType.Duration)
            {
                s_scanner.GetDuration(s_token, ref duration, out overflow);
                if (overflow)
                {
                    return false;
                }
                if (s_scanner.GetNext(out s_token) != TokenType.EOT)
                {
                    return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only a single integer token that has no minus, does not overflow, and fits in 32
        /// bits. Example: 4294967295 passes, 4294967296 fails the range test, and "10 ms" fails
        /// because a token follows the number.
        /// </summary>
        private static bool ScanDWORD(string st, out uint ui)
        {
            ui = 0;

            s_scanner.Initialize(st);

            ulong i;
            bool minus;
            bool overflow;
            Operator opUnary;
            if (s_scanner.GetNext(out s_token) == TokenType.Integer)
            {
                s_scanner.GetInteger(s_token, out i, out minus, out opUnary, out overflow);
                if (minus || overflow)
                {
                    return false;
                }
                if (i > 0xFFFFFFFF || i < 0)
                {
                    return false;
                }
                if (s_scanner.GetNext(out s_token) != TokenType.EOT)
                {
                    return false;
                }
                ui = (uint)i;
                return true;
            }
            return false;
        }
    }
}
