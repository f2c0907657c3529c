// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Storage.StorageContainer (MonoGame has no Storage
// namespace): a container is a folder on a StorageDevice, and the title's install folder is the
// folder of the executable.
namespace Microsoft.Xna.Framework.Storage
{
    public class StorageContainer
    {
        internal StorageContainer(string path)
        {
            Path = path;
        }

        public static string TitleLocation
        {
            get { return System.AppContext.BaseDirectory; }
        }

        /// <summary>
        /// The container's folder.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Files are written straight to the folder; there is nothing to close.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
