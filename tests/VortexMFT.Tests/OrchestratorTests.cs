using System;
using System.IO;
using Xunit;

namespace VortexMFT.Tests
{
    public class OrchestratorTests
    {
        [Fact]
        public void StartStopsAtTheFirstFailedRequirementOffWindows()
        {
            // The old database would be deleted by the step after the requirements.
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db");
            File.WriteAllText(dbPath, "earlier run");
            try
            {
                var orchestrator = new MFTPlusOrchestrator();
                var steps = new System.Collections.Generic.List<string>();
                orchestrator.ProgressChanged += (_, step) => steps.Add(step);

                var ex = Record.Exception(orchestrator.Start);
                // Root passes the administrator check and fails the Windows 10/11 one; others fail
                // the first.
                Assert.True(ex is NotSupportedException || ex is UnauthorizedAccessException, ex?.ToString());
                Assert.Equal(new[] { "StartingAnalysis" }, steps);
                Assert.Equal(0, orchestrator.TotalAnomalies);
                Assert.Null(orchestrator.GetDetectedDrives());
                Assert.True(File.Exists(dbPath));
            }
            finally
            {
                File.Delete(dbPath);
            }
        }
    }
}
