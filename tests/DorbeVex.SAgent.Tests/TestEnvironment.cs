using System;
using System.IO;
using DorbeVex.Common;
using DorbeVex.SAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// One data folder and one agent context for the whole test run, as the program has.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object Sync = new object();
        private static ISAgentContext context;

        public static string DataFolder { get; private set; }

        public static ISAgentContext Context
        {
            get
            {
                lock (Sync)
                {
                    if (context == null)
                    {
                        DataFolder = NewFolder("data");
                        ApplicationSettings.DataFolder = DataFolder;
                        context = SAgentContextInitializer.Initialize();
                    }
                    return context;
                }
            }
        }

        public static string NewFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "sagent-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
