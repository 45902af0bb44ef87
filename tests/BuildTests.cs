using System.Reflection;
using Xunit;

namespace Galvitec.DeviceManager.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ResourcesOfThePlugInAreBuiltIn()
        {
            var resources = typeof(DeviceManagerException).Assembly.GetType("Galvitec.DeviceManager.Properties.Resources");
            var text = resources.GetProperty("ErrorLoadDeviceManager", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal("Some settings from the project file could not be restored.", text);
        }
    }
}
