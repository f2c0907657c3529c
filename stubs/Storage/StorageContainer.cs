// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Storage.StorageContainer (MonoGame has no Storage
// namespace): the title's install folder is the folder of the executable.
namespace Microsoft.Xna.Framework.Storage
{
    public class StorageContainer
    {
        public static string TitleLocation
        {
            get { return System.AppContext.BaseDirectory; }
        }
    }
}
