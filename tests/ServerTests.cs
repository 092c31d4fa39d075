using System.Threading;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class ServerTests
    {
        [Fact]
        public void HostRunsRequestToCompletion()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                int executed = 0;
                algorithm.OnExecute = (a, p) => executed = ((Parameters)p).Value;
                algorithm.Schedule(new Parameters { Value = 7 }, false);
                Host.Wait(algorithm.Completed);
                Assert.Equal(7, executed);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
