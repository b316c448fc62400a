namespace RalvaVik.DataAccess
{
    public class VproData
    {
        static MeData.HeciWrapper meDriver;

        /// <summary>
        /// The program's HeciWrapper on the local AMTHI interface, opened on first use.
        /// </summary>
        public static MeData.HeciWrapper MeDriver
        {
            get { return meDriver ?? (meDriver = new MeData.HeciWrapper()); }
        }
    }
}
