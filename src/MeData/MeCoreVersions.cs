using System.Collections;

namespace RalvaVik.DataAccess.MeData
{
    public class MeCoreVersions
    {
        /// <summary>
        /// Maps each entry's description ("AMT", "Flash", ...) to its version string.
        /// </summary>
        public Hashtable Versions = new Hashtable();
    }
}
