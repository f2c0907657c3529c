/*
 * Holds one instance of each game data table, loaded from XML files under Content. Each table is
 * constructed and read in turn by Init. Init must run before any getter, because until then every
 * getter returns null.
 */
using Microsoft.Xna.Framework.Content;


    public static class CDatabaseManager
    {
        private static CTrackDatabase mTracks;
        private static CCarDatabase mCars;
        private static CCameraDatabase mCameras;
        private static CDriverDatabase mDrivers;
        private static CPlantDatabase mPlants;
        private static CCategoryDatabase mCategories;
        private static CColorDatabase mColors;
        private static CParticleEmitterDatabase mParticles;
        private static CCrowdDatabase mCrowd;

        /// <summary>
        /// Each table is read at once after it is constructed, so a table is fully loaded before
        /// the next one starts. Only the car table is given the ContentManager. Paths are relative
        /// and use backslashes.
        /// </summary>
        public static void Init(ContentManager content)
        {
            mTracks = new CTrackDatabase("Content\\tracks\\tracks.xml");
            mTracks.Read();

            mCars = new CCarDatabase("Content\\cars\\cars.xml", content);
            mCars.Read();

            mCameras = new CCameraDatabase("Content\\cameras.xml");
            mCameras.Read();

            mDrivers = new CDriverDatabase("Content\\drivers.xml");
            mDrivers.Read();

            mPlants = new CPlantDatabase("Content\\plants\\plants.xml");
            mPlants.Read();

            mCategories = new CCategoryDatabase("Content\\categories.xml");
            mCategories.Read();

            mColors = new CColorDatabase("Content\\colors.xml");
            mColors.Read();

            mParticles = new CParticleEmitterDatabase("Content\\particles.xml");
            mParticles.Read();

            mCrowd = new CCrowdDatabase("Content\\crowd.xml");
            mCrowd.Read();
        }

        /// <summary>
        /// The getters hand out the shared instances without copying them, so all callers see the
        /// same loaded data.
        /// </summary>
        public static CTrackDatabase GetTrackDB()
        {
            return mTracks;
        }

        public static CCarDatabase GetCarDB()
        {
            return mCars;
        }

        public static CCameraDatabase GetCameraDB()
        {
            return mCameras;
        }

        public static CDriverDatabase GetDriverDB()
        {
            return mDrivers;
        }

        public static CPlantDatabase GetPlantDB()
        {
            return mPlants;
        }

        public static CCategoryDatabase GetCategoryDB()
        {
            return mCategories;
        }

        public static CColorDatabase GetColorDB()
        {
            return mColors;
        }

        public static CParticleEmitterDatabase GetParticleEmitterDB()
        {
            return mParticles;
        }

        public static CCrowdDatabase GetCrowdDB()
        {
            return mCrowd;
        }
    }
