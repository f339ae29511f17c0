using System;
using System.IO;

namespace GDVideoPlayerCommon
{
    public class ConnectionManager
    {
        /// <summary>
        /// The Recordings folder inside the gdPlayer folder of the user's Documents folder,
        /// created on first use.
        /// </summary>
        public static string GetRecordingsPath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "gdPlayer", "Recordings");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
