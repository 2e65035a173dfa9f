using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TfsWIExplorer.Tests
{
    /// <summary>
    /// A temporary folder holding a copy of the sample server and template, with the stand-in server
    /// folder (TFS_STUB_SERVERS) and the configuration folder (XDG_DATA_HOME) pointed into it.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "tfswi-" + Guid.NewGuid().ToString("N"));

        protected TestFolder()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("TFS_STUB_SERVERS", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        }

        protected string ServerFile { get { return Path.Combine(Folder, "localhost.xml"); } }
        protected string TemplateFile { get { return Path.Combine(Folder, "SampleTemplate.xml"); } }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
