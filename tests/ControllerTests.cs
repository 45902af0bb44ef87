/*
 * Checks how task edits, compiling, updates of the system bus device, download and boot
 * application creation handle the device manager data stored with the bus. Each test opens the
 * Sample project through Standin, runs text commands, and compares tool JSON, command output and
 * Standin.Stored snapshots taken before and after. ProjectFile builds the expected controller file
 * bytes without using the code under test, so the download and bootapp output can be compared byte
 * for byte, and the last test checks ProjectFileHelper against it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using _3S.CoDeSys.DeviceEditor;
using Xunit;

namespace Galvitec.DeviceManager.Tests
{
    /// <summary>Tasks and compile, system bus device update, project file on the controller and beside the boot application.</summary>
    public class ControllerTests
    {
        /// <summary>
        /// Reads the "tasks" array from the System_Bus tool page, page 0 by default, as compact
        /// JSON, so the tests can compare it as exact text.
        /// </summary>
        private static string Tasks(int page = 0) => Standin.Tool("System_Bus", page)["tasks"].ToString(Newtonsoft.Json.Formatting.None);

        [Fact]
        public void TaskChangesAreAnnouncedToTheToolsAndStored()
        {
            // SlowTask with the interval T#1s500ms must reach both tool pages 0 and 1 as cycleTime
            // "1500ms".
            Standin.Open(Standin.Sample, "open System_Bus", "task add Task_Configuration SlowTask T#1s500ms");
            Assert.Contains("{\"name\":\"SlowTask\",\"cycleTime\":\"1500ms\"}", Tasks());
            Assert.Contains("{\"name\":\"SlowTask\",\"cycleTime\":\"1500ms\"}", Tasks(1));

            // After these two commands the tools must show MainTask at 20ms and FastTask at 2ms,
            // in that order, and the stored project must hold the same array.
            Standin.Run("task interval MainTask 20", "task remove SlowTask");

            Assert.Equal("[{\"name\":\"MainTask\",\"cycleTime\":\"20ms\"},{\"name\":\"FastTask\",\"cycleTime\":\"2ms\"}]", Tasks());
            var stored = Standin.Stored();
            Assert.Contains("\"tasks\":[{\"name\":\"MainTask\",\"cycleTime\":\"20ms\"},{\"name\":\"FastTask\",\"cycleTime\":\"2ms\"}]", Standin.Text(stored.Project));
            // Storing the data also fills in a CRC and an I/O application id.
            Assert.NotEqual(0u, stored.Crc);
            Assert.NotEqual(Guid.Empty, stored.IoApp);

            // Pasting a copy of FastTask into the task configuration makes three tasks.
            Standin.Run("copy FastTask", "paste Task_Configuration");
            Assert.Equal(3, Standin.Tool("System_Bus")["tasks"].Count());
        }

        [Fact]
        public void CompileReportsASyncProgramCallThatIsNotFirstOrInTwoTasks()
        {
            // Page 1 of the bus tool marks MainTask as the sync task, and with the default calls
            // the build reports no errors.
            Standin.Open(Standin.Sample, "open System_Bus", "tool System_Bus 1 DeviceManagerTool.setSyncTask('MainTask')");
            Assert.Contains("compile Application: 0 errors", Standin.Run("build"));

            // Calling SYNC_PRG after PLC_PRG in the sync task is one error, and rebuild runs the
            // same check as build.
            string notFirst = Standin.Run("task calls MainTask PLC_PRG IoDrvUR20Control.SYNC_PRG", "rebuild");
            // Restoring the order but also calling SYNC_PRG in FastTask is again one error, this
            // time reached through generatecode.
            string twice = Standin.Run("task calls MainTask IoDrvUR20Control.SYNC_PRG PLC_PRG", "task calls FastTask IoDrvUR20Control.SYNC_PRG", "generatecode");

            Assert.Contains("compile: Error: Task 'IoDrvUR20Control.SYNC_PRG' does not reference process data image", notFirst);
            Assert.Contains("compile Application: 1 errors", notFirst);
            Assert.Contains("compile Application: 1 errors", twice);
            Assert.Contains("[Build] Error: Task 'IoDrvUR20Control.SYNC_PRG'", Standin.Run("messages"));
            // Marking FastTask as the sync task and then removing FastTask still leaves one error
            // on build.
            Assert.Contains("compile Application: 1 errors", Standin.Run("tool System_Bus 1 DeviceManagerTool.setSyncTask('FastTask')", "task remove FastTask", "build"));
        }

        [Fact]
        public void BusDeviceUpdateKeepsTheDeviceManagerData()
        {
            Standin.Open(Standin.Sample, "open System_Bus", "tool System_Bus 1 DeviceManagerTool.setSyncTask('MainTask')");
            var before = Standin.Stored();

            Standin.Run("update System_Bus 1.0.0.0");
            var old = Standin.Stored();
            Standin.Run("update System_Bus 2.0.0.0");
            var updated = Standin.Stored();

            Assert.Equal((before.Project, before.SyncTask), (old.Project, old.SyncTask));
            Assert.True(string.IsNullOrEmpty(old.Config));
            Assert.Equal((before.Project, before.Config, before.SyncTask), (updated.Project, updated.Config, updated.SyncTask));
            Assert.NotEqual(Guid.Empty, updated.IoApp);
            // Updating a module or the PLC must leave the stored snapshot unchanged.
            Standin.Run("update DI_1 1.0.0.0", "update PLC 1.0.0.0");
            Assert.Equal(updated, Standin.Stored());
            var bus = Standin.Host.Device("System_Bus").MetaObject;
            // After the bus update, the connector editor inside the bus editor frame has
            // SkipReload set.
            Assert.True(((IDeviceEditorFrame2)Standin.Host.GetEditors(bus.ProjectHandle, bus.ObjectGuid)[0]).BaseDeviceEditors.OfType<SystemBusConnectorEditor>().Single().SkipReload);
        }

        [Fact]
        public void DownloadReplacesTheProjectFileOnTheController()
        {
            // The login output ends with the controller folder, and 20 is the length of
            // "controller files in ", which is skipped to get the path.
            string login = Standin.Open(Standin.Sample, "login");
            string file = Path.Combine(login.Substring(login.IndexOf("controller files in ") + 20).Trim(), "wmdevicemanager.prj");
            File.WriteAllText(file, "old");

            Standin.Run("download");

            Assert.Equal(ProjectFile(Standin.Stored().Config), File.ReadAllBytes(file));
            Standin.Run("logout", "update System_Bus 1.0.0.0", "login", "download");
            Assert.Equal(ProjectFile(Standin.Stored().Project), File.ReadAllBytes(file));
            // The project is cut before the System_Bus line, so it has no bus, and download
            // deletes the old file instead of writing one.
            Standin.Open(Standin.NewBus.Substring(0, Standin.NewBus.IndexOf("  device System_Bus")), "login");
            File.WriteAllText(file, "old");
            Standin.Run("download");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void BootApplicationOfTheIoApplicationGetsTheProjectFileBesideIt()
        {
            // A second application, Visu, is put in front of the bus line.
            string project = Standin.Sample.Replace("  device System_Bus", "    application Visu\n  device System_Bus");
            string folder = Path.GetDirectoryName(Standin.TempFile("x"));
            Standin.Open(project, $"bootapp \"{folder}\"");
            Assert.Equal(ProjectFile(Standin.Stored().Config), File.ReadAllBytes(Path.Combine(folder, "wmdevicemanager.prj")));

            string other = Path.GetDirectoryName(Standin.TempFile("x"));
            // With Visu active, only Visu.app is written and no project file goes beside it.
            Assert.Equal("boot application files: Visu.app", Standin.Run("active Visu", $"bootapp \"{other}\"").Trim());

            // A directory named like the project file makes the write fail, and the error must
            // appear in the messages tagged with the bus path PLC.System_Bus.
            string blocked = Directory.CreateDirectory(Standin.TempFile("wmdevicemanager.prj")).FullName;
            Assert.Contains($"[Device Manager] Error: Access to the path '{blocked}' is denied. (PLC.System_Bus)",
                Standin.Run("active Application", $"bootapp \"{Path.GetDirectoryName(blocked)}\"", "messages"));
        }

        /// <summary>Two bytes 0, the CRC-32 of the deploy text, then its hex pairs as decimal numbers joined by ", ".</summary>
        private static byte[] ProjectFile(string deploy)
        {
            // This is the standard reflected CRC-32 (polynomial 0xEDB88320, start value all ones,
            // final complement), computed over the deploy text including any quotes.
            uint crc = 0xffffffff;
            foreach (byte b in Encoding.ASCII.GetBytes(deploy))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            // The hex text is read without its surrounding single quotes, while the CRC above
            // still covers them.
            string text = string.Join(", ", Standin.Bytes(deploy.Trim('\'')));
            // The CRC bytes come from BitConverter, so they are in the machine's byte order, and
            // they take bytes 2 to 5, leaving the text to start at byte 6.
            return new byte[2].Concat(BitConverter.GetBytes(~crc)).Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        }

        [Fact]
        public void ProjectFileDataNeedsAnEvenLengthHexText()
        {
            // A quoted and an unquoted hex text are both accepted.
            Assert.Equal(ProjectFile("'0A1F'"), ProjectFileHelper.GetProjectFileData("'0A1F'"));
            // "0A1F" gives the pairs 0x0A = 10 and 0x1F = 31, so the six bytes from offset 6 read
            // "10, 31".
            Assert.Equal("10, 31", Encoding.ASCII.GetString(ProjectFileHelper.GetProjectFileData("0A1F"), 6, 6));
            // A hex text of odd length throws, and so does text that is not hex, such as JSON.
            Assert.ThrowsAny<Exception>(() => ProjectFileHelper.GetProjectFileData("0A1"));
            Assert.ThrowsAny<Exception>(() => ProjectFileHelper.GetProjectFileData("{\"v\":1}"));
        }
    }
}
