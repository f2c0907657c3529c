// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Storage.StorageDevice (MonoGame has no Storage
// namespace): a folder on this machine (Guide.BeginShowStorageDeviceSelector picks the local
// application data folder, which follows XDG_DATA_HOME). It is connected while the folder is there;
// a container is a folder in it.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private string mPath;

        internal StorageDevice(string path)
        {
            mPath = path;
        }

        public bool IsConnected
        {
            get { return Directory.Exists(mPath); }
        }

        public StorageContainer OpenContainer(string titleName)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("The storage device is not connected.");
            }
            return new StorageContainer(Directory.CreateDirectory(Path.Combine(mPath, titleName)).FullName);
        }
    }
}
