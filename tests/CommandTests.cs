/*
 * Checks device manager commands on the Sample project, run as text through Standin: which
 * commands are hidden or disabled on a module or on the bus, what the devicemanagertest dump
 * commands write for the front editor, and which icon the navigator tree shows. Each test opens
 * the project with Standin.Open and then checks the text that Standin.Run returns, along with
 * Standin.Children and Standin.Stored. The last two tests open the project and then call
 * TasksHelper.GetInterval and the ObjectsHelper identifier helpers directly.
 */
using System.IO;
using Xunit;

namespace Galvitec.DeviceManager.Tests
{
    /// <summary>Customized device commands, test dump commands, navigator icon; and the rules they rest on.</summary>
    public class CommandTests
    {
        [Fact]
        public void DeviceCommandsAreHiddenAndIgnoredOnModules()
        {
            // DI_1 is a module under System_Bus, so every device command below must behave as it
            // does on a module.
            Standin.Open(Standin.Sample, "select DI_1");
            // The check takes the command's first word, so each of these seven commands must
            // report "hidden, disabled" and none may print "added".
            foreach (string command in new[] { "adddevice 61442 \"16C1 0201\" 1.0.0.0", "addfolder Folder", "disable", "insert 61442 \"16C1 0201\" 1.0.0.0",
                "plug 61442 \"16C1 0201\" 1.0.0.0", "replace 61442 \"16C1 0202\" 1.0.0.0", "scan" })
            {
                string output = Standin.Run(command);
                Assert.Contains(command.Split(' ')[0] + ": hidden, disabled", output);
                Assert.DoesNotContain("added", output);
            }
            // Running the commands changed nothing: DI_1 still has no children, and the bus still
            // holds only its two modules in the same order.
            Assert.Empty(Standin.Children("DI_1"));
            Assert.Equal(new[] { "DI_1", "DO_1" }, Standin.Children("System_Bus"));
            // The tree still shows DI_1 with its own identity and the default host icon.
            Assert.Contains("DI_1  device [61442 16C1 0201 1.0.0.0]  icon=host", Standin.Run("tree"));
        }

        [Fact]
        public void DeviceCommandsOnTheBusAndElsewhere()
        {
            Standin.Open(Standin.Sample, "select System_Bus");

            // On the bus, adddevice opens the System Bus Details page of the bus editor and adds
            // nothing, while addfolder stays hidden.
            Assert.Contains("editor System_Bus: Device Manager, System Bus Details", Standin.Run("adddevice"));
            Assert.Contains("addfolder: hidden, disabled", Standin.Run("addfolder Folder"));
            // The new device is reported as PLC.Spare, so the output names it under PLC and not
            // under the bus.
            Assert.Contains("added PLC.Spare", Standin.Run("insert 61442 \"16C1 0201\" 1.0.0.0 Spare"));
            Assert.Contains("added PLC.Folder", Standin.Run("select PLC", "addfolder Folder"));
            // The scan output lists the devices it finds under PLC, Spare with its identity and
            // System_Bus, so the earlier insert took effect.
            Assert.Contains("scan PLC: Spare [61442 16C1 0201 1.0.0.0], System_Bus", Standin.Run("scan"));
            Assert.Contains("Spare disabled: True", Standin.Run("select Spare", "disable"));
        }

        [Fact]
        public void TestCommandsDumpTheFrontEditorsData()
        {
            // One file is reused for every dump, so Dump deletes it first.
            string file = Standin.TempFile("dump.txt");
            Standin.Open(Standin.Sample, "open System_Bus");
            // Dump returns null when the command wrote no file, and without the delete an earlier
            // dump would hide that.
            string Dump(string what)
            {
                File.Delete(file);
                Standin.Run($"devicemanagertest {what} \"{file}\"");
                return File.Exists(file) ? File.ReadAllText(file) : null;
            }

            // With the bus editor in front, dumpproject and dumpconfiguration write exactly the
            // stored project and configuration texts.
            Assert.Equal(Standin.Stored().Project, Dump("dumpproject"));
            Assert.Equal(Standin.Stored().Config, Dump("dumpconfiguration"));
            Assert.Contains("\"devices\":{\"guid\":\"0001\",\"name\":\"System_Bus\"", Dump("dumpdevicesetup"));
            Assert.StartsWith("{\"id\":\"0001\",\"name\":\"System_Bus\"", Dump("dumpdevice"));
            Assert.StartsWith("<DeviceManager><Project>", Dump("dumpcustomitem"));
            // Without a file argument the command prints nothing.
            Assert.Equal("", Standin.Run("devicemanagertest dumpproject"));
            // Opening DI_1 brings its editor to the front, so the next dumps describe the module
            // and not the bus.
            Standin.Run("open DI_1");
            Assert.StartsWith("<DeviceManager><Id>d1000000-0000-4000-8000-000000000001</Id><Name>DI_1</Name>", Dump("dumpcustomitem"));
            Assert.StartsWith("{\"id\":\"d1000000-0000-4000-8000-000000000001\",\"name\":\"DI_1\"", Dump("dumpdevice"));

            // With both editors closed there is no front editor, so no file is written and the
            // command reports "hidden, enabled".
            Standin.Run("close DI_1", "close System_Bus");
            Assert.Null(Dump("dumpproject"));
            Assert.Contains("devicemanagertest dumpproject: hidden, enabled", Standin.Run("devicemanagertest dumpproject"));
        }

        [Fact]
        public void SystemBusShowsTheImageOfItsDeviceDescription()
        {
            string tree = Standin.Open(Standin.Sample, "tree");
            Assert.Contains("System_Bus  device [61441 16C1 0100 2.0.0.0]  icon=systembus.png", tree);
            Assert.Contains("PLC  device [4096 0000 0001 1.0.0.0]  icon=host", tree);

            Assert.Contains("System_Bus  device [61441 16C1 0100 1.0.0.0]  icon=host", Standin.Run("update System_Bus 1.0.0.0", "tree"));
        }

        [Fact]
        public void TaskIntervalsAreReadAsMillisecondsOrInTheTasksUnit()
        {
            Standin.Open(Standin.Sample);
            string unit = "us";
            // A duration literal is read in milliseconds and switches the unit to "ms": T#1s500ms
            // gives 1000 + 500 = 1500.
            Assert.Equal(1500u, TasksHelper.GetInterval("T#1s500ms", ref unit));
            Assert.Equal("ms", unit);
            unit = "us";
            // A plain number keeps the unit that was passed in, here "us".
            Assert.Equal(250u, TasksHelper.GetInterval("250", ref unit));
            Assert.Equal("us", unit);
            // 4294967296 is 2^32, one more than uint.MaxValue, so it gives 0 and is not wrapped.
            Assert.Equal(0u, TasksHelper.GetInterval("4294967296", ref unit));
            // Text left over after a duration also gives 0.
            Assert.Equal(0u, TasksHelper.GetInterval("T#10ms 5", ref unit));
        }

        [Fact]
        public void IecIdentifiersAreBuiltFromFreeText()
        {
            Standin.Open(Standin.Sample);
            // The leading digit gets an underscore in front, the space and hyphen become
            // underscores, and the "!" is dropped.
            Assert.Equal("_3_Axis_Drive", ObjectsHelper.BuildIecIdentifier("3 Axis-Drive!"));
            // The IEC keyword IF gets an underscore at the end.
            Assert.Equal("IF_", ObjectsHelper.BuildIecIdentifier("IF"));
            var module = Standin.Host.Device("DI_1").MetaObject;
            var host = ObjectsHelper.GetHostStub(module.ProjectHandle, module.ObjectGuid);
            // "Inputs" is free under the module's host, but "DO_1", the name of the sibling
            // module, is not.
            Assert.True(ObjectsHelper.CheckUniqueIdentifier(module.ProjectHandle, "Inputs", module.ObjectGuid, host, null));
            Assert.False(ObjectsHelper.CheckUniqueIdentifier(module.ProjectHandle, "DO_1", module.ObjectGuid, host, null));
        }
    }
}
