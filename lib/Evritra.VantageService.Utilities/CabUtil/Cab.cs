using System;
using GarneVel.SetupUtility.Helpers;

namespace Evritra.VantageService.Utilities.CabUtil
{
    /// <summary>
    /// A cabinet file to unpack (through the system's cab extractor).
    /// </summary>
    public sealed class Cab : IDisposable
    {
        private readonly string _path;

        public Cab(string path)
        {
            _path = path;
        }

        public bool UnPack(string destination)
        {
            return UnZipHelper.ExtractCabPackage(_path, destination);
        }

        public void Dispose()
        {
        }
    }
}
