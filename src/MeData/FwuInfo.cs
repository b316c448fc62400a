namespace RalvaVik.DataAccess.MeData
{
    public class FwuInfo
    {
        readonly HeciWrapper heci;

        public FwuInfo(HeciWrapper heci)
        {
            this.heci = heci;
        }
    }
}
