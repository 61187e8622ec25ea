/*
 * Tracks a robot pose on a wall map with a particle filter. Each Update moves every particle
 * through the odometry motion model and adds uniform noise. It then weights each particle by
 * comparing lidar ranges with rays cast into both the Map and the OccupancyGrid, records the
 * best-weighted pose, and resamples in proportion to weight. The filter works on particlesInternal
 * and, under a mutex, copies it into the public particles array that GetParticles hands out. Init
 * runs before any array is created because it can change nrOfParticles, and no update runs until
 * the map reports itself initialized.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using System.Reflection;
using os = System.Diagnostics;
using DravaLix.PkgSensor;
using System.Threading;

namespace Navigation
{
    public class LocalizationMonteCarlo
    {
        public static readonly log4net.ILog log
            = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const double deg2rad = Math.PI / 180.0;

        /// <summary>
        /// Default particle count. Init may overwrite it from the platform file, and every
        /// per-particle array is sized from it afterwards.
        /// </summary>
        public int nrOfParticles = 300;
        private Map map;                  // the map
        private OccupancyGrid grid;       // the occupancy grid map
        /// <summary>
        /// Lidar mount offset in the vehicle frame, read by Init from the Lidar element.
        /// CalculateWeight rotates it by each particle's heading.
        /// </summary>
        public DataTypes.Vector3 offsetTransSensor = new DataTypes.Vector3(0.0f, 0.0f, 0.0f);
        private MotionModelVelocity motionModel;
        public DataTypes.Pose[] particles;
        private DataTypes.Pose[] particlesInternal;
        /// <summary>
        /// Guards the copies between particlesInternal and particles. The name is a fresh GUID, so
        /// the mutex is not shared with another instance.
        /// </summary>
        private readonly Mutex m_Mutex = new Mutex(false, Guid.NewGuid().ToString());
        /// <summary>
        /// Running sum of m_Weights built in Update: entry n holds the sum of weights 0..n, and
        /// DrawParticle bisects it.
        /// </summary>
        private readonly double[] m_AggregatedWeights;
        private readonly double[] m_Weights;
        private double weightsSum;
        /// <summary>
        /// Best weight and its pose within the current Update, set by CalculateWeight.
        /// poseMaxWeight is that weight times 100, and m_MaxWeightsList holds its per-ray weights.
        /// </summary>
        private double weightMax;
        private DataTypes.Pose poseMax = new DataTypes.Pose();
        public double poseMaxWeight;
        public readonly double[] m_MaxWeightsList;
        /// <summary>
        /// Mean particle weight of the last Update, expressed as a percentage.
        /// </summary>
        public double qualitySlow;
        public double qualityFast;
        public DataTypes.Pose m_PosLocalizer = new DataTypes.Pose();
        private readonly BeamModel myBeamModel = new BeamModel();
        /// <summary>
        /// Only the first nrOfRays measurements are scored per particle. This value also sizes
        /// m_MaxWeightsList.
        /// </summary>
        public int nrOfRays = 10;
        /// <summary>
        /// Expected ranges outside [m_MinDistance, m_MaxDistance] metres make a ray count as
        /// uninformative.
        /// </summary>
        public double m_MinDistance = 0.4;
        public double m_MaxDistance = 10.0;
        private DataTypes.Pose userPose = new DataTypes.Pose();  // the target position from the user, set if user change vehicle location
        /// <summary>
        /// Set by SetPosition and consumed by the next Update, which then places every particle on
        /// userPose.
        /// </summary>
        private bool flagUpdateToUserPos;

        public LocalizationMonteCarlo(Map m, OccupancyGrid g, string iniFile)
        {
            // Runs first so that the XML value of nrOfParticles sizes the arrays below.
            Init(iniFile);

            map = m;
            grid = g;
            particles = new DataTypes.Pose[nrOfParticles];
            particlesInternal = new DataTypes.Pose[nrOfParticles];
            // With no map loaded, both arrays stay filled with nulls until InitializeParticles is
            // called later.
            if (map.m_bInitialized)
                InitializeParticles();

            m_Mutex.WaitOne();
            // Publishes the starting set so GetParticles has data before the first Update.
            particles.CopyTo(particlesInternal, 0);
            m_Mutex.ReleaseMutex();
            motionModel = new MotionModelVelocity();
            m_AggregatedWeights = new double[nrOfParticles];
            m_Weights = new double[nrOfParticles];
            m_MaxWeightsList = new double[nrOfRays];
        }

        /// <summary>
        /// Reads the platform file MobilePlatforms\&lt;path&gt;\&lt;path&gt;.xml under the data
        /// directory, the file NavigationMaster reads; a bad attribute is logged and the default kept.
        /// </summary>
        public void Init(string path)
        {
            string fn = System.IO.Path.Combine(System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "MobilePlatforms"), path);
            fn = System.IO.Path.ChangeExtension(System.IO.Path.Combine(fn, System.IO.Path.GetFileNameWithoutExtension(path)), ".xml");
            using(XmlTextReader textReader = new XmlTextReader(fn))
            {
                textReader.MoveToContent();
                while(textReader.Read())
                {
                    try
                    {
                        switch(textReader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.
                                if(textReader.Name == "Localization")
                                {
                                    try
                                    {
                                        nrOfParticles = Int32.Parse(textReader.GetAttribute("NrOfParticles"));
                                    }
                                    catch(Exception ex)
                                    {
                                        log.ErrorFormat("ERROR: cannot initialize Localization:NrOfParticles correctly: {0}", ex.Message);
                                    }
                                }
                                if(textReader.Name == "Lidar")
                                {
                                    offsetTransSensor.x = float.Parse(textReader.GetAttribute("X"), System.Globalization.CultureInfo.InvariantCulture);
                                    offsetTransSensor.y = float.Parse(textReader.GetAttribute("Y"), System.Globalization.CultureInfo.InvariantCulture);
                                    offsetTransSensor.z = float.Parse(textReader.GetAttribute("Z"), System.Globalization.CultureInfo.InvariantCulture);
                                }

                                break;
                            default:
                                break;
                        }
                    }
                    catch(Exception ex)
                    {
                        log.Error("Localization: error parsing " + textReader.Name + ": " + ex.Message);
                    }
                }
                textReader.Close();
            }
            log.Info(" "); // do not remove, if you remove it the log directory and log file is not generated
        }

        /// <summary>
        /// Only records the pose. The next Update that gets past the map check puts every particle
        /// on it after resampling.
        /// </summary>
        public void SetPosition(DataTypes.Pose p)
        {
            userPose = new DataTypes.Pose(p);
            flagUpdateToUserPos = true;
        }

        public void Update(ControlPosition cmd, LidarPoint[] measurements)
        {
            // Nothing moves or resamples until a map has been loaded.
            if(!map.m_bInitialized)
                return;

            // calculating new particle locations, calculation weights
            weightsSum = 0.0;
            weightMax = 0.0;
            // This is only a starting value: CalculateWeight replaces it at the first particle,
            // because every weight is at least 0.000001 and weightMax starts at 0.
            poseMax = new DataTypes.Pose(particlesInternal[0]);
            weightMax = 0.0;
            for(int n = 0; n < nrOfParticles; n++)
            {
                DataTypes.Pose partTmp = motionModel.sample_motion_model_odometry(cmd, particlesInternal[n]);

                // adding noise to the particle motion
                double maxTransNoise = 0.2;
                double maxHeadingNoise = 20.0 * deg2rad;

                // Uniform noise: 0.2 times [0,1) minus 0.1 gives an offset in [-0.1, 0.1) m per
                // axis, and the heading gets [-10°, 10°).
                partTmp.x += maxTransNoise * Sampler.Random.NextDouble() - maxTransNoise / 2.0;  // unclear because of matrix viewport y down!
                partTmp.y += maxTransNoise * Sampler.Random.NextDouble() - maxTransNoise / 2.0;
                partTmp.HeadingRad += maxHeadingNoise * Sampler.Random.NextDouble() - maxHeadingNoise / 2.0;

                double calculatedWeight = CalculateWeight(partTmp, measurements);
                weightsSum += calculatedWeight;
                m_Weights[n] = calculatedWeight;
                // Cumulative sum. For example, weights 0.2, 0.5 and 0.3 give 0.2, 0.7 and 1.0.
                m_AggregatedWeights[n] = weightsSum;
                particlesInternal[n] = partTmp;
            }
            // Runs before DrawParticles replaces particlesInternal, so it still sees the moved
            // particles lined up with m_Weights.
            GenerateParticlesCOG();

            // calculate quality and nr of samples for resampling
            qualityFast = 100.0 * weightsSum / nrOfParticles;
            int nrOfSamples = nrOfParticles;

            // classical drawing with random numbers
            DrawParticles(nrOfSamples, weightsSum);

            // Applied after resampling so the user pose replaces the drawn set entirely. Each
            // particle gets its own Pose object.
            if(flagUpdateToUserPos)
            {
                for(int n = 0; n < nrOfParticles; n++)
                    particlesInternal[n] = new DataTypes.Pose(userPose);
                flagUpdateToUserPos = false;
            }

            // Publishes the new set for GetParticles.
            m_Mutex.WaitOne();
            particlesInternal.CopyTo(particles, 0);
            m_Mutex.ReleaseMutex();
        }

        public override string ToString()
        {
            return "---------------- AMCS status: Quality: " + qualityFast.ToString("0.0") + "% WeightMax: " + weightMax.ToString("0.0") + " -----------------------------";
        }

        public string ToStringBestFit()
        {
            // Shows the per-ray weights of the best particle. Slots past the number of scored rays
            // stay 0.
            string s = "Best Fit: " + poseMaxWeight.ToString("0.0") + " RayWeights: ";
            for(int i = 0; i < nrOfRays; i++)
                s = s + m_MaxWeightsList[i].ToString("0.0000") + " ";
            return s;
        }

        /// <summary>
        /// Sums x, y and heading weighted by m_Weights, wrapping each heading into (-π, π] before
        /// it is added, then divides by weightsSum.
        /// </summary>
        private void GenerateParticlesCOG()
        {
            double meanX = 0.0;
            double meanY = 0.0;
            double meanTheta = 0.0;

            for(int n = 0; n < nrOfParticles; n++)
            {
                meanX += particlesInternal[n].x * m_Weights[n];
                meanY += particlesInternal[n].y * m_Weights[n];
                double theta = particlesInternal[n].HeadingRad;
                if(theta > Math.PI) theta -= 2.0 * Math.PI;
                if(theta > Math.PI) theta -= 2.0 * Math.PI;
                if(theta <= -Math.PI) theta += 2.0 * Math.PI;
                if(theta <= -Math.PI) theta += 2.0 * Math.PI;
                meanTheta += theta * m_Weights[n];
            }
            // Each weight is at least 0.000001, so weightsSum is positive whenever there is at
            // least one particle.
            meanX /= weightsSum;
            meanY /= weightsSum;
            meanTheta /= weightsSum;

            m_PosLocalizer.x = meanX;
            m_PosLocalizer.y = meanY;
            m_PosLocalizer.HeadingRad = meanTheta;

            // m_PosLocalizer finally takes a copy of the best-weighted pose found during this
            // Update.
            m_PosLocalizer = new DataTypes.Pose(poseMax);
        }

        /// <summary>
        /// Reallocates the caller's array when its length differs, hence the ref. The copy runs
        /// under the mutex, so it never interleaves with Update's publish step.
        /// </summary>
        public void GetParticles(ref DataTypes.Pose[] p)
        {
            m_Mutex.WaitOne();
            try
            {
                if(p.Length != particles.Length)
                    p = new DataTypes.Pose[particles.Length];
                particles.CopyTo(p, 0);
            }
            finally
            {
                m_Mutex.ReleaseMutex();
            }
        }

        private double CalculateWeight(DataTypes.Pose pose, LidarPoint[] measurements)
        {
            // transform the sensing distance in robot coordinate system
            DataTypes.Vector3 offsetTrans = new DataTypes.Vector3(offsetTransSensor);  // the position of the sensor in the vehicle coordinate system
            // Turns the mount offset into the map frame so each ray starts at the lidar rather
            // than at the vehicle centre.
            offsetTrans.RotateZRad(pose.HeadingRad);
            
            int countInvalid = 0;
            double weight = 0.0;
            double[] weights = new double[nrOfRays];
            // Guards against a scan shorter than nrOfRays. Longer scans are cut to their first
            // nrOfRays points.
            int rayCount = Math.Min(nrOfRays, measurements.Length);
            for (int angle = 0; angle < rayCount; angle++)
            {
                double ray = pose.HeadingRad + measurements[angle].angle;

                double s_map = map.GetClosestWallDistance(pose.Position + offsetTrans, ray);
                double s_grid = grid.GetClosestWallDistance(pose.Position + offsetTrans, ray);

                // The expected range is the nearer wall of the static map and the occupancy grid.
                double s = Math.Min(s_map, s_grid);

                bool checkMeasurementRange = true;
                if(s > m_MaxDistance || s < m_MinDistance)
                    checkMeasurementRange = false;

                if (measurements[angle].valid & checkMeasurementRange)
                {
                    weights[angle] = myBeamModel.GetProbability(s, measurements[angle].distance);
                }
                else
                {
                    // Invalid readings, or expected ranges outside the distance limits, get a
                    // fixed 0.25 instead of a beam-model probability.
                    weights[angle] = 0.25;
                    countInvalid++;
                }

                // Cubing spreads the weights apart: a ray at 0.8 adds 0.512, while one at 0.25
                // adds only 0.015625.
                weight += weights[angle] * weights[angle] * weights[angle];  // amplify and exaggerate the result
            }

            // With zero measurements rayCount is 0 and the weight stays 0, then takes the floor below.
            if (rayCount > 0)
                weight /= rayCount;

            // remove wrong particles
            if(weight < 0.000001)
                weight = 0.000001;

            // we need this for best fit calc of particles
            if(weight > weightMax)
            {
                weightMax = weight;
                poseMax = new DataTypes.Pose(pose);
                poseMaxWeight = 100.0 * weight;
                // Copies the whole array, including zero slots for rays beyond the scored count.
                weights.CopyTo(m_MaxWeightsList, 0);
            }

            return weight;
        }

        // Draws a new sample distribution based on the current one.
        private void DrawParticles(int cnt, double sumOfWeights)
        {
            // A fresh array lets the draws read the old particlesInternal while it fills. The same
            // drawn Pose object can appear in several slots.
            DataTypes.Pose[] newParticles = new DataTypes.Pose[nrOfParticles];
            for(int m = 0; m < cnt; ++m)
            {
                // draw a random number from [0, sumOfWeight)
                double random = Sampler.Random.NextDouble() * sumOfWeights;
                // The random value lies in [0, sumOfWeights), which matches the range of the
                // cumulative array.
                int drawn = DrawParticle(random);
                newParticles[m] = particlesInternal[drawn];
            }
            particlesInternal = newParticles;
        }

        // Draws a particle i with probability proportional to m_Weights[i].
        // The drawn particle is the first i such that
        // m_AggregatedWeights[0] + m_AggregatedWeights[1] + ... + m_AggregatedWeights[i] >= probability
        private int DrawParticle(double random)
        {
            // Binary search for the interval [agg[i-1], agg[i]) that contains random, with agg[-1]
            // taken as 0. Example: agg 0.2, 0.7, 1.0 and random 0.65 give middle 1 with bounds 0.2
            // and 0.7, so 1 is returned. A particle with a larger weight has a wider interval.
            int left = 0;
            int right = nrOfParticles - 1;
            while(left <= right)
            {
                int middle = (left + right) / 2;
                double leftValue = middle - 1 < 0 ? 0.0 : m_AggregatedWeights[middle - 1];
                double middleValue = m_AggregatedWeights[middle];
                if(random < leftValue)
                {
                    right = middle - 1;
                }
                else if(random >= middleValue)
                {
                    left = middle + 1;
                }
                else if(random >= leftValue && random < middleValue)
                {
                    return middle;
                }
            }
            // Reached only when random is not below the last cumulative sum.
            throw new Exception("Program error");
        }

        public void InitializeParticles()
        {
            // Spreads particles uniformly over the map interior. It needs loaded map bounds,
            // because CreateRandomPose samples inside them.
            for(int i = 0; i < nrOfParticles; i++)
            {
                particles[i] = CreateRandomPose();
                particlesInternal[i] = new DataTypes.Pose(particles[i]);
            }
        }

        /// <summary>
        /// Collapses the filter onto one pose immediately, writing both arrays without the mutex.
        /// </summary>
        public void InitializeParticlesOnRobotPosition(DataTypes.Pose p)
        {
            for(int i = 0; i < nrOfParticles; i++)
            {
                particles[i] = new DataTypes.Pose(p);
                particlesInternal[i] = new DataTypes.Pose(p);
            }
        }

        private DataTypes.Pose CreateRandomPose()
        {
            // Uniform heading in [-π, π).
            var orientation = Sampler.Random.NextDouble() * 2 * Math.PI - Math.PI;
            double x;
            double y;
            do
            {
                // Rejection sampling: draws points in the bounding box until CheckInside accepts
                // one.
                x = map.min.x + Sampler.Random.NextDouble() * (map.max.x - map.min.x);
                y = map.min.y + Sampler.Random.NextDouble() * (map.max.y - map.min.y);
            }
            while(!map.CheckInside(new DataTypes.Vector3(x, y, 0.0)));

            return new DataTypes.Pose(x, y, orientation);
        }
    }
}
