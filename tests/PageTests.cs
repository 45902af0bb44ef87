/*
 * Checks the Device Manager pages through the shared Standin host, which loads the plug-in once
 * and runs without parallel tests, so each test opens its own project first. Opening a new bus
 * seeds and stores a project, and the overview follows the online state. Opening a bus with stored
 * data loads it without rewriting it. A sync task chosen on the details page gets the sync program
 * first and is stored. A module page edit reaches the module's parameters, its setup entry and the
 * bus project.
 */
using System;
using System.Linq;
using Xunit;

namespace Galvitec.DeviceManager.Tests
{
    /// <summary>The overview page, the System Bus Details page and the module page.</summary>
    public class PageTests
    {
        [Fact]
        public void OverviewOfNewBusIsSeededAndStoredAndFollowsOnlineState()
        {
            // NewBus is the sample cut off before its first "item " line, so the bus has no stored
            // data and opening it must seed a project.
            string output = Standin.Open(Standin.NewBus, "open System_Bus");

            Assert.Contains("editor System_Bus: Device Manager, System Bus Details", output);
            // The stored project is hex pairs of UTF-8 bytes, so Text decodes it before searching
            // the JSON.
            var stored = Standin.Text(Standin.Stored().Project);
            Assert.Contains("\"controller\":\"0000 0001\"", stored);
            Assert.Contains("{\"name\":\"MainTask\",\"cycleTime\":\"10ms\"}", stored);
            Assert.Equal("overview", (string)Standin.Tool("System_Bus")["view"]);
            Assert.Equal("edit", (string)Standin.Tool("System_Bus")["state"]);
            // Login and logout must switch the page state both ways, from edit to live and back to
            // edit.
            Standin.Run("login");
            Assert.Equal("live", (string)Standin.Tool("System_Bus")["state"]);
            Standin.Run("logout");
            Assert.Equal("edit", (string)Standin.Tool("System_Bus")["state"]);
        }

        [Fact]
        public void OverviewLoadsTheStoredProject()
        {
            Standin.Open(Standin.Sample);
            // Captured before the editor opens, so the last assert can show that loading did not
            // rewrite the stored project.
            string stored = Standin.Stored().Project;
            Standin.Run("open System_Bus");

            Assert.Equal(new[] { "DI_1", "DO_1" }, Standin.Tool("System_Bus")["devices"].Select(d => (string)d));
            Assert.Equal(stored, Standin.Stored().Project);
        }

        [Fact]
        public void SyncTaskChosenOnDetailsPageGetsTheSyncProgramFirst()
        {
            // Page 1 of System_Bus is the details page, whose view reads "0001" rather than
            // "overview".
            Standin.Open(Standin.Sample, "open System_Bus", "tool System_Bus 1 DeviceManagerTool.setSyncTask('FastTask')");
            Assert.Contains("FastTask  task Cyclic T#2ms: IoDrvUR20Control.SYNC_PRG", Standin.Run("tree"));
            Assert.Equal("0001", (string)Standin.Tool("System_Bus", 1)["view"]);

            // Run joins the output of both lines, and the tree printout comes last.
            string tree = Standin.Run("tool System_Bus 1 DeviceManagerTool.setSyncTask('MainTask')", "tree");

            Assert.Contains("MainTask  task Cyclic T#10ms: IoDrvUR20Control.SYNC_PRG, PLC_PRG", tree);
            // Dropping "\r" makes the check hold for either line ending, and shows FastTask is
            // left with no programs.
            Assert.Contains("FastTask  task Cyclic T#2ms: \n", tree.Replace("\r", ""));
            Assert.NotEqual(Guid.Empty, Standin.Stored().SyncTask);
            Assert.Contains("\"taskManagement\":{\"operationMode\":\"sync\",\"taskConfig\":{\"name\":\"MainTask\"", Standin.Text(Standin.Stored().Project));
            // The overview page (page 0) must see the task chosen on the details page.
            Assert.Equal("MainTask", (string)Standin.Tool("System_Bus")["taskManagement"]["taskConfig"]["name"]);
        }

        [Fact]
        public void ModulePageEditUpdatesTheModuleAndTheBusProject()
        {
            Standin.Open(Standin.Sample, Standin.SubBus);
            Assert.Contains("editor Port_1: Galvitec Module", Standin.Run("open Port_1"));
            Assert.Equal(Standin.Module("Port_1").Id, (string)Standin.Tool("Port_1")["view"]);

            // parameterId 16777217 is 0x01000001, which is the number the parameter list prints.
            Standin.Run("tool Port_1 0 DeviceManagerTool.setIoChannels('Port_1', [{parameterId:'16777217', name:'Temperature', type:'std:WORD', channel:'input', offlineAccess:'read', onlineAccess:'read'}])");

            string parameters = Standin.Run("params Port_1");
            Assert.Contains("0x01000001 Temperature std:WORD Input offline=Read online=Read", parameters);
            // The given list is the port's whole channel set, so no Port_Out parameter is listed
            // afterwards.
            Assert.DoesNotContain("Port_Out", parameters);
            Assert.Contains("Temperature", Standin.Module("Port_1").SetupEntry);
            // The edit must leave the parent master's setup entry in place.
            Assert.Contains("IoLinkMaster", Standin.Module("IoLinkMaster").SetupEntry);
            Assert.Contains("Temperature", Standin.Text(Standin.Stored().Project));
            // The project is also read back through the tool's provider, unquoted and decoded, so
            // the tool and the stored data agree.
            Assert.Contains("Temperature", Standin.Text(Standin.Run("tool System_Bus 0 DeviceManagerProvider.getProject().__zone_symbol__value").Trim().Trim('"')));

            Standin.Run("open Module", "copy IoLinkMaster", "paste Module");
            // Past the first three entries, the tool's device list must show the pasted master and
            // its ports with unique names.
            Assert.Equal(new[] { "IoLinkMaster", "Port_2", "Port", "Port_1_1", "Port_1" }, Standin.Tool("System_Bus")["devices"].Select(d => (string)d).Skip(3));
        }
    }
}
