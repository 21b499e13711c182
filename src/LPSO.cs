/*
 * Runs a ring-topology particle swarm search over permutations to minimize the quadratic
 * assignment cost (the sum over i, j of A[i][j]·B[p(i)][p(j)]) read from a whitespace-separated
 * input file. RunSystem drives it: it reads swarm settings from app configuration, parses the file
 * into A and B, seeds each particle with a random permutation and a Cauchy-random velocity matrix,
 * and then runs 40000 parallel iterations. In each iteration every particle updates its velocity
 * toward its own best and a ring neighbour, samples a new permutation from that velocity, and is
 * evaluated. Each new global best is appended, under a shared lock, to history lists that
 * reportProgree writes to a file before Dispose clears the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using MathNet.Numerics.Random;
using MathNet.Numerics.LinearAlgebra.Single;
using System.ComponentModel;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using System.Diagnostics;

namespace HPSO
{
    /// <summary>
    /// Per-particle state lives in parallel arrays indexed by particle number 0..m_size-1; only the
    /// shared evaluation counter and the global best are guarded by m_Lock.
    /// </summary>
    public class LPSO
    {

      #region constructor
          /// <summary>
          /// Only stores the output directory, the worker and the input path; all swarm state is
          /// built later by RunSystem.
          /// </summary>
          public LPSO(string directoryName,string filename ,BackgroundWorker  bw)
          {
              DirectoryName = directoryName;
              backgroundWorker = bw;
              m_FileNameRead = filename;
          }



       #endregion
          #region ParticlRegion
          /// <summary>
          /// One generator shared by every particle, including those running inside Parallel.For.
          /// </summary>
          private RandomSource R = new MathNet.Numerics.Random.MersenneTwister();
          private BackgroundWorker backgroundWorker;


          /// <summary>
          /// Inertia and the two attraction weights used by calculateVelocity; all are filled from
          /// configuration in BuildSwarmVariables.
          /// </summary>
          private float?m_Inertia = null  ;
          private float?m_Cof1 = null  ;
          private float?m_Cof2 = null  ;
          private float?m_Cof3 = null  ;
          private float? m_MaxVelocity = null ;
          private float? m_MinVelocity = null ;

          /// <summary>
          /// Running count of cost evaluations across all particles; incremented under m_Lock and
          /// recorded with each new global best.
          /// </summary>
          private int? functionCounter = null;

          private List<int> System_functionCounter;
          /// <summary>
          /// For each particle: its best permutation, its current permutation, its velocity matrix,
          /// its latest cost and its best cost.
          /// </summary>
          int[][] all_best = null;
          int[][] all_swarm = null;
          int[] all_particalParentIndex = null;
          Matrix[] all_velocity = null;
          long[] all_fitness = null;
          long[] all_bestfitness = null;
          int? m_size = null ;

          string DirectoryName;



          #endregion
          #region swarms Region
          private int? m_ParticleSize = null;
          /// <summary>
          /// Lowest cost found by any particle; compared and updated only inside m_Lock.
          /// </summary>
          private long? m_bestSystemFitness = null ;
          List<long> bestSystemfittness; 
          List<int> iterationNumber; 

          /// <summary>
          /// Together with bestSystemfittness, iterationNumber and System_functionCounter this
          /// forms one row per global improvement, so all four lists always have the same length.
          /// </summary>
          List<int[]> System_myBestResult;
          int[] systemBestResult;
          #endregion
          #region ReadFile
          private string m_FileNameRead;
          private string[] m_Lines;
          private int m_VariablesNumber;
          /// <summary>
          /// Square cost matrices of size m_VariablesNumber, row-major as read from the file.
          /// </summary>
          private long[][] m_B;
          private long[][] m_A;
          private Matrix m_MatrixB;
          private Matrix m_MatrixA;
          #endregion
          #region buildingSwarm
          /// <summary>
          /// The order is required: GetSize needs the tokens from ReadFile, and GetArrays needs the
          /// size from GetSize.
          /// </summary>
          public void Translate()
          {
              ReadFile(); GetSize(); GetArrays();
          }
          private void ReadFile()
          {
              FileStream fs = new FileStream(m_FileNameRead, FileMode.Open, FileAccess.Read);
              StreamReader bre = new StreamReader(fs);
              string Innertext = bre.ReadToEnd();
              // Splitting on every whitespace kind and dropping empty entries turns the file into
              // a flat token list, so line layout does not matter.
              m_Lines = Innertext.Split(new char[] { '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
              bre.Close(); fs.Close();
          }
          private void GetSize()
          {
              m_VariablesNumber = int.Parse(m_Lines[0]);
          }
          /// <summary>
          /// Tokens after the size fill A and then B, row by row; e.g. "2 0 1 1 0 0 5 5 0" gives A
          /// = [[0,1],[1,0]] and B = [[0,5],[5,0]]. The file must hold at least 1 + 2·n² tokens.
          /// </summary>
          private void GetArrays()
          {
              int shift = 1;
              m_B = new long[m_VariablesNumber][];
              m_A = new long[m_VariablesNumber][];

              m_MatrixA = new DenseMatrix(m_VariablesNumber);
              m_MatrixB = new DenseMatrix(m_VariablesNumber);

              for (int i = 0; i < m_VariablesNumber; i++)
              {
                  m_A[i] = new long[m_VariablesNumber];
                  for (int j = 0; j < m_VariablesNumber; j++)
                  {
                      m_A[i][j] = long.Parse(m_Lines[shift]);
                      shift++;
                  }
              }
              for (int i = 0; i < m_VariablesNumber; i++)
              {
                  m_B[i] = new long[m_VariablesNumber];
                  for (int j = 0; j < m_VariablesNumber; j++)
                  {
                      m_B[i][j] = long.Parse(m_Lines[shift]);
                      shift++;
                  }
              }
          }
          #endregion
          #region Run
          #region PSO TSP Initial

          private int iteration = 0;
          private bool? isIncrease = null;

          /// <summary>
          /// Builds the permutation matrix with row i holding a 1 at column result[i]; e.g. {2,0,1}
          /// sets (0,2), (1,0) and (2,1), and every other cell stays 0.
          /// </summary>
          public Matrix ConverttoMatrix(int[] result)
          {
              Matrix X = DenseMatrix.Create(m_VariablesNumber, m_VariablesNumber,0);
              for (int i = 0; i < m_VariablesNumber;i++ )
              {
                  X[i, result[i]] = 1;
              }
              return X;
          }

          /// <summary>
          /// Shuffles the identity permutation by swapping each position i-1 with a random position
          /// in [i-1, n); e.g. for n=3, swapping 0 with 2 gives {2,1,0}. The result is always a
          /// permutation of 0..n-1.
          /// </summary>
          public int[] GenerateRandomSolution()
          {
              int[] result = new int[m_VariablesNumber];
              for (int i = 0; i < m_VariablesNumber; i++)
                  result[i] = i;
              for (int i = 1; i < m_VariablesNumber; i++)
              {
                  result=   swap(i - 1, R.Next(i - 1, m_VariablesNumber), result );
              }
              return result;
          }
          private int[] swap(int index, int index2, int[] result)
          {
              var temp = result[index];
              result[index] = result[index2];
              result[index2] = temp;
              return result;
          }

          /// <summary>
          /// Sums A[i][j]·B[result[i]][result[j]] in long; with the A and B above and result {1,0},
          /// the two nonzero terms are 1·5 + 1·5 = 10.
          /// </summary>
          public long Total_Evaluate_For_ThreadLocal(int[] result)
          {
              long value = 0;
              for (int i = 0; i < m_VariablesNumber; i++)
              {
                  for (int j = 0; j < m_VariablesNumber; j++)
                  {
                      value += m_A[i][j] * m_B[result[i]][result[j]];
                  }
              }
              return value;
          }


          #endregion
          #region PSO TSP Step
          /// <summary>
          /// Meant as a BackgroundWorker DoWork handler. It builds the swarm, runs a fixed 40000
          /// iterations with no early exit, writes the report and then clears the state.
          /// </summary>
          public void RunSystem(object sender,DoWorkEventArgs e)
          {
              iteration = 0;
              stop_watch.Start();
              buildSystem();
              while (iteration < 40000)
              {
                  run();
                  iteration++;
              }
              stop_watch.Stop();
              Runtime = stop_watch.Elapsed;
              reportProgree();
              Dispose();
          }
          private TimeSpan Runtime = new TimeSpan();
          private Stopwatch stop_watch = new Stopwatch();
          private readonly object m_Lock = new object();

          /// <summary>
          /// BuildSwarmVariables must come first to size the particle arrays, and Translate must
          /// come before intializeSwarms, which needs m_VariablesNumber and A/B to create and
          /// evaluate particles.
          /// </summary>
          private void buildSystem()
          {
              BuildSwarmVariables();
              Translate();
              intializeSwarms();


          }
          private void BuildSwarmVariables()
          {
              // Each missing or malformed setting makes Parse throw, which stops the run before
              // any particle is created.
              m_size = Int32.Parse(ConfigurationManager.AppSettings.Get("PSO"));
              m_Cof1 = float.Parse(ConfigurationManager.AppSettings.Get("cof1"));
              m_Cof2 = float.Parse(ConfigurationManager.AppSettings.Get("cof2"));
              m_Inertia = float.Parse(ConfigurationManager.AppSettings.Get("FirstInertia"));
              m_MaxVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMaxVelocity"));
              m_MinVelocity = int.Parse(ConfigurationManager.AppSettings.Get("FirstMinVelocity"));
              // True only when the setting is exactly the string "0".
              isIncrease = ConfigurationManager.AppSettings.Get("FirstIsIncrease") == "0";

              m_ParticleSize = m_size;
              all_best = new int[m_size.Value][];
              all_fitness = new long[m_size.Value];
              all_bestfitness = new long[m_size.Value];
              all_swarm = new int[m_size.Value][];
              all_velocity = new Matrix[m_size.Value];
              all_particalParentIndex = new int[m_size.Value];
              functionCounter = 0;
              System_functionCounter = new List<int>();
              System_myBestResult = new List<int[]> ();


          }
          private void intializeSwarms()
          {
              // Cauchy samples are heavy-tailed, so initial velocities can be large until the
              // first clip in calculateVelocity.
              IContinuousDistribution cauch = new Cauchy();
              // Baseline for the global best, above any cost, so the first evaluation records one.
              m_bestSystemFitness = long.MaxValue;
              iterationNumber = new List<int>();
              bestSystemfittness = new List<long>();

              for (int i = 0; i < m_size.Value; i++)
              {
                  int[] result = GenerateRandomSolution();
                  all_swarm[i] = result;
                  // Best and current position share one array here; the first evaluation always
                  // improves on long.MaxValue and replaces the best with a clone, which separates
                  // them.
                  all_best[i] = result;
                  // Starts each personal best at long.MaxValue so the first evaluation always
                  // counts as an improvement.
                  all_bestfitness[i] = long.MaxValue;
                  all_velocity[i] = DenseMatrix.CreateRandom(m_VariablesNumber, m_VariablesNumber, cauch);

                  calculateFittness(i);
              }
          }
          /// <summary>
          /// Counts the evaluation, scores the current permutation, records a new personal best and
          /// possibly a new global best, and finally stores the latest cost that neighbours read in
          /// returnlocalBest.
          /// </summary>
          private void calculateFittness(int particalIndex)
          {
              lock (m_Lock)
                  functionCounter = functionCounter + 1;
              long particalFittness = Total_Evaluate_For_ThreadLocal(all_swarm[particalIndex]);
              if (particalFittness < all_bestfitness[particalIndex])
              {
                  // Cloning matters because reCalculate rewrites all_swarm in place; each stored
                  // best, including those kept in the history lists, stays fixed because later
                  // improvements assign a new clone.
                  all_best[particalIndex] = (int[])all_swarm[particalIndex].Clone();
                  all_bestfitness[particalIndex] = particalFittness;
                  // Particles run in parallel, so the global best and its lists are updated
                  // under a lock.
                  lock (m_Lock)
                  {
                      if (particalFittness < m_bestSystemFitness)
                      {
                          m_bestSystemFitness = particalFittness;
                          bestSystemfittness.Add(particalFittness);
                          iterationNumber.Add(iteration);
                          System_functionCounter.Add(functionCounter.Value);
                          System_myBestResult.Add(all_best[particalIndex]);
                          systemBestResult = all_best[particalIndex];

                      }
                  }
              }
              all_fitness[particalIndex] = particalFittness;
          }

          public void run()
          {
              // Each particle's velocity update, resampling and evaluation run as one parallel
              // task, so a particle may read a neighbour's position or cost while that neighbour
              // is being updated.
              Parallel.For(0, m_ParticleSize.Value, (j) =>
              {
                  calculateVelocity(j);
                  reCalculate(j);
                  calculateFittness(j);
              });


          }

          /// <summary>
          /// Treats the particles as a ring and returns whichever of the two adjacent particles has
          /// the lower latest cost. E.g. with size 5, index 0 compares particles 1 and 4; if their
          /// costs are 100 and 80, particle 4 is returned.
          /// </summary>
          public int returnlocalBest(int index)
          {
              int localbest = -1;
              int next = -1;
              int previous = -1;
              if (index < m_size.Value - 1 && index > 0)
              {
                  next = index + 1;
                  previous = index - 1;

              }
              if (index == m_size.Value - 1)
              {
                  next = 0;
                  previous = index - 1;
              }
              if (index == 0)
              {
                  next = m_size.Value - 1;
                  previous = index + 1;

              }
              // Ties go to previous, because only a strictly greater previous cost selects next.
              if (all_fitness[previous] > all_fitness[next])
              {
                  localbest = next;

              }
              else
              {
                  localbest = previous;
              }
              return localbest;
          }

          /// <summary>
          /// Computes v = w·v + r1·c1·(X(best) − X(current)) + r2·c2·(X(neighbour) − X(current)) on
          /// permutation matrices, then clamps each cell to the configured range.
          /// </summary>
          private void calculateVelocity(int particalIndex)
          {
              float rand1 = (float)R.NextDouble();
              float rand2 = (float)R.NextDouble();
              int localbest = returnlocalBest(particalIndex);
              Matrix swarmVelocity = (Matrix)all_velocity[particalIndex].Multiply(m_Inertia.Value);
              Matrix toBest = (Matrix)ConverttoMatrix(all_best[particalIndex]).Subtract(ConverttoMatrix(all_swarm[particalIndex]));
              toBest = (Matrix)toBest.Multiply(rand1 * m_Cof1.Value);
              // Uses the neighbour's current permutation rather than its best one.
              Matrix toLocalBest = (Matrix)ConverttoMatrix(all_swarm[localbest]).Subtract(ConverttoMatrix(all_swarm[particalIndex]));
              toLocalBest = (Matrix)toLocalBest.Multiply(rand2 * m_Cof2.Value);
              swarmVelocity = (Matrix)swarmVelocity.Add(toBest);
              swarmVelocity = (Matrix)swarmVelocity.Add(toLocalBest);
              all_velocity[particalIndex] = clipVelocity(swarmVelocity);


          }

          /// <summary>
          /// Clamps cells in place to [m_MinVelocity, m_MaxVelocity] and returns the same matrix.
          /// </summary>
          private Matrix clipVelocity(Matrix currentVelocity)
          {
              for (int i = 0; i < currentVelocity.RowCount; i++)
              {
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
              }

              return currentVelocity;
          }

          /// <summary>
          /// Rebuilds the particle's permutation row by row in random order by roulette selection
          /// over sigmoid-squashed velocities. Each chosen column is removed from later rows, so
          /// the result is always a permutation.
          /// </summary>
          private void reCalculate(int particalIndex)
          {


              int[] randomResult = GenerateRandomSolution();
              float randProb;



              // Works on a copy so that blanking chosen columns does not change the stored
              // velocity.
              Matrix swarmVelocity = (Matrix)all_velocity[particalIndex].Clone();
              // float.MinValue marks a column as taken; the check on the next inner loop skips
              // those cells.
              Vector vect = DenseVector.Create(m_VariablesNumber, float.MinValue);



              for (int i = 0; i < m_VariablesNumber; i++)
              {
                  float probability = 0;
                  float totalProbability = 0;
                  ArrayList list = new ArrayList();
                  // Visiting rows in shuffled order avoids always giving the earliest rows the
                  // widest choice.
                  int indexRow = randomResult[i];
                  randProb =(float) R.NextDecimal();
                  
                  for (int j = 0; j < m_VariablesNumber; j++)
                  {
                      double p = 0;
                      if (swarmVelocity[indexRow, j] != float.MinValue)
                      {
                          p = swarmVelocity[indexRow, j];
                          // The sigmoid maps any velocity into (0,1). E.g. velocities 0 and 2 give
                          // 0.5 and 0.881, which normalize to 0.362 and 0.638 of a 1.381 total.
                          p = (1 / (1 + Math.Exp(-p)));
                          list.Add(new RouletteWheel(j, (float)p));
                      }
                  }
                  for (int s = 0; s < list.Count; s++)
                  {
                      totalProbability = totalProbability + ((RouletteWheel)list[s]).velocity;
                  }
                  for (int s = 0; s < list.Count; s++)
                  {
                      ((RouletteWheel)list[s]).probability = ((RouletteWheel)list[s]).velocity / totalProbability;
                  }
                  // Sorts the entries using the ordering defined by RouletteWheel, which is
                  // applied before the weights are added up.
                  list.Sort();
                  if (list.Count > 1)
                  {
                      for (int s = 0; s < list.Count; s++)
                      {
                          probability = probability + ((RouletteWheel)list[s]).probability;
                          // The first entry whose running sum reaches randProb wins. Rounding can
                          // leave the total just below randProb, so the last entry then wins.
                          if (probability >= randProb || s == list.Count - 1)
                          {
                              all_swarm[particalIndex][indexRow] = ((RouletteWheel)list[s]).index;
                              // Blanking the whole column stops any later row from picking the
                              // same position.
                              swarmVelocity.SetColumn(((RouletteWheel)list[s]).index, vect);
                              break;
                          }
                      }
                  }
                  else
                  {
                      // Only one column is left, so it is taken directly, and the break then ends
                      // the row loop.
                      all_swarm[particalIndex][indexRow] = ((RouletteWheel)list[0]).index;
                      swarmVelocity.SetColumn(((RouletteWheel)list[0]).index, vect);
                      break;
                  }
              }
          }
          #endregion


          /// <summary>
          /// Writes the swarm size, the best permutation and the iteration/cost history to a path
          /// built from configuration, the iteration argument and the input file's name after the
          /// last backslash.
          /// </summary>
          private void report(int iterationMax)
          {
              string[] tokens = m_FileNameRead.Split('\\');
              string path = ConfigurationManager.AppSettings.Get("Directory") + ConfigurationManager.AppSettings.Get("FileProducedName");
              path += iterationMax.ToString() + tokens[tokens.Length - 1];
              StreamWriter fs = new StreamWriter(path);
               
              fs.WriteLine(String.Format("Swarm Size {0}", m_ParticleSize));

              fs.WriteLine("BestResultResult");
              for (int i = 0; i < m_VariablesNumber; i++)
                  fs.Write(systemBestResult[i]);

              for (int i = 0; i < iterationNumber.Count; i++)
                  fs.WriteLine(iterationNumber[i] + "\t" + bestSystemfittness[i]);

              fs.Close();
          }
          /// <summary>
          /// Writes results to DirectoryName/LPSO, creating both folders as needed, under a
          /// GUID-prefixed copy of the input file name so that repeated runs do not overwrite each
          /// other.
          /// </summary>
          private void reportProgree()
          {
              DirectoryInfo dir = new DirectoryInfo(DirectoryName);
              if (!dir.Exists)
                  dir.Create();
              string type = "LPSO";
              var directories = dir.GetDirectories();

              bool found = false;
              for (int i = 0; i < directories.Length; i++)
              {
                  if (directories[i].Name == type)
                  {
                      found = true;
                  }
              }
              if (!found)
              {
                  dir = dir.CreateSubdirectory(type);
              }
              else
              {
                  dir = new DirectoryInfo(Path.Combine(DirectoryName, type));
              }
              // Splitting on both slash kinds takes the input file's bare name on either path
              // style.
              string[] tokens = m_FileNameRead.Split('\\', '/');
              string fileName = "";
              fileName += Guid.NewGuid();
              fileName += tokens[tokens.Length - 1];
              using StreamWriter fs = new StreamWriter(Path.Combine(dir.FullName, fileName));

              fs.WriteLine(String.Format("Swarm Size {0}", m_size));

              fs.WriteLine("BestResultResult");
              for (int i = 0; i < m_VariablesNumber; i++)
                  fs.Write(systemBestResult[i]);
              long sumOfFuntions = 0;

              fs.WriteLine();
              fs.WriteLine("Summary");
              for (int i = 0; i < iterationNumber.Count; i++)
              {
                  // The cast makes the product use long arithmetic; e.g. 1200 evaluations at
                  // iteration 30 gives 36000 without risk of int overflow.
                  sumOfFuntions = (long)System_functionCounter[i] * iterationNumber[i];
                  fs.WriteLine(iterationNumber[i] + "\t" + bestSystemfittness[i] + "\t" + System_functionCounter[i] + "\t" + sumOfFuntions);
                  fs.WriteLine("Result");
                  for (int j = 0; j < m_VariablesNumber; j++)
                  {
                      fs.Write(System_myBestResult[i][j]);
                      fs.Write(",");
                         
                  }
                  fs.WriteLine();
              }
              // Dividing milliseconds by 10 gives hundredths of a second, so 456 ms prints as 45.
              fs.Write(String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                Runtime.Hours, Runtime.Minutes, Runtime.Seconds,
                Runtime.Milliseconds / 10));
              fs.Write("\t" + Runtime.TotalMilliseconds);
              fs.WriteLine();

              fs.Close();
          }
          #endregion
          /// <summary>
          /// Drops the swarm arrays, history lists and settings so their memory can be reclaimed
          /// after a run; buildSystem reassigns all of them on the next RunSystem.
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
              isIncrease = null;
              m_bestSystemFitness = null;
              bestSystemfittness = null;
              iterationNumber = null;
              m_ParticleSize = null;
              // A collection, a wait for finalizers and a second collection also reclaim objects
              // that were released only by finalizers.
              GC.Collect();
              GC.WaitForPendingFinalizers();
              GC.Collect();
          }

      }
}
