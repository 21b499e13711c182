/*
 * Searches for a low-cost assignment of n items to n positions using a particle swarm over
 * permutations, where permutation p costs the sum over i and j of A[i][j] * B[p[i]][p[j]].
 * RunSystem is a BackgroundWorker DoWork handler. It reads swarm settings from appSettings, parses
 * n, A and B from the input file, and seeds each particle with a random permutation and a Cauchy
 * velocity matrix. Each of the 40000 iterations updates every particle in parallel: velocity,
 * resampled permutation, cost. New system bests go to shared history lists under a lock, which are
 * written to a file at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Configuration;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;
using MathNet.Numerics.LinearAlgebra.Single;

namespace HPSO
{
    public class GPSO
    {
        #region properties
        /// <summary>
        /// Personal best permutation of each particle; after the particle's first improvement it is
        /// a copy, not the array held in all_swarm.
        /// </summary>
        private int[][] all_best;
        /// <summary>
        /// Current permutation of each particle: entry r is the column assigned to row r, and
        /// reCalculate overwrites it in place.
        /// </summary>
        private int[][] all_swarm;
        private int[] all_particalParentIndex;
        /// <summary>
        /// One n-by-n velocity matrix per particle; entry (r, c) is the tendency to assign column c
        /// to row r.
        /// </summary>
        private Matrix[] all_velocity;
        /// <summary>
        /// all_fitness holds each particle's latest cost, which returnGlobalBest reads;
        /// all_bestfitness holds the cost of the matching all_best entry.
        /// </summary>
        private long[] all_fitness, all_bestfitness;
        private float? m_Inertia = null, m_Cof1 = null, m_Cof2 = null, m_Cof3 = null, m_MaxVelocity = null, m_MinVelocity = null;
        /// <summary>
        /// bestSystemfittness, iterationNumber, System_functionCounter and System_myBestResult grow
        /// together, one entry per new system best, so index i in each describes the same
        /// improvement.
        /// </summary>
        private List<long> bestSystemfittness;
        private List<int> iterationNumber;
        private List<int> System_functionCounter;
        private List<int[]> System_myBestResult;
        private int[] systemBestResult;
        private bool? isIncrease = null;
        private int? m_size = null, functionCounter = null, m_ParticleSize = null;
        private BackgroundWorker backgroundWorker;
        private long? m_bestSystemFitness = null;
        private string DirectoryName;
        private string m_FileNameRead;
        private string[] m_Lines;
        private int m_VariablesNumber;
        private long[][] m_B, m_A;
        private Matrix m_MatrixB, m_MatrixA;
        /// <summary>
        /// A single generator shared by every particle, including those updated in parallel by run.
        /// </summary>
        private RandomSource R = new MersenneTwister();
        private int iteration;
        #endregion

        private TimeSpan Runtime = new TimeSpan();
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Guards functionCounter, the system best and the history lists, which the Parallel.For
        /// bodies all update.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Only stores the arguments; configuration, file parsing and swarm setup wait until
        /// RunSystem.
        /// </summary>
        public GPSO(string directoryName, string filename, BackgroundWorker bw)
        {
            DirectoryName = directoryName;
            backgroundWorker = bw;
            m_FileNameRead = filename;
        }

        /// <summary>
        /// Reads swarm size, the two coefficients, inertia and velocity bounds from appSettings; a
        /// missing or non-numeric value makes Parse throw. The per-particle arrays are sized from
        /// the "PSO" setting, so this must run before intializeSwarms.
        /// </summary>
        private void BuildSwarmVariables()
        {
            //variables
            m_size = int.Parse(ConfigurationManager.AppSettings.Get("PSO"));
            m_ParticleSize = m_size;
            m_Cof1 = float.Parse(ConfigurationManager.AppSettings.Get("cof1"));
            m_Cof2 = float.Parse(ConfigurationManager.AppSettings.Get("cof2"));
            m_Inertia = float.Parse(ConfigurationManager.AppSettings.Get("FirstInertia"));
            m_MaxVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMaxVelocity"));
            m_MinVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMinVelocity"));
            isIncrease = ConfigurationManager.AppSettings.Get("FirstIsIncrease") == "0";
            //PSO arrays
            this.all_best = new int[m_size.Value][];
            this.all_fitness = new long[m_size.Value];
            this.all_bestfitness = new long[m_size.Value];
            this.all_swarm = new int[m_size.Value][];
            this.all_velocity = new Matrix[m_size.Value];
            this.all_particalParentIndex = new int[m_size.Value];
            functionCounter = 0;
            this.System_functionCounter = new List<int>();
            this.System_myBestResult = new List<int[]>();

        }

        /// <summary>
        /// Must run before any method that uses m_VariablesNumber, m_A or m_B.
        /// </summary>
        public void Translate()
        {
            ReadFile();
            GetSize();
            GetArrays();
        }

        private void ReadFile()
        {
            FileStream ioStream = new FileStream(m_FileNameRead, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(ioStream);
            string lines = sr.ReadToEnd();
            // Splitting on every whitespace character makes the layout free: values may sit on one
            // line or many, and blank entries are dropped.
            m_Lines = lines.Split(new[] { '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            sr.Close();
            ioStream.Close();
        }
        private void GetSize()
        {
            m_VariablesNumber = int.Parse(m_Lines[0]);
        }
        /// <summary>
        /// Reads n*n values of A row by row from token 1, then n*n values of B from where A
        /// stopped. For n = 2 the tokens "2 1 2 3 4 5 6 7 8" give A = [[1,2],[3,4]] and B =
        /// [[5,6],[7,8]]; too few tokens throw IndexOutOfRangeException.
        /// </summary>
        private void GetArrays()
        {
            int index = 1;
            m_B = new long[m_VariablesNumber][];
            m_A = new long[m_VariablesNumber][];
            m_MatrixA = new DenseMatrix(m_VariablesNumber);
            m_MatrixB = new DenseMatrix(m_VariablesNumber);
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                m_A[i] = new long[m_VariablesNumber];
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    m_A[i][j] = long.Parse(m_Lines[index]);
                    index++;
                }
            }
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                m_B[i] = new long[m_VariablesNumber];
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    m_B[i][j] = long.Parse(m_Lines[index]);
                    index++;
                }
            }
        }

        /// <summary>
        /// Builds the permutation matrix with a 1 at row i, column result[i]; for result = [2,0,1]
        /// the ones sit at (0,2), (1,0) and (2,1). The difference of two such matrices has entries
        /// -1, 0 or 1, which calculateVelocity scales.
        /// </summary>
        public Matrix ConverttoMatrix(int[] result)
        {//turns a result into a order matrix
            Matrix orderMatrix = DenseMatrix.Create(m_VariablesNumber, m_VariablesNumber, 0);
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                orderMatrix[i, result[i]] = 1;
            }
            return orderMatrix;
        }

        /// <summary>
        /// Starts from the identity 0..n-1 and shuffles it: step i swaps position i-1 with a random
        /// index from i-1 to n-1, since Next excludes its upper bound, so every result is a
        /// permutation. For n = 1 the loop does not run and [0] is returned.
        /// </summary>
        public int[] GenerateRandomSolution()
        {
            int[] result = new int[m_VariablesNumber];
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                result[i] = i;
            }
            for (int i = 1; i < m_VariablesNumber; i++)
            {
                result = swap(i - 1, R.Next(i - 1, m_VariablesNumber), result);
            }
            return result;
        }

        /// <summary>
        /// Swaps in place and returns the same array, so the caller's reassignment keeps the same
        /// reference.
        /// </summary>
        private int[] swap(int index, int index2, int[] result)
        {
            int r = result[index];
            result[index] = result[index2];
            result[index2] = r;
            return result;
        }

        /// <summary>
        /// Sums A[i][j] * B[result[i]][result[j]] over all n*n pairs; for n = 2 and result = [1,0]
        /// that is A00*B11 + A01*B10 + A10*B01 + A11*B00. It only reads shared data, so parallel
        /// particles call it concurrently.
        /// </summary>
        public long Total_Evaluate_For_ThreadLocal(int[] result)
        {
            long r = 0;
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    r += m_A[i][j] * m_B[result[i]][result[j]];
                }
            }
            return r;
        }

        /// <summary>
        /// iteration is reset before buildSystem, so improvements found while seeding are recorded
        /// as iteration 0, the same number as the first loop pass. The stopwatch covers both setup
        /// and search, and the report is written only after all iterations finish.
        /// </summary>
        public void RunSystem(object sender, DoWorkEventArgs e)
        {
            iteration = 0;
            stopwatch.Start();
            buildSystem();
            while (iteration < 40000)
            {
                run();
                iteration++;
            }
            stopwatch.Stop();
            Runtime = stopwatch.Elapsed;
            reportProgree();
            Dispose();
        }

        private void buildSystem()
        {
            BuildSwarmVariables();
            Translate();
            intializeSwarms();
        }

        /// <summary>
        /// Personal bests start at long.MaxValue, so any first cost below it is an improvement and
        /// replaces all_best[j], at this point the same array as all_swarm[j], with a clone.
        /// </summary>
        private void intializeSwarms()
        {
            IContinuousDistribution dis = new Cauchy();
            // Starts at long.MaxValue, so the first evaluated cost becomes the system best and is
            // recorded in the history.
            m_bestSystemFitness = long.MaxValue;
            this.iterationNumber = new List<int>();
            this.bestSystemfittness = new List<long>();
            for (int j = 0; j < m_size; j++)
            {
                int[] result = GenerateRandomSolution();
                all_swarm[j] = result;
                all_best[j] = result;
                all_bestfitness[j] = long.MaxValue;
                // Cauchy draws are heavy-tailed, so some starting velocities lie far outside the
                // configured bounds; they are clipped only after the first calculateVelocity.
                all_velocity[j] = DenseMatrix.CreateRandom(m_VariablesNumber, m_VariablesNumber, dis);
                calculateFittness(j);
            }
        }

        /// <summary>
        /// Each call counts one evaluation, the m_size seeding calls included, so with a swarm of
        /// 20 the counter is 20 before the first iteration and 40 after it. all_fitness is
        /// overwritten even when the cost is worse than the personal best.
        /// </summary>
        private void calculateFittness(int particalIndex)
        {
            lock (m_Lock)
                functionCounter++;
            long calc = Total_Evaluate_For_ThreadLocal(all_swarm[particalIndex]);
            if (calc < this.all_bestfitness[particalIndex])
            {
                this.all_best[particalIndex] = (int[])this.all_swarm[particalIndex].Clone();
                this.all_bestfitness[particalIndex] = calc;
                // Particles run in parallel, so the system best and its history lists are
                // updated under a lock.
                lock (m_Lock)
                {
                    // Comparing inside the lock means two particles improving at once cannot both
                    // append a stale best; an equal cost is not recorded.
                    if (calc < this.m_bestSystemFitness)
                    {

                        this.m_bestSystemFitness = calc;
                        this.bestSystemfittness.Add(calc);
                        this.iterationNumber.Add(iteration);
                        System_functionCounter.Add(this.functionCounter.Value);
                        // The stored array is the clone made above, so later moves of this
                        // particle leave the history unchanged.
                        System_myBestResult.Add(this.all_best[particalIndex]);
                        this.systemBestResult = this.all_best[particalIndex];
                    }
                }
            }
            all_fitness[particalIndex] = calc;
        }

        public void run()
        {
            // Order matters within each particle: reCalculate samples from the velocity just
            // computed, and calculateFittness scores the permutation just sampled.
            Parallel.For(0, m_ParticleSize.Value, j =>
            {
                this.calculateVelocity(j);
                this.reCalculate(j);
                calculateFittness(j);
            });
        }

        /// <summary>
        /// Returns the index of the lowest current cost in all_fitness, not of the personal bests;
        /// the strict comparison keeps the first index on ties, and -1 comes back only if every
        /// cost is long.MaxValue.
        /// </summary>
        public int returnGlobalBest()
        {
            long globalBest = long.MaxValue;
            int index = -1;
            for (int j = 0; j < m_size; j++)
            {
                if (globalBest > all_fitness[j])
                {
                    index = j;
                    globalBest = all_fitness[j];
                }
            }
            return index;
        }

        /// <summary>
        /// Computes w*v + c1*R1*(P(personal best) - P(current)) + c2*R2*(P(best particle's current)
        /// - P(current)), P being the permutation matrix from ConverttoMatrix. An entry rises where
        /// the attracting permutation uses a row-column pair the particle lacks; with c1 = 2 and R1
        /// = 0.5, such a pair gains 1.0 from the personal term.
        /// </summary>
        private void calculateVelocity(int particalIndex)
        {
            //create new velocity array for this particle
            float R1 = (float)R.NextDouble(), R2 = (float)R.NextDouble();
            int globalIndex = returnGlobalBest();
            Matrix newVelocity = (Matrix) this.all_velocity[particalIndex].Multiply(this.m_Inertia.Value);
            Matrix localProcess = (Matrix)this.ConverttoMatrix(all_best[particalIndex]).Subtract(this.ConverttoMatrix(all_swarm[particalIndex]));
            localProcess = (Matrix)localProcess.Multiply(R1 * m_Cof1.Value);
            Matrix globalProcess = (Matrix)this.ConverttoMatrix(all_swarm[globalIndex]).Subtract(this.ConverttoMatrix(all_swarm[particalIndex]));
            globalProcess = (Matrix)globalProcess.Multiply(R2 * m_Cof2.Value);
            ////combine all
            newVelocity = (Matrix)newVelocity.Add(localProcess);
            newVelocity = (Matrix)newVelocity.Add(globalProcess);
            //store new Velocitu
            all_velocity[particalIndex] = clipVelocity(newVelocity);
        }

        /// <summary>
        /// Clamps each entry in place, applying the maximum first and the minimum second; with
        /// bounds 4 and -4, 6.2 becomes 4 and -9 becomes -4.
        /// </summary>
        private Matrix clipVelocity(Matrix currentVelocity)
        {
            for (int i = 0; i < currentVelocity.RowCount; i++)
                for (int j = 0; j < currentVelocity.ColumnCount; j++)
                {
                    if (currentVelocity[i, j] > m_MaxVelocity)
                    {
                        currentVelocity[i, j] = m_MaxVelocity.Value;
                    }
                    if (currentVelocity[i, j] < m_MinVelocity)
                    {
                        currentVelocity[i, j] = m_MinVelocity.Value;
                    }
                }
            return currentVelocity;
        }

        /// <summary>
        /// Builds a new permutation: rows are visited in random order, and each row draws one
        /// column by roulette wheel over the columns still free, weighted by the sigmoid of that
        /// row's velocity. A chosen column is filled with float.MinValue in a private copy of the
        /// velocity, dropping it from later rows' wheels so the result stays a permutation;
        /// all_velocity is not changed.
        /// </summary>
        private void reCalculate(int particalIndex)
        {
            //gerenrate a random solution
            float randomNumber = 0;
            int[] randomSolution = GenerateRandomSolution();
            Matrix velocity = (Matrix)all_velocity[particalIndex].Clone();
            // float.MinValue is the most negative float and serves as the taken-column marker
            // tested below.
            Vector RemoveVector = DenseVector.Create(m_VariablesNumber, float.MinValue);
            //loop through random solution and dependent on how 
            //high probability the new solution has gotten. 
            for (int jj = 0; jj < m_VariablesNumber; jj++)
            {
                float sum = 0, cumulative = 0;
                ArrayList velocites = new ArrayList();
                int row = randomSolution[jj];
                // NextDecimal yields a value in [0, 1) that the running probability total is
                // measured against.
                randomNumber = (float)R.NextDecimal();
                //this is for loop that create a roulette wheel
                for (int i = 0; i < m_VariablesNumber; i++)
                {
                    double weight = 0;
                    if (velocity[row, i] != float.MinValue)
                    {
                        // The sigmoid maps any velocity into (0, 1), so every free column keeps a
                        // nonzero chance: 0 gives 0.5, 2 about 0.88, -2 about 0.12.
                        weight = velocity[row, i];
                        ////logsig
                        weight = 1 / (1 + Math.Exp(-weight));
                        velocites.Add(new RouletteWheel(i, (float)weight));
                    }
                }
                // Normalising: free weights 0.5, 0.5 and 0.88 sum to 1.88 and give probabilities
                // of about 0.27, 0.27 and 0.47.
                for (int i = 0; i < velocites.Count; i++)
                {
                    sum += ((RouletteWheel)velocites[i]).velocity;
                }

                for (int i = 0; i < velocites.Count; i++)
                {
                    ((RouletteWheel)velocites[i]).probability = ((RouletteWheel)velocites[i]).velocity / sum;
                }
                
                //sorts the solution
                velocites.Sort();
                //I check two things, that there is more than one scout to check for
                //and if the first and only scout is higher than the randomNumber
                if (velocites.Count > 1)
                {
                    // Walks the wheel in the order set by RouletteWheel's own comparison and takes
                    // the first entry whose running total reaches randomNumber; the i == Count - 1
                    // test takes the last entry when float rounding leaves the total just short.
                    for (int i = 0; i < velocites.Count; i++)
                    {
                        cumulative += ((RouletteWheel)velocites[i]).probability;
                        //here is new solution produces
                        if (cumulative >= randomNumber || i == velocites.Count - 1)
                        {
                            all_swarm[particalIndex][row] = ((RouletteWheel)velocites[i]).index;
                            velocity.SetColumn(((RouletteWheel)velocites[i]).index, RemoveVector);
                            break;
                        }
                    }
                }
                else
                {
                    // With n - jj columns still free, a single candidate occurs only on the last
                    // row, so this break ends a loop that was finishing anyway.
                    all_swarm[particalIndex][row] = ((RouletteWheel)velocites[0]).index;
                    velocity.SetColumn(((RouletteWheel)velocites[0]).index, RemoveVector);
                    break;
                }

            }
            //The overall concept of this particle is that it have to be unique, therefor i have used the 
            //TABU concept. This means that we cant reselect a trait that already have been used.
        }

        /// <summary>
        /// Writes to a path made by concatenating the Directory and FileProducedName settings,
        /// iterationMax and the input name after its last backslash, with no separator added. The
        /// best permutation is written digit after digit, then one iteration and cost line per
        /// system improvement.
        /// </summary>
        private void report(int iterationMax)
        {
            string[] parseName = m_FileNameRead.Split('\\');
            string ProducedDirectoryFullName = string.Concat
                (ConfigurationManager.AppSettings.Get("Directory"),
                ConfigurationManager.AppSettings.Get("FileProducedName"));
            string ProducedFilename = ProducedDirectoryFullName;
            ProducedFilename += iterationMax.ToString() + parseName[parseName.Length - 1];
            StreamWriter sw = new StreamWriter(ProducedFilename);
            sw.WriteLine(string.Format("Swarm Size {0}", this.m_ParticleSize));
            sw.WriteLine("BestResultResult");
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                sw.Write(this.systemBestResult[i]);
            }
            for (int i = 0; i < iterationNumber.Count; i++)
            {
                sw.WriteLine(this.iterationNumber[i] + "\t" + this.bestSystemfittness[i]);
            }
            sw.Close();
        }

        /// <summary>
        /// Writes the run report into a GPSO subfolder of DirectoryName, creating both folders when
        /// absent, under a fresh GUID followed by the input file name, so repeated runs on one
        /// input get distinct files.
        /// </summary>
        private void reportProgree()
        {
            DirectoryInfo directoryFolder = new DirectoryInfo(DirectoryName);
            if (!directoryFolder.Exists)
            {
                directoryFolder.Create();
            }
            string directoryName = "GPSO";
            DirectoryInfo[] childDirectories = directoryFolder.GetDirectories();
            bool hasSubDirectory = false;
            for (int i = 0; i < childDirectories.Length; i++)
            {
                if (childDirectories[i].Name == directoryName)
                {
                    hasSubDirectory = true;
                }
            }
            if (!hasSubDirectory)
                directoryFolder = directoryFolder.CreateSubdirectory(directoryName);
            else
                directoryFolder = new DirectoryInfo(Path.Combine(DirectoryName, directoryName));
            // Splitting on both separators takes the bare file name from Windows-style or
            // Unix-style paths.
            string[] parseName = m_FileNameRead.Split('\\', '/');
            string ProducedFilename = "";
            ProducedFilename += Guid.NewGuid().ToString();
            ProducedFilename += parseName[parseName.Length - 1];
            using StreamWriter sw = new StreamWriter(Path.Combine(directoryFolder.FullName, ProducedFilename));
            sw.WriteLine(string.Format("Swarm Size {0}", this.m_ParticleSize));
            sw.WriteLine("BestResultResult");
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                sw.Write(this.systemBestResult[i]);
            }
            long sumFunction = 0;
            sw.WriteLine();
            sw.WriteLine("Summary");
            for (int i = 0; i < iterationNumber.Count; i++)
            {
                // The cast to long comes before the multiply so the product cannot overflow int:
                // 100000 evaluations at iteration 39999 give about 4.0e9, above int.MaxValue.
                sumFunction = (long)System_functionCounter[i] * iterationNumber[i];
                // Each line holds the iteration, the new best cost, evaluations so far and their
                // product, followed by the comma-separated permutation.
                sw.WriteLine(iterationNumber[i] + "\t" + bestSystemfittness[i] + "\t" + System_functionCounter[i] + "\t" + sumFunction);
                sw.WriteLine("Result");
                for (int j = 0; j < this.m_VariablesNumber; j++)
                {
                    sw.Write(System_myBestResult[i][j]);
                    sw.Write(",");
                }
                sw.WriteLine();
            }
            // Runtime as hh:mm:ss plus hundredths, then total milliseconds; Hours excludes whole
            // days.
            sw.Write(string.Format("{0:00}:{1:00}:{2:00}.{3:00}", Runtime.Hours, Runtime.Minutes, Runtime.Seconds, Runtime.Milliseconds / 10));
            sw.Write("\t" + Runtime.TotalMilliseconds);
            sw.WriteLine();

            sw.Close();
        }

        /// <summary>
        /// Nulls the swarm state, settings and history, then forces a full collection; run,
        /// calculateFittness and reportProgree would throw after this until buildSystem fills the
        /// fields again.
        /// </summary>
        public void Dispose()
        {
            this.functionCounter = null;
            System_functionCounter = null;
            all_best = null;
            all_swarm = null;
            all_particalParentIndex = null;
            all_velocity = null;
            all_fitness = null;
            all_bestfitness = null;
            m_Cof1 = null;
            m_Cof2 = null;
            m_MaxVelocity = null;
            m_MinVelocity = null;
            isIncrease = null;
            m_bestSystemFitness = null;
            bestSystemfittness = null;
            iterationNumber = null;
            m_ParticleSize = null;
            //refreshes the memory
            GC.Collect();
            // Waiting for finalizers between two collections lets the second pass reclaim objects
            // released by those finalizers.
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
