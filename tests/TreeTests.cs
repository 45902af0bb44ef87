/*
 * Checks that the overview tool and the device tree stay in step in both directions. Edits sent as
 * tool calls are checked in the tree, the module parameters and the stored project. Tree commands
 * (copy, paste, move, remove, rename, undo) are checked in the tool's device list. Further tests
 * show edits being refused or cancelled: adding, removing or renaming on an online controller,
 * pasting a folder under the bus, renaming a port, and adding a second bus. Others show a
 * controller change reaching every open tool page and a tool error becoming a bus message.
 */
using System.Linq;
using Xunit;

namespace Galvitec.DeviceManager.Tests
{
    /// <summary>Tool and device tree in step, controller change, tool errors.</summary>
    public class TreeTests
    {
        /// <summary>
        /// Names from status() in list order; the details page (page 1) also lists nested modules,
        /// as the first test shows.
        /// </summary>
        private static string[] ToolDevices(int page = 0) => Standin.Tool("System_Bus", page)["devices"].Select(d => (string)d).ToArray();

        [Fact]
        public void EditsInTheOverviewToolChangeTheDeviceTree()
        {
            // Children gives only direct children, so nested modules are checked parent by parent.
            Standin.Open(Standin.Sample, Standin.SubBus);
            Assert.Equal(new[] { "DI_1", "DO_1", "Module" }, Standin.Children("System_Bus"));
            Assert.Equal(new[] { "IoLinkMaster" }, Standin.Children("Module"));
            Assert.Equal(new[] { "Port", "Port_1" }, Standin.Children("IoLinkMaster"));
            Assert.Equal("Module", Standin.Module("Module").Name);
            Assert.Contains("\"name\":\"Port_1\"", Standin.Module("Port_1").SetupEntry);
            // The coupler carries its display name and numeric id as parameters; 515 is 0x0203,
            // the last part of the '16C1 0203' passed to addModule.
            Assert.Contains("0x80000000 DeviceManagerModuleName std:STRING(16) None offline=Read online=Read = 'Sub Bus Coupler'", Standin.Run("params Module"));
            Assert.Contains("0x80000001 DeviceManagerModuleId std:UDINT None offline=Read online=Read = 515", Standin.Run("params Module"));

            // Four edits in one batch: remove DI_1, move Module ahead of DO_1, rename DO_1, and
            // replace Port's channels.
            Standin.Run(
                "tool System_Bus 0 DeviceManagerTool.removeModule('DI_1')",
                "tool System_Bus 0 DeviceManagerTool.moveModule('Module', 'DO_1')",
                "tool System_Bus 0 DeviceManagerTool.renameModule('DO_1', 'Outputs 1')",
                "tool System_Bus 0 DeviceManagerTool.setIoChannels('Port', [{parameterId:'16777220', name:'Level', type:'std:INT', channel:'output', offlineAccess:'readwrite', onlineAccess:'write'}])");

            // The tree name turns the space into an underscore, while the module keeps the name
            // "Outputs 1".
            Assert.Equal(new[] { "Module", "Outputs_1" }, Standin.Children("System_Bus"));
            Assert.Equal("Outputs 1", Standin.Module("Outputs_1").Name);
            string parameters = Standin.Run("params Port");
            // 16777220 is 0x01000004; the new list replaces the port's earlier channel, so
            // 0x01000001 is gone.
            Assert.Contains("0x01000004 Level std:INT Output offline=ReadWrite online=Write", parameters);
            Assert.DoesNotContain("0x01000001", parameters);
            Assert.Contains("Outputs 1", Standin.Text(Standin.Stored().Project));
            Assert.Contains("\"name\":\"Level\"", Standin.Text(Standin.Stored().Project));
            Assert.DoesNotContain("DI_1", Standin.Text(Standin.Stored().Project));
            Assert.Equal(new[] { "Module", "IoLinkMaster", "Port", "Port_1", "Outputs 1" }, ToolDevices(1));

            // Removing Module takes its nested master and ports with it, leaving one child.
            Standin.Run("tool System_Bus 0 DeviceManagerTool.renameModule('Outputs 1', 'In & Out')", "tool System_Bus 0 DeviceManagerTool.removeModule('Module')");
            // "In & Out" becomes In_Out: the run of space, ampersand and space collapses to a
            // single underscore.
            Assert.Equal(new[] { "In_Out" }, Standin.Children("System_Bus"));
            // The id stays the one stored in the sample through both renames; only the name
            // follows the rename.
            Assert.Equal(("d2000000-0000-4000-8000-000000000002", "In & Out"), (Standin.Module("In_Out").Id, Standin.Module("In_Out").Name));

            // A module without stored Device Manager data, with a new module added ahead of it.
            Standin.Open(string.Join("\n", Standin.Sample.Split('\n').Where(l => !l.Contains("<Id>d1000000"))), "open System_Bus",
                "tool System_Bus 0 DeviceManagerTool.addModule('16C1 0201', '61442', '1.0.0.0', null, 'DI_1')");
            // The new module has a null name, so it gets the tree name "Module" and is placed
            // ahead of DI_1 in both lists.
            Assert.Equal(new[] { "Module", "DI_1", "DO_1" }, Standin.Children("System_Bus"));
            Assert.Equal(new[] { "Module", "DI_1", "DO_1" }, ToolDevices());
            // DI_1 must still report the d1000000 id even though its data line was left out of the
            // file.
            Assert.Equal("d1000000-0000-4000-8000-000000000001", Standin.Module("DI_1").Id);
        }

        [Fact]
        public void ToolDeviceWithATakenNameGetsAUniqueIecNameInTheTree()
        {
            // The name "PLC" is taken by the controller, so the tree gives the added device a free
            // name; DI_2 is expected.
            Standin.Open(Standin.Sample, "open System_Bus",
                "tool System_Bus 0 DeviceManagerProvider.addDevice('{\"id\":\"g-1\",\"name\":\"PLC\",\"identification\":{\"id\":\"16C1 0201\",\"type\":\"61442\",\"version\":\"1.0.0.0\"},\"children\":[]}', '')");

            Assert.Equal(new[] { "DI_1", "DO_1", "DI_2" }, Standin.Children("System_Bus"));
            Assert.Equal(new[] { "DI_1", "DO_1", "DI_2" }, ToolDevices());
            // The tool's own id g-1 is kept, and the module's name becomes its tree name.
            Assert.Equal(("g-1", "DI_2"), (Standin.Module("DI_2").Id, Standin.Module("DI_2").Name));
        }

        [Fact]
        public void TreeEditsGoIntoTheTool()
        {
            // The index 1 places the copy between DI_1 and DO_1, and the copy must get a new id.
            Standin.Open(Standin.Sample, "open System_Bus", "copy DI_1", "paste System_Bus 1");
            Assert.Equal(new[] { "DI_1", "DI_1_1", "DO_1" }, ToolDevices());
            Assert.Equal(new[] { "DI_1", "DI_1_1", "DO_1" }, Standin.Children("System_Bus"));
            Assert.NotEqual(Standin.Module("DI_1").Id, Standin.Module("DI_1_1").Id);

            Standin.Run("move DO_1 System_Bus 0");
            Assert.Equal(new[] { "DO_1", "DI_1", "DI_1_1" }, ToolDevices());
            Assert.Equal(new[] { "DO_1", "DI_1", "DI_1_1" }, Standin.Children("System_Bus"));

            // A remove and a rename in the tree must reach the tool list and drop the copy from
            // the stored project.
            Standin.Run("remove DI_1_1", "rename DO_1 Outputs");
            Assert.Equal(new[] { "Outputs", "DI_1" }, ToolDevices());
            Assert.Equal(new[] { "Outputs", "DI_1" }, Standin.Children("System_Bus"));
            Assert.DoesNotContain("DI_1_1", Standin.Text(Standin.Stored().Project));

            // A Note item is put ahead of DO_1's data, so the copy DO_1_1 must carry that extra
            // item too.
            string noted = Standin.Sample.Replace("1.0.0.0\n      item <DeviceManager><Id>d2", "1.0.0.0\n      item <Note>X3</Note>\n      item <DeviceManager><Id>d2");
            // Two devices copied together are pasted at the end of the bus in their original
            // order.
            Standin.Open(noted, "open System_Bus", "copy DI_1 DO_1", "paste System_Bus");
            Assert.Equal(new[] { "DI_1", "DO_1", "DI_1_1", "DO_1_1" }, Standin.Children("System_Bus"));
            Assert.Contains("DO_1_1  device [61442 16C1 0202 1.0.0.0]  icon=host\n        item <Note>X3</Note>", Standin.Run("tree"));
        }

        [Fact]
        public void UndoReplaysMovesIntoTheTool()
        {
            Standin.Open(Standin.Sample, "open System_Bus", "tool System_Bus 0 DeviceManagerTool.moveModule('DO_1', 'DI_1')");
            Assert.Equal(new[] { "DO_1", "DI_1" }, Standin.Children("System_Bus"));

            // Undo in the tree must take back a move that came from the tool, in the tool's list
            // as well.
            Standin.Run("undo");

            Assert.Equal(new[] { "DI_1", "DO_1" }, Standin.Children("System_Bus"));
            Assert.Equal(new[] { "DI_1", "DO_1" }, ToolDevices());
        }

        [Fact]
        public void OnlineControllerRefusesAddRemoveAndRename()
        {
            // The copy is taken before login, so the paste that follows runs against an online
            // controller.
            Standin.Open(Standin.Sample, "open System_Bus", "copy DI_1", "login");

            Assert.Contains("error: Cannot add online object", Standin.Run("paste System_Bus"));
            Assert.Contains("error: Cannot remove online object", Standin.Run("remove DI_1"));
            Assert.Contains("error: Cannot rename online object", Standin.Run("rename DO_1 Outputs"));
            Assert.Equal(new[] { "DI_1", "DO_1" }, Standin.Children("System_Bus"));
            Assert.Equal(new[] { "DI_1", "DO_1" }, ToolDevices());
        }

        [Fact]
        public void FolderPastedUnderTheBusIsCancelledSilently()
        {
            // The folder is made under PLC; pasting it under the bus adds nothing and prints no
            // error.
            string output = Standin.Open(Standin.Sample, "select PLC", "addfolder Folder", "copy Folder", "paste System_Bus");

            Assert.DoesNotContain("error", output);
            Assert.Equal(new[] { "DI_1", "DO_1" }, Standin.Children("System_Bus"));
        }

        [Fact]
        public void UserRenameOfAPortIsCancelled()
        {
            Standin.Open(Standin.Sample, Standin.SubBus);

            // The rename gives no asserted error, but both the tree and the tool keep the name
            // Port_1.
            Standin.Run("rename Port_1 Sensor");

            Assert.Equal(new[] { "Port", "Port_1" }, Standin.Children("IoLinkMaster"));
            Assert.Contains("Port_1", ToolDevices());
        }

        [Fact]
        public void SecondSystemBusUnderOneControllerIsRefused()
        {
            string output = Standin.Open(Standin.Sample, "copy System_Bus", "paste PLC");

            Assert.Contains("error: Only a single top level system bus device is allowed", output);
            // This xUnit overload passes when exactly one child of PLC equals System_Bus.
            Assert.Single(Standin.Children("PLC"), "System_Bus");
        }

        [Fact]
        public void ControllerChangeIsSentToEveryToolInstance()
        {
            // Three tool pages are open: bus page 0, bus page 1 and the DI_1 page.
            Standin.Open(Standin.Sample, "open System_Bus", "open DI_1");

            // Changes the controller's version and id, which every open page and the stored
            // project must then show.
            Standin.Run("update PLC 1.0.0.0 \"0000 0002\"");

            Assert.Equal("0000 0002", (string)Standin.Tool("System_Bus")["controller"]);
            Assert.Equal("0000 0002", (string)Standin.Tool("System_Bus", 1)["controller"]);
            Assert.Equal("0000 0002", (string)Standin.Tool("DI_1")["controller"]);
            Assert.Contains("\"controller\":\"0000 0002\"", Standin.Text(Standin.Stored().Project));
        }

        [Fact]
        public void ErrorReportedByTheToolIsAMessageOfTheBus()
        {
            Standin.Open(Standin.Sample, "open System_Bus", "tool System_Bus 0 DeviceManagerTool.reportError('Port 2 has no device')");

            // The tool's text becomes a bus message, with the category prefix and the node path
            // PLC.System_Bus.
            Assert.Contains("[Device Manager] Error: Port 2 has no device (PLC.System_Bus)", Standin.Run("messages"));
        }
    }
}
