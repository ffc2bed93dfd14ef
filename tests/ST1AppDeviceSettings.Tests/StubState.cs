using System;
using System.IO;
using Xunit;

// The stand-in library reads ST1_STUB_STATE, and the FTDI stand-in keeps its chips, per process:
// the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ST1AppDeviceSettings.Tests
{
    /// <summary>
    /// A fresh device state folder of the stand-in library (stubs/native), which reads the folder
    /// from ST1_STUB_STATE at each call.
    /// </summary>
    internal class StubState
    {
        private readonly string _folder;

        internal StubState(string name)
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_CONFIG")), "source stubs/stubs.sh before dotnet test");
            _folder = Path.Combine(Path.GetTempPath(), "ST1AppDeviceSettings.Tests", "state", name);
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("ST1_STUB_STATE", _folder);
        }

        internal StubState With(string name, object value)
        {
            string path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, value.ToString());
            return this;
        }

        internal string this[string name]
        {
            get { return File.ReadAllText(Path.Combine(_folder, name)).Trim(); }
        }
    }
}
