/*
 * Runs the built program end to end as a child process and checks its exit code, the single report
 * it writes and every cost in that report, recomputed with the optimizer's own evaluator. Further
 * tests call the cost function directly and drive the private hierarchy methods of HSPO through
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace HPSO.Tests
{
    public class JobTests
    {
        // example.dat has 5 facilities; enumerating its 120 permutations gives 130 at best.
        private const long Optimum = 130;
        private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "example.dat");

        // Runs the built program as a user does, so it reads its own HPSO.dll.config.
        private static int Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HPSO.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard error is drained before WaitForExit, so a full pipe cannot stall the
                // child while the test waits for it.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string NewOutputFolder()
        {
            return Path.Combine(Path.GetTempPath(), "hpso-" + Guid.NewGuid());
        }

        /// <summary>
        /// Only Translate is called before the evaluator is handed out, with no output folder or
        /// worker supplied; any word other than GPSO or LPSO falls to the HSPO case.
        /// </summary>
        private static Func<int[], long> Evaluator(string optimizer, string file)
        {
            switch (optimizer)
            {
                case "GPSO":
                    GPSO gpso = new GPSO(null, file, null);
                    gpso.Translate();
                    return gpso.Total_Evaluate_For_ThreadLocal;
                case "LPSO":
                    LPSO lpso = new LPSO(null, file, null);
                    lpso.Translate();
                    return lpso.Total_Evaluate_For_ThreadLocal;
                default:
                    HSPO hspo = new HSPO(null, file, null, false, false);
                    hspo.Translate();
                    return hspo.Total_Evaluate_For_ThreadLocal;
            }
        }

        [Theory]
        [InlineData("GPSO", "GPSO", 20, 1)]
        [InlineData("LPSO", "LPSO", 20, 1)]
        [InlineData("HPSO", "HPSO", 13, 1)]
        [InlineData("HPSO singlelocalsearch", "HPSOSingleLocalSearch", 13, 1)]
        [InlineData("HPSO velocity", "HPSOBiasdTerm", 13, 1)]
        [InlineData("HPSO singlelocalsearch velocity", "HPSOSingleLocalSearchBiasdTerm", 13, 1)]
        // Every entry times 100000 puts all costs above int.MaxValue; the optimum is 130 * 10^10.
        [InlineData("GPSO", "GPSO", 20, 100000)]
        [InlineData("LPSO", "LPSO", 20, 100000)]
        [InlineData("HPSO", "HPSO", 13, 100000)]
        public void JobWritesATrueReportOfTheOptimum(string command, string subFolder, int swarmSize, long scale)
        {
            string output = NewOutputFolder();
            // For a scaled run, plain string concatenation places the copy beside the output
            // folder rather than inside it, so the single-file check below still holds.
            string problem = scale == 1 ? Example : output + "example.dat";
            string[] words = command.Split(' ');
            try
            {
                // The first word, the facility count, is kept and every matrix entry is
                // multiplied, so each flow-times-distance cost grows by scale squared; for example
                // 130 becomes 130 * 10^10.
                if (scale != 1)
                    File.WriteAllText(problem, string.Join(" ", File.ReadAllText(Example).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select((word, i) => i == 0 ? word : (long.Parse(word) * scale).ToString())));
                Assert.Equal(0, Run(new[] { words[0], problem, output }.Concat(words.Skip(1)).ToArray()));
                string report = Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
                Assert.Equal(Path.Combine(output, subFolder), Path.GetDirectoryName(report));
                Assert.EndsWith("example.dat", report);

                // The report is expected to hold the swarm size, a header line, the best
                // permutation as digits and "Summary", followed by triples of a tab-separated row
                // whose second field is the cost, "Result" and a comma-separated permutation with
                // a trailing comma.
                string[] lines = File.ReadAllLines(report);
                Assert.Equal("Swarm Size " + swarmSize, lines[0]);
                Assert.Equal("BestResultResult", lines[1]);
                Assert.Equal("Summary", lines[3]);
                Func<int[], long> cost = Evaluator(words[0], problem);
                long last = -1;
                int i = 4;
                // The loop steps three lines at a time and stops at the first triple whose second
                // line is not "Result".
                for (; i + 1 < lines.Length && lines[i + 1] == "Result"; i += 3)
                {
                    int[] result = lines[i + 2].TrimEnd(',').Split(',').Select(int.Parse).ToArray();
                    // Each result must be a permutation of 0 to 4.
                    Assert.Equal(Enumerable.Range(0, 5), result.OrderBy(x => x));
                    last = long.Parse(lines[i].Split('\t')[1]);
                    Assert.Equal(last, cost(result));
                }
                Assert.True(i > 4, "the Summary holds no row");
                Assert.Equal(Optimum * scale * scale, last);
                // Subtracting '0' from each character reads the best line correctly only while
                // every index is one digit, which holds for these 5 facilities.
                Assert.Equal(last, cost(lines[2].Select(c => c - '0').ToArray()));
            }
            finally
            {
                if (Directory.Exists(output))
                    Directory.Delete(output, true);
                if (scale != 1)
                    File.Delete(problem);
            }
        }

        [Fact]
        public void WrongInputExitsWithOneAndWritesNoReport()
        {
            string output = NewOutputFolder();
            // A missing problem file must fail before the output folder is created.
            Assert.Equal(1, Run("GPSO", Path.Combine(output, "missing.dat"), output));
            Assert.False(Directory.Exists(output));
            Assert.Equal(1, Run("XPSO", Example, output));
            // A switch that belongs to HPSO alone is rejected for GPSO.
            Assert.Equal(1, Run("GPSO", Example, output, "velocity"));
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void CostSumsFlowTimesDistanceOverAllPairs()
        {
            // The 2-facility example of the comments: A = {{0,3},{3,0}}, B = {{0,5},{5,0}}.
            string file = Path.GetTempFileName();
            try
            {
                // For permutation {1,0} the two ordered pairs give A[0][1]*B[1][0] +
                // A[1][0]*B[0][1] = 3*5 + 3*5 = 30.
                File.WriteAllText(file, "2\n0 3\n3 0\n0 5\n5 0\n");
                foreach (string optimizer in new[] { "GPSO", "LPSO", "HPSO" })
                    Assert.Equal(30, Evaluator(optimizer, file)(new[] { 1, 0 }));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void HierarchyMovesOnlyABetterChildUp()
        {
            // The tree of the settings, height 2 and degree 3: root 0, then 1-3, then leaves 4-12.
            HSPO hspo = new HSPO(null, Example, null, false, false);
            FieldInfo Field(string name) => typeof(HSPO).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            Field("m_ParticleSize").SetValue(hspo, 13);
            Field("m_degree").SetValue(hspo, 3);
            // Each array gets 13 elements of the field's own element type, so the hierarchy
            // methods can run without a full optimizer run.
            foreach (string name in new[] { "all_particalParentIndex", "all_best", "all_swarm", "all_velocity", "all_fitness" })
                Field(name).SetValue(hspo, Array.CreateInstance(Field(name).FieldType.GetElementType(), 13));
            // Each parent's best is lower than its children's, except leaf 12, which beats its parent 3.
            long[] best = Enumerable.Range(0, 13).Select(i => i == 12 ? -1L : i).ToArray();
            Field("all_bestfitness").SetValue(hspo, best);
            // The hierarchy is built first and then rearranged once; leaf 12 lies under node 3
            // together with 10 and 11, so the expected result swaps only the best values of 3 and
            // 12, and the root keeps 0 after this single pass.
            typeof(HSPO).GetMethod("intializeheirarchy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hspo, null);
            typeof(HSPO).GetMethod("reArrangeBreadthFirst", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hspo, null);
            Assert.Equal(new long[] { 0, 1, 2, -1, 4, 5, 6, 7, 8, 9, 10, 11, 3 }, best);
        }
    }
}
