/*
 * Builds a table of two builders, hands it to a PhysicsServer, and runs three requests one after
 * another: RequestTypesList, then AlignmentsList, then the request named by the first argument.
 * The two listings share one ManualResetEvent that each Complete handler sets and the main thread
 * waits on. Only an AverageAlgorithm takes the remaining arguments as numbers; it sums them in
 * Execute, signals its own Completed event in FireComplete and hands the average back through
 * DataRead. ExampleAlignmentBuilder finds its alignment names and groups by reading the attributes
 * on this assembly's types. Stop runs in finally, so the usage return and a parse failure also
 * stop the server.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.AlignmentsList;
using Agilent.Physics.RequestTypesList;

namespace Example
{
    /// <summary>
    /// A host: it hands the server its builders, prints what the server offers, then runs one
    /// request from the command line: Example.exe &lt;request name&gt; &lt;numbers...&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The server receives its builders through this table, under these two keys.
            Hashtable builders = new Hashtable();
            builders["Alignment"] = new ExampleAlignmentBuilder();
            builders["Average"] = new AverageAlgorithmBuilder();
            PhysicsServer server = new PhysicsServer(builders);
            server.Init();
            try
            {
                // One event serves both listings; it must be Reset before the second one, or the
                // second WaitOne would return at once.
                ManualResetEvent listed = new ManualResetEvent(false);
                RequestTypesListAlgorithm types = (RequestTypesListAlgorithm)server.InitializeAlgorithm("RequestTypesList");
                // The handler is attached before Schedule, so a completion that comes quickly
                // still reaches it.
                types.Complete += (sender, e) =>
                {
                    Console.WriteLine("Request types: " + String.Join(", ", ((RequestTypesListEventArgs)e).getRequestsList()));
                    listed.Set();
                };
                types.Schedule(new PhysicsParameters(), false);
                listed.WaitOne();

                // Clears the set left by the first listing, so the next wait blocks until the
                // alignments handler runs.
                listed.Reset();
                AlignmentsListAlgorithm alignments = (AlignmentsListAlgorithm)server.InitializeAlgorithm("AlignmentsList");
                alignments.Complete += (sender, e) =>
                {
                    AlignmentsListEventArgs list = (AlignmentsListEventArgs)e;
                    // Each entry maps an alignment name to its priority, as
                    // ExampleAlignmentBuilder filled them; Hashtable gives no fixed order.
                    foreach (DictionaryEntry alignment in list.getAlignmentsHT())
                    {
                        Console.WriteLine("Alignment: " + alignment.Key + ", priority " + alignment.Value);
                    }
                    Console.WriteLine("Alignment groups: " + String.Join(", ", list.getGroupsList().ToArray()));
                    listed.Set();
                };
                alignments.Schedule(new PhysicsParameters(), false);
                listed.WaitOne();

                // The check comes after the listings, so they print even without arguments; the
                // return still passes through finally and Stop.
                if (args.Length == 0)
                {
                    Console.WriteLine("Usage: <request name> <numbers...>");
                    return;
                }
                IPhysicsAlgorithm algorithm = server.InitializeAlgorithm(args[0]);
                // as gives null for any other algorithm type, so a name such as AlignmentsList
                // ends up in the "takes no numbers" branch.
                AverageAlgorithm average = algorithm as AverageAlgorithm;
                // The null check must come first, because average is also null when algorithm is.
                if (algorithm == null)
                {
                    Console.WriteLine("There is no request \"" + args[0] + "\".");
                }
                else if (average == null)
                {
                    Console.WriteLine("Request \"" + args[0] + "\" takes no numbers.");
                }
                else
                {
                    AverageParameters parameters = new AverageParameters();
                    // Everything after the request name is a number: for "Average 1 2.5 3" this
                    // makes a three-element array.
                    parameters.Numbers = new double[args.Length - 1];
                    for (int i = 1; i < args.Length; i++)
                    {
                        // The invariant culture makes "2.5" parse the same under any system
                        // culture; a word that isn't a number throws FormatException.
                        parameters.Numbers[i - 1] = Double.Parse(args[i], CultureInfo.InvariantCulture);
                    }
                    average.Schedule(parameters, false);
                    // This waits on the algorithm's own Completed event, which FireComplete sets,
                    // not on a Complete event.
                    average.Completed.WaitOne();
                    // DataRead ignores its arguments and returns one element, the average.
                    Console.WriteLine("Average: " + average.DataRead(0, 0, 1, Guid.Empty)[0].ToString(CultureInfo.InvariantCulture));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }

    public class AverageParameters : PhysicsParameters
    {
        public double[] Numbers;
    }

    /// <summary>
    /// Averages the numbers of its parameters; DataRead gives the average once it has completed.
    /// </summary>
    public class AverageAlgorithm : PhysicsAlgorithm
    {
        /// <summary>
        /// Written by Execute and read by DataRead, so it holds a value only after a run.
        /// </summary>
        private double m_Average;
        /// <summary>
        /// Nothing here resets it, so it stays set once FireComplete has run.
        /// </summary>
        public readonly ManualResetEvent Completed = new ManualResetEvent(false);

        public AverageAlgorithm(PhysicsServer server) : base(server)
        {
        }

        /// <summary>
        /// Sums, then divides by the count: {1, 2.5, 3} gives 6.5 / 3, about 2.1667, and an empty
        /// array gives 0 / 0, which is NaN.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            double[] numbers = ((AverageParameters)parameters).Numbers;
            double sum = 0;
            foreach (double number in numbers)
            {
                sum += number;
            }
            m_Average = sum / numbers.Length;
        }

        public override void FireComplete()
        {
            Completed.Set();
        }

        public override double[] DataRead(int channel, int offset, int length, Guid resourceHandle)
        {
            return new double[] { m_Average };
        }
    }

    public class AverageAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        /// <summary>
        /// Both overloads ignore their extra arguments and give a new AverageAlgorithm.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            return new AverageAlgorithm(server);
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new AverageAlgorithm(server);
        }
    }

    /// <summary>
    /// The example's one alignment: it has nothing to align.
    /// </summary>
    [AlignmentName(new string[] { "Zero Offset", "Zero Gain" }, 10)]
    [AlignmentGroup("Zero")]
    public class ZeroAlignmentAlgorithm : PhysicsAlgorithm
    {
        // The attributes above, two names at priority 10 and the group "Zero", are what
        // ExampleAlignmentBuilder reads; the class adds no behaviour of its own.
        public ZeroAlignmentAlgorithm(PhysicsServer server) : base(server)
        {
        }
    }

    /// <summary>
    /// Finds the alignments and their groups by reflection, from the attributes on the alignment
    /// algorithm classes of this program.
    /// </summary>
    public class ExampleAlignmentBuilder : PhysicsAlignmentAlgorithmBuilder
    {
        /// <summary>
        /// Maps each alignment name to its priority; a name found again overwrites the earlier
        /// priority.
        /// </summary>
        private Hashtable m_AlignmentsHT = new Hashtable();
        /// <summary>
        /// Groups in the order they are found; Add does not check for duplicates.
        /// </summary>
        private ArrayList m_GroupsList = new ArrayList();

        public ExampleAlignmentBuilder()
        {
            // Scans every type of this assembly; passing false reads only attributes declared on
            // the type itself.
            foreach (Type type in typeof(ExampleAlignmentBuilder).Assembly.GetTypes())
            {
                foreach (AlignmentNameAttribute names in type.GetCustomAttributes(typeof(AlignmentNameAttribute), false))
                {
                    // Splits one attribute into one entry per name: ZeroAlignmentAlgorithm gives
                    // "Zero Offset" → 10 and "Zero Gain" → 10.
                    for (int i = 0; i < names.NumNames; i++)
                    {
                        AlignmentNameAttribute name = names.GetNameAttribute(i);
                        m_AlignmentsHT[name.Name] = name.Priority;
                    }
                }
                foreach (AlignmentGroupAttribute group in type.GetCustomAttributes(typeof(AlignmentGroupAttribute), false))
                {
                    m_GroupsList.Add(group.Group);
                }
            }
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string s)
        {
            // Every known name gives a ZeroAlignmentAlgorithm, and an unknown name gives null.
            return m_AlignmentsHT.ContainsKey(s) ? new ZeroAlignmentAlgorithm(server) : null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string s, Hashtable args)
        {
            // args is ignored; the lookup is the same as for an outside request.
            return ConstructAlgorithm(server, s);
        }

        /// <summary>
        /// Without an alignment name there is nothing to build.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            return null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return null;
        }

        public override ArrayList GroupsList
        {
            get { return m_GroupsList; }
        }

        public override Hashtable AlignmentsHT
        {
            get { return m_AlignmentsHT; }
        }
    }
}
