/*
 * Runs a hierarchical particle swarm search for a permutation p that minimises the quadratic
 * assignment cost, the sum of A[i][j]*B[p[i]][p[j]] over two n-by-n integer matrices read from a
 * whitespace-separated file. RunSystem, used as a BackgroundWorker DoWork handler, reads settings
 * from the application configuration, builds a complete tree of particles, then calls run 20000
 * times. Each run updates every particle in parallel: a velocity matrix pulled toward the
 * particle's own best and its parent's position becomes a new permutation by roulette-wheel
 * sampling, the root may get a swap local search, and the result is evaluated. Better children
 * then swap upward with their parents, and at the end the best permutation, its improvement
 * history and stopwatch timings are written to a file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.Random;
using MathNet.Numerics.Distributions;
namespace HPSO
{
    /// <summary>
    /// Holds the whole swarm as parallel arrays indexed by particle, where index 0 is the root and
    /// each parent's children sit in one consecutive block of m_degree indices, in breadth-first
    /// order.
    /// </summary>
    public class HSPO
    {


        /// <summary>
        /// Number of particles on each tree level, m_degree to the power of the level, with level 0
        /// holding only the root.
        /// </summary>
        private int[] m_Particlelevel;
        /// <summary>
        /// Personal best permutation of each particle; after its first evaluation each entry is a
        /// clone that nothing writes into.
        /// </summary>
        private int[][] all_best;

        /// <summary>
        /// Current permutation of each particle; reCalculate and localsearch overwrite these arrays
        /// in place.
        /// </summary>
        private int[][] all_swarm;
        /// <summary>
        /// Parent index of each particle, -1 for the root; this stays fixed while swapParticals
        /// moves particle data between tree positions.
        /// </summary>
        private int[] all_particalParentIndex;
        /// <summary>
        /// Per-particle n-by-n velocity whose row i scores each column as the next value for
        /// position i.
        /// </summary>
        private Matrix[] all_velocity;

        private long[] all_fitness;
        private long[] all_bestfitness;
        List<long> bestSystemfittness;
        List<int> iterationNumber;
        List<int[]> System_myBestResult;
        int[] systemBestResult;

        List<int> System_functionCounter;
        BackgroundWorker backgroundWorker;

        /// <summary>
        /// Coefficients read from configuration: inertia, weights of the personal-best, parent and
        /// heuristic terms, and the clipping bounds for velocity entries.
        /// </summary>
        private float?
        m_Inertia = null,
        m_Cof1 = null,
        m_Cof2 = null,
        m_Cof3 = null,
        m_MaxVelocity = null,
        m_MinVelocity = null;
        private int?
        m_height = null,
        m_degree = null;
        private long?
        m_bestSystemFitness = null;
        /// <summary>
        /// One generator shared by the setup code and by every parallel particle update.
        /// </summary>
        private RandomSource R = new MersenneTwister();

        private int? m_ParticleSize = null;
        private int? functionCounter = null;
        /// <summary>
        /// Guards functionCounter and the system-wide best and its history lists, which the
        /// parallel loop in run updates.
        /// </summary>
        private readonly object m_Lock = new object();



        private bool singlelocal;
        private bool velocityterm;
        private double temperture;

        /// <summary>
        /// The stopwatches' ElapsedTicks are copied into the timing fields at the end of RunSystem
        /// and written by reportProgree.
        /// </summary>
        private Stopwatch
       stopwatch_intializeSystem = new Stopwatch(),
       stopwatch_HeuristicTerm = new Stopwatch(),
       stopwatch_LocalSearch = new Stopwatch(),
       stopwatch_Runs = new Stopwatch(),
       stopwatch_totalRun = new Stopwatch();
        string DirectoryName;


        public HSPO(string directoryName, string filename, BackgroundWorker bw,bool singlelocalsearch,bool velocity)
        {

            DirectoryName = directoryName;
            backgroundWorker = bw;
            m_FileNameRead = filename;
            singlelocal = singlelocalsearch;
            velocityterm = velocity;
        }


        private void BuildSwarmVariables()
        {

            //Readconfiguration
            m_height = int.Parse(ConfigurationManager.AppSettings.Get("FirstLevelHeight"));
            m_degree = int.Parse(ConfigurationManager.AppSettings.Get("FirstLevelDegree"));

            m_Cof1 = float.Parse(ConfigurationManager.AppSettings.Get("Firstcof1"));
            m_Cof2 = float.Parse(ConfigurationManager.AppSettings.Get("Firstcof2"));
            m_Cof3 = float.Parse(ConfigurationManager.AppSettings.Get("Firstcof3"));
            m_Inertia = float.Parse(ConfigurationManager.AppSettings.Get("FirstInertia"));


            m_MaxVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMaxVelocity"));
            m_MinVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMinVelocity"));

            // Example: degree 2 and height 2 give levels of 1, 2 and 4 particles, so
            // m_ParticleSize becomes 7.
            m_Particlelevel = new int[m_height.Value + 1];//Height Plus Initial Level 0:Base level 
            m_ParticleSize = 0;

            for (int k = 0; k <= m_height; k++)
            {

                m_ParticleSize += (int)Math.Pow(m_degree.Value, k);
                m_Particlelevel[k] = (int)Math.Pow(m_degree.Value, k);
            }

            all_best = new int[m_ParticleSize.Value][];
            all_fitness = new long[m_ParticleSize.Value];
            all_bestfitness = new long[m_ParticleSize.Value];

            all_swarm = new int[m_ParticleSize.Value][];
            all_velocity = new Matrix[m_ParticleSize.Value];
            all_particalParentIndex = new int[m_ParticleSize.Value];


            functionCounter = 0;
            System_functionCounter = new List<int>();
            System_myBestResult = new List<int[]>();

        }

        public void Translate()
        {
            // The order matters, because GetSize reads the tokens that ReadFile splits and
            // GetArrays needs the size that GetSize sets.
            ReadFile();
            GetSize();
            GetArrays();
        }

        private void ReadFile()
        {

            FileStream ioStream = new FileStream(m_FileNameRead, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(ioStream);
            string lines = sr.ReadToEnd();
            // Splitting on spaces, tabs and both line-break characters, with empty entries
            // removed, lets the numbers be laid out in any way in the file.
            m_Lines = lines.Split(new char[] { '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            sr.Close();
            ioStream.Close();
        }

        private void GetSize()
        {
            // The first token is n; the next n*n tokens fill A row by row, and the n*n after those
            // fill B.
            m_VariablesNumber = int.Parse(m_Lines[0]);
        }

        private void GetArrays()
        {
            stopwatch_HeuristicTerm.Start();
            int index = 1;
            m_B = new int[m_VariablesNumber][];
            m_A = new int[m_VariablesNumber][];




            m_MatrixA = new DenseMatrix(m_VariablesNumber);
            m_MatrixB = new DenseMatrix(m_VariablesNumber);
            m_MatrixHeuristic = new DenseMatrix(m_VariablesNumber);

            for (int i = 0; i < m_VariablesNumber; i++)
            {
                m_A[i] = new int[m_VariablesNumber];
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    m_A[i][j] = int.Parse(m_Lines[index]);
                    // The float matrices hold reciprocals of the integer entries, so small flows
                    // or distances give large heuristic values.
                    m_MatrixA[i, j] = 1 / (float)m_A[i][j];
                    index++;
                }
            }

            for (int i = 0; i < m_VariablesNumber; i++)
            {
                m_B[i] = new int[m_VariablesNumber];
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    m_B[i][j] = int.Parse(m_Lines[index]);
                    m_MatrixB[i, j] = 1 / (float)m_B[i][j];
                    index++;
                }
            }


            // Element-wise product, so each heuristic entry is 1/(A[i][j]*B[i][j]).
            m_MatrixHeuristic = (Matrix)m_MatrixA.PointwiseMultiply(m_MatrixB);
            stopwatch_HeuristicTerm.Stop();
        }

        /// <summary>
        /// Builds the permutation matrix of result: row i has a single 1 in column result[i].
        /// result must hold values in 0..n-1.
        /// </summary>
        public Matrix ConverttoMatrix(int[] result)
        {

            Matrix m_particalMatrix = DenseMatrix.Create(m_VariablesNumber, m_VariablesNumber, 0);
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                m_particalMatrix[i, result[i]] = 1;
            }
            return m_particalMatrix;
        }

        /// <summary>
        /// Builds the identity and then shuffles it in the Fisher–Yates way: position i-1 swaps
        /// with a random position from i-1 to n-1, since the upper bound of Next is exclusive. When
        /// n is 1, the loop body never runs.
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
        /// Swaps the two entries in place and returns the same array, so callers that assign the
        /// result still point to the original array.
        /// </summary>
        private int[] swap(int index, int index2, int[] result)
        {

            int i = result[index];
            result[index] = result[index2];
            result[index2] = i;
            return result;

        }

        /// <summary>
        /// Full O(n^2) quadratic assignment cost. Example: A=[[0,3],[2,0]], B=[[0,5],[7,0]] and
        /// result=[1,0] give 3*B[1][0] + 2*B[0][1] = 21 + 10 = 31. Products are widened to long
        /// before they are added.
        /// </summary>
        public long Total_Evaluate_For_ThreadLocal(int[] result)
        {
            long sum = 0;
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    sum = sum + (long)m_A[i][j] * m_B[result[i]][result[j]];

                }

            }
            return sum;
        }
        public void RunSystem(object sender, DoWorkEventArgs e)
        {
            iteration = 0;
         
 

            stopwatch_intializeSystem.Start();
            stopwatch_totalRun.Start();
            // buildSystem must run before setTempreture, because the temperature draws random
            // permutations of size n and evaluates them with A and B.
            buildSystem();
            setTempreture();
            stopwatch_intializeSystem.Stop();
            intializeSystem=stopwatch_intializeSystem.ElapsedTicks;


            stopwatch_Runs.Start();
            // The run count is fixed at 20000 iterations and has no other stopping rule.
            while (iteration < 20000)
            {
                run();
                iteration++;
            }
            stopwatch_Runs.Stop();

            stopwatch_totalRun.Stop();
            runs = stopwatch_Runs.ElapsedTicks;
            localSearch = stopwatch_LocalSearch.ElapsedTicks;
            heuristicTerm = stopwatch_HeuristicTerm.ElapsedTicks;
            totalRun = stopwatch_totalRun.ElapsedTicks;
            reportProgree();
            // Dispose runs after reportProgree because the report still reads the history lists
            // that Dispose clears.
            Dispose();
        }

        private void buildSystem()
        {
            // Sizes must come first, since intializeheirarchy fills the parent array, and the
            // problem must be read before intializeSwarms builds n-sized permutations and
            // velocities.
            BuildSwarmVariables();
            intializeheirarchy();
            Translate();
            intializeSwarms();
        }

        /// <summary>
        /// Assigns parents in blocks of m_degree consecutive indices. Example with degree 2:
        /// particles 1 and 2 get parent 0, 3 and 4 get parent 1, and 5 and 6 get parent 2. The
        /// inner loop moves i forward by a whole block, and i-- undoes the extra step so the outer
        /// i++ lands on the next block's first index.
        /// </summary>
        private void intializeheirarchy()
        {
            int
            noParent = -1,
            currentParentLevelIndex = 0;
            int
                j;
            for (int i = 0; i < m_ParticleSize; i++)
            {
                if (i == 0)
                {
                    all_particalParentIndex[i] = noParent;
                }
                else
                {
                    for (j = 0; j < m_degree; j++)
                    {
                        all_particalParentIndex[i] = currentParentLevelIndex;
                        i++;
                    }
                    i--;
                    currentParentLevelIndex++;
                }
            }

        }

        private void intializeSwarms()
        {
            // Initial velocity entries are drawn from a Cauchy distribution, whose heavy tails
            // make some entries very large until the first update clips them.
            Cauchy C = new Cauchy();
            m_bestSystemFitness = long.MaxValue;
            iterationNumber = new List<int>();
            bestSystemfittness = new List<long>();
            for (int i = 0; i < m_ParticleSize; i++)
            {
                int[] particle = GenerateRandomSolution();
                all_swarm[i] = particle;
                // all_best briefly shares the all_swarm array; since all_bestfitness starts at
                // long.MaxValue, the calculateFittness call below always replaces it with a clone.
                all_best[i] = particle;

                all_bestfitness[i] = long.MaxValue;
             
                all_velocity[i] = DenseMatrix.CreateRandom(m_VariablesNumber, m_VariablesNumber, C);

                calculateFittness(i);

            }

        }


        /// <summary>
        /// Called from inside Parallel.For, so the shared counter, the system best and the history
        /// lists are updated under a lock.
        /// </summary>
        private void calculateFittness(int particalIndex)
        {
            lock (m_Lock)
                functionCounter++;
            long fittness = Total_Evaluate_For_ThreadLocal(all_swarm[particalIndex]);
            // all_best stores a copy of the position, because reCalculate later rewrites all_swarm
            // in place.
            if (fittness < all_bestfitness[particalIndex])
            {
                all_best[particalIndex] = (int[])all_swarm[particalIndex].Clone();
                all_bestfitness[particalIndex] = fittness;
                lock (m_Lock)
                {
                    if (fittness < m_bestSystemFitness)
                    {


                        m_bestSystemFitness = fittness;
                        bestSystemfittness.Add(fittness);
                        iterationNumber.Add(iteration);
                        System_functionCounter.Add(functionCounter.Value);
                        System_myBestResult.Add(all_best[particalIndex]);
                        systemBestResult = all_best[particalIndex];

                    }
                }
            }
            all_fitness[particalIndex] = fittness;
        }

        /// <summary>
        /// Each particle, in parallel, gets its velocity, then a new position from it, then an
        /// optional local search for the root only, then its evaluation; the tree rearrangement
        /// runs only after the parallel loop has finished.
        /// </summary>
        public void run()
        {
            Parallel.For(0, m_ParticleSize.Value, j =>
            {
                calculateVelocity(j);
                reCalculate(j);
                if (singlelocal && j == 0)
                    localsearch(j);
                calculateFittness(j);

            });

            reArrangeBreadthFirst();

        }




        /// <summary>
        /// The root is treated as its own parent, so its parent-attraction term in
        /// calculateVelocity is a zero matrix.
        /// </summary>
        private int getParent(int particalIndex)
        {
            if (all_particalParentIndex[particalIndex] == -1)
                return 0;
            else
                return all_particalParentIndex[particalIndex];
        }

        /// <summary>
        /// Scans every particle for this parent and returns exactly m_degree slots, which the
        /// complete tree always fills.
        /// </summary>
        private int[] getChildren(int particalIndex)
        {
            int[] result = new int[m_degree.Value];
            int index = 0;
            for (int i = 0; i < m_ParticleSize; i++)
            {
                if (all_particalParentIndex[i] == particalIndex)
                {
                    result[index] = i;
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// New velocity = inertia*V + c1*r1*(P(best) - P(current)) + c2*r2*(P(parent's current) -
        /// P(current)), plus c3*heuristic when velocityterm is set. Here P() is a permutation
        /// matrix and r1 and r2 are uniform draws taken once per call. The parent term uses the
        /// parent's current position, not its personal best.
        /// </summary>
        private void calculateVelocity(int particalIndex)
        {

            float w1 = (float)R.NextDouble();
            float w2 = (float)R.NextDouble();
            int parentIndex = getParent(particalIndex);
            Matrix newVelocity = (Matrix)all_velocity[particalIndex].Multiply(m_Inertia.Value);
            Matrix localBestMatrixDiffrence = (Matrix)ConverttoMatrix(all_best[particalIndex]).Subtract(ConverttoMatrix(all_swarm[particalIndex]));
            localBestMatrixDiffrence = (Matrix)localBestMatrixDiffrence.Multiply(w1 * m_Cof1.Value);
            Matrix parentMatrixDiffrence = (Matrix)ConverttoMatrix(all_swarm[parentIndex]).Subtract(ConverttoMatrix(all_swarm[particalIndex]));
            parentMatrixDiffrence = (Matrix)parentMatrixDiffrence.Multiply(w2 * m_Cof2.Value);

            Matrix heuristicBias = (Matrix)m_MatrixHeuristic.Multiply(m_Cof3.Value);

            newVelocity = (Matrix)newVelocity.Add(localBestMatrixDiffrence);
            newVelocity= (Matrix)newVelocity.Add(parentMatrixDiffrence);
            if(velocityterm)
                 newVelocity= (Matrix)newVelocity.Add(heuristicBias);
            all_velocity[particalIndex] = clipVelocity(newVelocity);
        }


        /// <summary>
        /// Clips each entry into [m_MinVelocity, m_MaxVelocity] in place and returns the same
        /// matrix.
        /// </summary>
        private Matrix clipVelocity(Matrix currentVelocity)
        {
            for (int i = 0; i < currentVelocity.RowCount; i++)
            {
                for (int j = 0; j < currentVelocity.ColumnCount; j++)
                {
                    if (currentVelocity[i, j] > m_MaxVelocity)
                        currentVelocity[i, j] = m_MaxVelocity.Value;
                    if (currentVelocity[i, j] < m_MinVelocity)
                        currentVelocity[i, j] = m_MinVelocity.Value;
                }
            }
            return currentVelocity;

        }

        private int getParticleLevel(int particalIndex)
        {
            int sum = 0;
            for (int i = 0; i < m_height; i++)
            {
                sum += m_Particlelevel[i];
                if (sum > particalIndex)
                {
                    return i;
                }

            }
            return -1;//ERROR Cannot find particle in any level.
        }

        /// <summary>
        /// Builds a new permutation from the velocity, row by row, in a random row order. Each row
        /// draws one still-unused column with a chance proportional to the sigmoid of its velocity
        /// entry. Taken columns are overwritten with float.MinValue on a local copy, so each column
        /// is used once and the result stays a permutation. The stored velocity is not changed.
        /// </summary>
        private void reCalculate(int particalIndex)//global update made in one loop
        {
            int[] rand = GenerateRandomSolution();
            float randomNumber;

            Matrix particleVelocity = (Matrix)all_velocity[particalIndex].Clone();
            Vector usedColumn = DenseVector.Create(m_VariablesNumber, float.MinValue);

            for (int i = 0; i < m_VariablesNumber; i++)
            {
                float SumAll = 0, cumulative = 0;
                ArrayList ArrayWheels = new ArrayList();
                int row = rand[i];
                randomNumber = (float)R.NextDecimal();

                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    double weight = 0;
                    if (particleVelocity[row, j] != float.MinValue)
                    {
                        weight = particleVelocity[row, j];
                        // The sigmoid maps any velocity to (0,1), so every weight is positive.
                        // Example: velocities 0 and 2 give weights 0.5 and 0.88, that is
                        // probabilities of about 0.36 and 0.64.
                        weight = 1 / (1 + Math.Exp(-weight));
                        ArrayWheels.Add(new RouletteWheel(j, (float)weight));
                    }


                }
                for (int j = 0; j < ArrayWheels.Count; j++)
                {
                    SumAll = SumAll + ((RouletteWheel)ArrayWheels[j]).velocity;
                }
                for (int j = 0; j < ArrayWheels.Count; j++)
                {
                    ((RouletteWheel)ArrayWheels[j]).probability = ((RouletteWheel)ArrayWheels[j]).velocity / SumAll;
                }

                // Sorting puts the highest probability first, using RouletteWheel.CompareTo. With
                // probabilities 0.64 and 0.36 and a draw of 0.7, the running sum 0.64 misses and
                // 1.0 picks the second column.
                ArrayWheels.Sort();
                if (ArrayWheels.Count > 1)
                {
                    for (int p = 0; p < ArrayWheels.Count; p++)
                    {
                        cumulative += ((RouletteWheel)ArrayWheels[p]).probability;
                        // Float rounding can leave the running sum just below randomNumber, so the
                        // last slot takes the draw when no earlier one did.
                        if (cumulative >= randomNumber || p == ArrayWheels.Count - 1)
                        {
                            all_swarm[particalIndex][row] = ((RouletteWheel)ArrayWheels[p]).index;
                            particleVelocity.SetColumn(((RouletteWheel)ArrayWheels[p]).index, usedColumn);
                            break;
                        }
                    }
                }
                else
                {
                    // Once n-1 rows have each taken a column, one candidate is left for the last
                    // row, so the method assigns it and ends.
                    all_swarm[particalIndex][row] = ((RouletteWheel)ArrayWheels[0]).index;
                    particleVelocity.SetColumn(((RouletteWheel)ArrayWheels[0]).index, usedColumn);
                    return;
                }
            }
        }


        /// <summary>
        /// For each parent, in index order from the root down, this finds the child with the lowest
        /// personal best. Because swaps happen during the same pass, a particle swapped down into a
        /// child slot can be compared again when its new parent's turn comes.
        /// </summary>
        private void reArrangeBreadthFirst()
        {

            int index = -1;
            // Each parent has a full block of m_degree children, so the parents are the first
            // (size - 1) / degree indices.
            for (int i = 0; i < (m_ParticleSize - 1) / m_degree; i++)
            {
                int[] children = getChildren(i);
                long bestFitness = long.MaxValue;
                for (int j = 0; j < children.Length; j++)
                {
                    if (bestFitness > all_bestfitness[children[j]])
                    {
                        index = children[j];
                        bestFitness = all_bestfitness[children[j]];
                    }
                }
                // When the best child's personal best is lower than its parent's, the two particles
                // swap, which moves the lower cost up toward the root.
                if (all_bestfitness[index] < all_bestfitness[i])
                {
                    swapParticals(i, index);
                }

            }
        }

        /// <summary>
        /// Swaps every per-particle array entry between tree positions i and p, but not the parent
        /// indices, so the tree shape stays fixed while the particle data moves.
        /// </summary>
        private void swapParticals(int i, int p)
        {
            int[] best = all_best[i];
            int[] swarm = all_swarm[i];
            Matrix velocity = all_velocity[i];
            long fitness = all_fitness[i];
            long bestfitness = all_bestfitness[i];


            all_bestfitness[i] = all_bestfitness[p];
            all_best[i] = all_best[p];
            all_swarm[i] = all_swarm[p];
            all_velocity[i] = all_velocity[p];
            all_fitness[i] = all_fitness[p];

            all_best[p] = best;
            all_swarm[p] = swarm;
            all_velocity[p] = velocity;
            all_fitness[p] = fitness;
            all_bestfitness[p] = bestfitness;
        }


        /// <summary>
        /// Builds the output path from the Directory and FileProducedName settings, then
        /// iterationMax, then the input's file name after its last backslash. The best
        /// permutation's values are written with no separator between them.
        /// </summary>
        private void report(int iterationMax)
        {
            string[] name = m_FileNameRead.Split('\\');

            string producedName = ConfigurationManager.AppSettings.Get("Directory") + ConfigurationManager.AppSettings.Get("FileProducedName");
            producedName = producedName + iterationMax + name[name.Length - 1];
            StreamWriter stream = new StreamWriter(producedName);
            stream.WriteLine(string.Format("Swarm Size {0}", m_ParticleSize));
            stream.WriteLine("BestResultResult");
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                stream.Write(systemBestResult[i]);
            }
            for (int i = 0; i < iterationNumber.Count; i++)
                stream.WriteLine(iterationNumber[i] + "\t" + bestSystemfittness[i]);

            stream.Close();

        }


        /// <summary>
        /// Best-improvement swap search: it tries every ordered pair of positions, in random order,
        /// and keeps the pair with the most negative cost change. It changes the particle only when
        /// some swap lowers the cost. Pairs of equal indices give a change of 0 and are never
        /// chosen.
        /// </summary>
        private void localsearch(int particleIndex)
        {
            stopwatch_LocalSearch.Start();
            int[] particle = all_swarm[particleIndex];
            int[] rand1 = GenerateRandomSolution();
            int[] rand2 = GenerateRandomSolution();

            int i = 0, j = 0;
            long tempDiffrence = 0;
            int rand1Index = 0,
                rand2Index = 0;
            // Because only negative changes are accepted, a value still at int.MaxValue after the
            // scan means no improving swap was found.
            long difference = int.MaxValue;


            for (int z = 0; z < m_VariablesNumber; z++)
            {
                i = rand1[z];

                for (int k = 0; k < m_VariablesNumber; k++)
                {
                    j = rand2[k];
                    tempDiffrence = calculateDiffrence(particle, i, j);
                    if (tempDiffrence < difference && tempDiffrence < 0)
                    {

                        difference = tempDiffrence;
                        rand1Index = i;
                        rand2Index = j;
                    }

                }

            }
            if (difference < int.MaxValue && i < m_VariablesNumber && j < m_VariablesNumber)
            {
                // The swap edits the particle's array in place, which is the array all_swarm
                // already holds.
                all_swarm[particleIndex] = swap(rand1Index, rand2Index, particle);
            }
            stopwatch_LocalSearch.Stop();
        }

        /// <summary>
        /// Cost change from swapping the locations of facilities index1 and index2, computed in
        /// O(n) instead of a full O(n^2) re-evaluation. It is negative when the swap lowers the
        /// cost.
        /// </summary>
        private long calculateDiffrence(int[] currentposition, int index1, int index2)
        {
            // The first two products cover the pair's own diagonal and cross terms. The loop then
            // adds, for each other position i, the change in both the i-to-pair and pair-to-i
            // flows, so the change holds for A and B that are not symmetric.
            long change =
                (long)(m_A[index1][index1] - m_A[index2][index2]) * (m_B[currentposition[index2]][currentposition[index2]] - m_B[currentposition[index1]][currentposition[index1]]) +
                  (long)(m_A[index1][index2] - m_A[index2][index1]) * (m_B[currentposition[index2]][currentposition[index1]] - m_B[currentposition[index1]][currentposition[index2]]);
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                if (i != index2 && i != index1)
                    change += (long)(m_A[i][index1] - m_A[i][index2]) * (m_B[currentposition[i]][currentposition[index2]] - m_B[currentposition[i]][currentposition[index1]]) +
                                    (long)(m_A[index1][i] - m_A[index2][i]) * (m_B[currentposition[index2]][currentposition[i]] - m_B[currentposition[index1]][currentposition[i]]);

            }
            return change;
        }



        private void reportProgree()
        {

            // Results go into a subfolder named after the options, for example
            // HPSOSingleLocalSearchBiasdTerm when both flags are set. A new GUID before the input
            // file's name keeps each run's file separate.
            DirectoryInfo dir = new DirectoryInfo(DirectoryName);

            if (!dir.Exists)
            {
                dir.Create();
            }
            string subdirectory = "HPSO";
            if (singlelocal)
            {
                subdirectory += "SingleLocalSearch";

            }
            if (velocityterm)
            {
                subdirectory += "BiasdTerm";
          
            }
    
            DirectoryInfo[] info = dir.GetDirectories();
            bool found = false;
            for (int i = 0; i < info.Length; i++)
            {
                if (info[i].Name == subdirectory)
                {
                    found = true;
                }
            }
            if (!found)
            {
                dir = dir.CreateSubdirectory(subdirectory);
            }

            else
                dir = new DirectoryInfo(Path.Combine(DirectoryName, subdirectory));

            string[] name = m_FileNameRead.Split('\\', '/');
            string resultFilename = "";

            resultFilename += Guid.NewGuid().ToString();
            resultFilename += name[name.Length - 1];
            
            using StreamWriter stream = new StreamWriter(Path.Combine(dir.FullName, resultFilename));

            stream.WriteLine(string.Format("Swarm Size {0}", m_ParticleSize));
            stream.WriteLine("BestResultResult");
            // The best permutation is written with no separators. Each following record gives the
            // iteration, cost and evaluation count at an improvement, plus the product of that
            // count and iteration, followed by the permutation separated by commas.
            for (int i = 0; i < m_VariablesNumber; i++)
            {
                stream.Write(systemBestResult[i]);
            }
            long totalFitnessevaluation = 0;
            stream.WriteLine();
            stream.WriteLine("Summary");
            for (int i = 0; i < iterationNumber.Count; i++)
            {
                totalFitnessevaluation = (long)System_functionCounter[i] * iterationNumber[i];
                stream.WriteLine(iterationNumber[i] + "\t" + bestSystemfittness[i] + "\t" + System_functionCounter[i] + "\t" + totalFitnessevaluation);
                stream.WriteLine("Result");
                for (int j = 0; j < m_VariablesNumber; j++)
                {
                    stream.Write(System_myBestResult[i][j].ToString());
                    stream.Write(",");

                }
                stream.WriteLine();
            }
            stream.WriteLine();
            stream.WriteLine(string.Format("intializeSystem : {0}", intializeSystem));
            stream.WriteLine(string.Format("LocalSearch : {0}", localSearch));
            stream.WriteLine(string.Format("HuristicTerm : {0}", heuristicTerm));
            stream.WriteLine(string.Format("Runs : {0}", runs));
            stream.WriteLine(string.Format("TotalRun : {0}", totalRun));
            stream.WriteLine();
            stream.Close();

        }

        #region TSP set and get



        /// <summary>
        /// Drops references to the swarm arrays, settings and history, then forces a full
        /// collection. After this the object needs buildSystem again before run can work.
        /// </summary>
        public void Dispose()
        {
            functionCounter = null;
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
            m_height = null;
            m_degree = null;
            m_bestSystemFitness = null;
            bestSystemfittness = null;
            iterationNumber = null;
            m_ParticleSize = null;
            m_Particlelevel = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }


        /// <summary>
        /// Sets the temperature to -|cost difference| / ln(probability), so that exp(-difference /
        /// temperature) equals the configured probability. Example: a difference of 1000 and a
        /// probability of 0.5 give about 1443. The difference is between two random permutations.
        /// </summary>
        public void setTempreture()
        {
            double probability = double.Parse(ConfigurationManager.AppSettings["Probability"]);
            int[] firstSolution = GenerateRandomSolution();
            int[] secondSolution = GenerateRandomSolution();

            long diff = Math.Abs(Total_Evaluate_For_ThreadLocal(firstSolution) - Total_Evaluate_For_ThreadLocal(secondSolution));
            temperture = -(diff / Math.Log(probability));
         
        }


        /// <summary>
        /// Multiplies the temperature by the configured factor each call, so a factor of 0.95
        /// lowers it by 5%.
        /// </summary>
        public void decreaseTempreture()
        {
            double decFactor = double.Parse(ConfigurationManager.AppSettings["DecreaseFactor"]);
            temperture *= decFactor;
        }

        #endregion

        string m_FileNameRead;
        string[] m_Lines;
        int m_VariablesNumber;
        int[][] m_B, m_A;
        Matrix m_MatrixB, m_MatrixA, m_MatrixHeuristic;



        int iteration;

        long intializeSystem, heuristicTerm, localSearch, runs, totalRun;
    }


    #region "Class"


    /// <summary>
    /// One candidate column in the roulette wheel of reCalculate: its index, its sigmoid weight,
    /// and that weight's share of the row's total.
    /// </summary>
    public class RouletteWheel : IComparable
    {
        public int index;
        public float velocity, probability;
        public RouletteWheel(int m_index, float m_velocity)
        {
            index = m_index;
            velocity = m_velocity;
        }

        /// <summary>
        /// Returns 1 when the other item has the higher probability, so sorting puts items in
        /// descending order of probability. Equal probabilities compare as 0, and their order after
        /// the sort is not fixed.
        /// </summary>
        public int CompareTo(object obj)
        {
            RouletteWheel a = (RouletteWheel)obj;
            if (a.probability > probability)
                return 1;
            if (a.probability < probability)
                return -1;
            return 0;
        }
    }
    #endregion



}
