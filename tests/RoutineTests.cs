/*
 * Wraps each routine in Neon.Debug.Tests as its own xunit test, so each runs, passes and fails
 * separately. Each test passes the routine's result straight to RunTest, and the names repeat the
 * routine names without their Test prefix. The assembly attribute below turns off parallel test
 * runs across the whole test assembly, so these routines and the JobTests servers, clients and
 * static monitor list never run at the same time.
 */
using Routines = Neon.Debug.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Neon.Tests
{
    // The first commit's own routines from src/Debug/Tests.cs, one xunit test each.
    public class RoutineTests
    {
        /// <summary>
        /// Adding a routine to the set means one more line like this: call the routine and pass its
        /// result to RunTest.
        /// </summary>
        [Fact] public void CreateServer() => Routines.RunTest(Routines.TestCreateServer());
        [Fact] public void RapidStartStop() => Routines.RunTest(Routines.TestRapidStartStop());
        [Fact] public void ConnectSingleClient() => Routines.RunTest(Routines.TestConnectSingleClient());
        [Fact] public void Approval() => Routines.RunTest(Routines.TestApproval());
        [Fact] public void MultipleClientSingleServer() => Routines.RunTest(Routines.TestMultipleClientSingleServer());
        /// <summary>
        /// Each of the reliable, packet-loss, latency and fragmenting routines gets its own test,
        /// so a failure names the exact transport case.
        /// </summary>
        [Fact] public void BasicReliable() => Routines.RunTest(Routines.TestBasicReliable());
        [Fact] public void BasicPacketLoss() => Routines.RunTest(Routines.TestBasicPacketLoss());
        [Fact] public void BasicLatencyJitter() => Routines.RunTest(Routines.TestBasicLatencyJitter());
        [Fact] public void BasicReliableFull() => Routines.RunTest(Routines.TestBasicReliableFull());
        [Fact] public void BasicReliableFragmenting() => Routines.RunTest(Routines.TestBasicReliableFragmenting());
        [Fact] public void ReliableFragmentingPacketLoss() => Routines.RunTest(Routines.TestReliableFragmentingPacketLoss());
        [Fact] public void ReliableFragmentingRandomLatency() => Routines.RunTest(Routines.TestReliableFragmentingRandomLatency());
        [Fact] public void ReliableFragmentingFull() => Routines.RunTest(Routines.TestReliableFragmentingFull());
        [Fact] public void NetworkSimulator() => Routines.RunTest(Routines.TestNetworkSimulator());
        [Fact] public void BasicDataWriter() => Routines.RunTest(Routines.TestBasicDataWriter());
        [Fact] public void BitPacking() => Routines.RunTest(Routines.TestBitPacking());
        [Fact] public void VarInts() => Routines.RunTest(Routines.TestVarInts());
        [Fact] public void Singles() => Routines.RunTest(Routines.TestSingles());
        [Fact] public void AccumulatingDelta() => Routines.RunTest(Routines.TestAccumulatingDelta());
        [Fact] public void MeasureWriter() => Routines.RunTest(Routines.TestMeasureWriter());
        [Fact] public void BasicMessageAPI() => Routines.RunTest(Routines.TestBasicMessageAPI());
        [Fact] public void BasicMessageTypeHandling() => Routines.RunTest(Routines.TestBasicMessageTypeHandling());
        [Fact] public void ServerMessageTargets() => Routines.RunTest(Routines.TestServerMessageTargets());
        [Fact] public void SnapshotBufferQueries() => Routines.RunTest(Routines.TestSnapshotBufferQueries());
        [Fact] public void PriorityQueue() => Routines.RunTest(Routines.TestPriorityQueue());
    }
}
