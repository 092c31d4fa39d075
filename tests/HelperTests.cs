/*
 * Exercises the algorithm base class's helpers and the library's small utilities through xUnit
 * facts. A nested derived algorithm makes the protected client-buffer, same-machine and
 * shared-memory helpers public. A decorated private class supplies attributes that are read back
 * by reflection. Other facts drive the alignment-name attribute, the message queue and the
 * circular buffer directly. Each fact builds its own objects, except that the shared-memory fact
 * reads a named mapping that the write helper has to leave in place.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.DSPSignal;
using Agilent.SAPhysics.Interfaces11;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// A derived algorithm, calling the client-buffer and shared-memory helpers as derived
        /// algorithms do.
        /// </summary>
        public class BufferAlgorithm : Algorithm
        {
            /// <summary>
            /// Passes null as the server, so every helper reached through this class is expected to
            /// work with no server behind it.
            /// </summary>
            public BufferAlgorithm() : base(null) { }

            public bool Verify(object buffer, int length, out string errors)
            {
                StringBuilder builder = new StringBuilder();
                // Wraps the raw object in a ClientSideBuffer and passes 3 as the buffer index,
                // which is the number that shows up in the "ClientSideBuffer 3" error text.
                // Failures are appended to the builder passed by ref, and that text is handed back
                // through errors.
                bool verified = VerifyClientSideBuffer(new ClientSideBuffer(buffer), length, 3, ref builder);
                errors = builder.ToString();
                return verified;
            }

            /// <summary>
            /// This member and the five below forward their arguments unchanged to the protected
            /// base helpers, so the facts test the helpers themselves.
            /// </summary>
            public void Assign(Signal signal, object buffer, int length) { AssignClientSideBuffer(signal, buffer, length); }
            public void Update(double[] source, int sourceOffset, object buffer, int offset, int count) { UpdateClientSideBuffer(source, sourceOffset, buffer, offset, count); }
            public void Update(float[] source, int sourceOffset, object buffer, int offset, int count) { UpdateClientSideBuffer(source, sourceOffset, buffer, offset, count); }
            public bool SameMachine(string clientName) { return ClientServerSameMachine(clientName); }
            public void Share(double[] buffer, int bufferOffset, int dataOffset, int count) { SharedMemoryPool_Write(buffer, bufferOffset, dataOffset, count); }
            public void Share(float[] buffer, int bufferOffset, int dataOffset, int count) { SharedMemoryPool_Write(buffer, bufferOffset, dataOffset, count); }
        }

        /// <summary>
        /// Carries one of each attribute with distinct values (priorities 3, 4 and 5), so a mix-up
        /// between attribute types would show up as a wrong number.
        /// </summary>
        [Request("Sweep", new[] { "Scan" })]
        [AlignmentInstance("Hardware")]
        [AlignAllNow(3)]
        [PowerUpAlign(4)]
        [ScheduledAlignment(5)]
        [RequiredPowerUpAlign(true)]
        [AlignmentGroup("Group")]
        private class Decorated
        {
        }

        /// <summary>
        /// Fetches the single attribute of type T on Decorated. The cast yields null if the
        /// attribute is absent, so a missing attribute surfaces as a NullReferenceException in the
        /// caller.
        /// </summary>
        private static T Read<T>() where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(typeof(Decorated), typeof(T));
        }

        [Fact]
        public void AlignmentNamesGetRisingPriorities()
        {
            // With base priority 10 the three names get priorities 10, 11 and 12, so index 2 ("C")
            // has 12. Index 0 returns the attribute itself. Lookup by name is case-sensitive and
            // returns -1 when nothing matches.
            AlignmentNameAttribute names = new AlignmentNameAttribute(new[] { "A", "B", "C" }, 10);
            Assert.Equal(3, names.NumNames);
            Assert.Same(names, names.GetNameAttribute(0));
            Assert.Equal("C", names.GetNameAttribute(2).Name);
            Assert.Equal(12, names.GetNameAttribute(2).Priority);
            Assert.Equal(1, names.GetNameInstance("B"));
            Assert.Equal(-1, names.GetNameInstance("b"));
            // An index equal to NumNames is out of range and throws rather than returning null.
            Assert.Throws<IndexOutOfRangeException>(() => names.GetNameAttribute(3));

            // The single-name constructor behaves like a list of one, so index 1 is already out of
            // range.
            AlignmentNameAttribute single = new AlignmentNameAttribute("S", 5);
            Assert.Equal(1, single.NumNames);
            Assert.Equal(0, single.GetNameInstance("S"));
            Assert.Throws<IndexOutOfRangeException>(() => single.GetNameAttribute(1));
        }

        [Fact]
        public void AttributesKeepTheirValues()
        {
            Assert.Equal("Sweep", Read<RequestAttribute>().Name);
            Assert.Equal(new[] { "Scan" }, Read<RequestAttribute>().Aliases);
            Assert.Equal("Hardware", Read<AlignmentInstanceAttribute>().InstanceType);
            Assert.Equal(3, Read<AlignAllNowAttribute>().Priority);
            Assert.Equal(4, Read<PowerUpAlignAttribute>().Priority);
            Assert.Equal(5, Read<ScheduledAlignmentAttribute>().Priority);
            Assert.True(Read<RequiredPowerUpAlignAttribute>().IsRequired);
            Assert.Equal("Group", Read<AlignmentGroupAttribute>().Group);
        }

        [Fact]
        public void InterfaceQueriesNameTheTypesInterfaces()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            string type = typeof(BufferAlgorithm).AssemblyQualifiedName;
            // The type must be given as an assembly-qualified name and the interface as a full
            // name. The base class implements IPhysicsAlgorithm5 from the Interfaces17 namespace,
            // and an unresolvable type gives false instead of throwing.
            Assert.True(algorithm.TypeInterfaceSupported(type, "Agilent.SAPhysics.Interfaces17.IPhysicsAlgorithm5"));
            Assert.False(algorithm.TypeInterfaceSupported(type, "System.IDisposable"));
            Assert.False(algorithm.TypeInterfaceSupported("No.Such.Type", "System.IDisposable"));
            Assert.Contains("IPhysicsAlgorithm5", algorithm.SupportedInterfaces(type));
            // SupportedInterfaces returns null, not an empty result, for a type that cannot be
            // resolved.
            Assert.Null(algorithm.SupportedInterfaces("No.Such.Type"));
        }

        [Fact]
        public void ClientBuffersAreVerified()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            string errors;
            // A double array exactly as long as the acquisition passes and leaves the error text
            // empty.
            Assert.True(algorithm.Verify(new double[4], 4, out errors));
            Assert.Equal("", errors);
            // This fails although the underlying array holds 10 floats, so the segment's own
            // length of 3 is what gets compared with 4.
            Assert.False(algorithm.Verify(new ArraySegmentEx<float>(new float[10], 2, 3), 4, out errors));
            Assert.Contains("ClientSideBuffer 3 - Client buffer length is less than acquisition length", errors);
            // An int array is rejected by its type alone, even when the required length is 0.
            Assert.False(algorithm.Verify(new int[4], 0, out errors));
            Assert.Contains("Data type, System.Int32[], is not currently supported", errors);
        }

        [Fact]
        public void ClientBuffersBecomeTheSignalsData()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            Signal signal = new Signal();
            double[] doubles = new double[4];
            algorithm.Assign(signal, doubles, 4);
            // The signal keeps the very array it was given, which is checked by reference
            // identity.
            Assert.Same(doubles, signal.DoubleData.Array);

            float[] inner = new float[10];
            // For a segment, the signal takes the inner array together with the segment's offset 3
            // and length 5.
            algorithm.Assign(signal, new ArraySegmentEx<float>(inner, 3, 5), 5);
            Assert.Same(inner, signal.FloatData.Array);
            Assert.Equal(3, signal.FloatData.Offset);
            Assert.Equal(5, signal.FloatData.Length);
        }

        [Fact]
        public void ClientBuffersAreUpdatedAtTheirOffsets()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            float[] floats = new float[4];
            // Copies 2 values starting at source index 1 (2 and 3) into the float array at index
            // 1, converting them from double. Indices 0 and 3 stay 0.
            algorithm.Update(new double[] { 1, 2, 3 }, 1, floats, 1, 2);
            Assert.Equal(new float[] { 0, 2, 3, 0 }, floats);

            double[] inner = new double[6];
            // The segment's offset 2 plus the destination offset 1 places the two values at inner
            // indices 3 and 4.
            algorithm.Update(new double[] { 1, 2 }, 0, new ArraySegmentEx<double>(inner, 2, 3), 1, 2);
            Assert.Equal(new double[] { 0, 0, 0, 1, 2, 0 }, inner);

            double[] doubles = new double[3];
            algorithm.Update(new float[] { 5, 6 }, 0, doubles, 1, 2);
            Assert.Equal(new double[] { 0, 5, 6 }, doubles);

            float[] innerFloats = new float[4];
            // Offset 1 inside a segment that starts at 1 writes the single float into index 2.
            algorithm.Update(new float[] { 7 }, 0, new ArraySegmentEx<float>(innerFloats, 1, 2), 1, 1);
            Assert.Equal(new float[] { 0, 0, 7, 0 }, innerFloats);

            // Clearing first means the one entry counted below comes only from writing 2 values
            // into a 1-element array. That overflow is recorded as an error rather than thrown.
            algorithm.ClearErrors();
            algorithm.Update(new double[] { 1, 2 }, 0, new double[1], 0, 2);
            Assert.Single(algorithm.RetrieveErrorInfo());
        }

        [Fact]
        public void SameMachineIsTheServersDomainAndHostName()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            IPGlobalProperties machine = IPGlobalProperties.GetIPGlobalProperties();
            // The helper matches the domain name joined directly to the host name with no
            // separator. Empty and unrelated names do not match.
            Assert.True(algorithm.SameMachine(machine.DomainName + machine.HostName));
            Assert.False(algorithm.SameMachine("elsewhere"));
            Assert.False(algorithm.SameMachine(""));
        }

        [Fact]
        public void SharedMemoryIsWrittenToPhysicsData()
        {
            BufferAlgorithm algorithm = new BufferAlgorithm();
            // Writes source elements 1 and 2 (values 2 and 3) at element offsets 4 and 5 of the
            // mapping, and the float at offset 100. Offsets count elements of the written type, so
            // the view below reads at offset times element size.
            algorithm.Share(new double[] { 1, 2, 3 }, 1, 4, 2);
            algorithm.Share(new float[] { 7 }, 0, 100, 1);
            // OpenExisting depends on the "PhysicsData" mapping that the writes above left in
            // place.
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PhysicsData"))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
            {
                Assert.Equal(2.0, view.ReadDouble(4 * sizeof(double)));
                Assert.Equal(3.0, view.ReadDouble(5 * sizeof(double)));
                Assert.Equal(7.0f, view.ReadSingle(100 * sizeof(float)));
            }
            // A null buffer throws exactly Exception, since Assert.Throws does not accept derived
            // exception types.
            Assert.Throws<Exception>(() => algorithm.Share((double[])null, 0, 0, 0));
        }

        [Fact]
        public void MessageQueueHandsOutRequestsInOrder()
        {
            MessageQueue queue = new MessageQueue();
            Parameters a = new Parameters(), b = new Parameters(), c = new Parameters(), d = new Parameters();
            // Receive with a timeout returns null when nothing arrives within 50 ms.
            Assert.Null(queue.Receive(50));
            queue.Send(a);
            queue.Send(b);
            queue.Send(c);
            // SendToFront places d ahead of a, b and c, so the first Receive returns d and the
            // second returns a.
            queue.SendToFront(d);
            Assert.Same(d, queue.Receive());
            Assert.Same(a, queue.Receive(Host.Timeout));

            bool executing = false;
            // Finding c while it is still queued removes it, sets its abort flag and leaves
            // executing false. Finding a, which Receive already handed out, returns it with
            // executing true. A second search for a then returns null.
            Assert.Same(c, queue.FindAndRemove(c, ref executing));
            Assert.False(executing);
            Assert.True(c.AbortRequested);
            Assert.Same(a, queue.FindAndRemove(a, ref executing));
            Assert.True(executing);
            Assert.True(a.AbortRequested);
            Assert.Null(queue.FindAndRemove(a, ref executing));
            Assert.False(executing);

            // After ClearCurrent the received b no longer counts as current, so searching for it
            // finds nothing.
            Assert.Same(b, queue.Receive());
            queue.ClearCurrent();
            Assert.Null(queue.FindAndRemove(b, ref executing));
            Assert.False(executing);

            queue.Send(a);
            // Clear empties the pending requests. Assert.Empty can enumerate the queue directly.
            queue.Clear();
            Assert.Empty(queue);
            Assert.Null(queue.Receive(Host.Timeout));
            // received starts as a non-null value, so the final null check proves that the
            // thread's Receive returned null once Pulse woke it.
            object received = a;
            Thread receiver = new Thread(() => received = queue.Receive()) { IsBackground = true };
            receiver.Start();
            queue.Pulse();
            Assert.True(receiver.Join(Host.Timeout));
            Assert.Null(received);
        }

        [Fact]
        public void CircularBufferWrapsAround()
        {
            // With capacity 2, Get on an empty buffer and Put on a full one both throw exactly
            // Exception.
            CircularBuffer buffer = new CircularBuffer(2);
            Assert.True(buffer.IsEmpty());
            Assert.Throws<Exception>(() => buffer.Get());
            buffer.Put("a");
            buffer.Put("b");
            Assert.True(buffer.IsFull());
            Assert.Throws<Exception>(() => buffer.Put("x"));
            Assert.Equal("a", buffer.Get());
            // Putting c after one Get reuses the slot that a freed. ToString then lists c before
            // b, each followed by a newline, which is the reverse of the order in which Get
            // returns them.
            buffer.Put("c");
            Assert.Equal("c" + Environment.NewLine + "b" + Environment.NewLine, buffer.ToString());
            Assert.Equal("b", buffer.Get());
            Assert.Equal("c", buffer.Get());
            Assert.True(buffer.IsEmpty());
        }
    }
}
