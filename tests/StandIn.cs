using System;
using System.IO;
using Xunit;

// Mono can fail with "Invalid Image" when two threads load the tool's exe at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyCommunityConfiguratorUpdateTool.Tests
{
    // A temporary copy of the stand-in DNA folder (stubs/DNA), on which the built tool is started
    // the way its users start it.
    public abstract class StandIn : IDisposable
    {
        protected readonly string DNAPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected StandIn()
        {
            string source = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(source, "stubs", "DNA")))
            {
                source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
            }

            source = Path.Combine(source, "stubs", "DNA");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = DNAPath + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        protected string Portal(string fileName)
        {
            return Path.Combine(DNAPath, "Data", "IA", "DNAreport", "_DNAportal", fileName);
        }

        protected void Run()
        {
            AppDomain.CurrentDomain.ExecuteAssembly(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MyCommunityConfiguratorUpdateTool.exe"),
                new[] { DNAPath });
        }

        protected string Log()
        {
            return File.ReadAllText(Portal("TreeUpdate.log"));
        }

        protected string Result()
        {
            return File.ReadAllText(Portal("TreeTransformation.xml"));
        }

        public void Dispose()
        {
            Directory.Delete(DNAPath, true);
        }
    }
}
