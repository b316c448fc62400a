namespace RalvaVik.DataAccess.MeData
{
    public class AmthiClientConnection
    {
        readonly HeciWrapper heci;

        public AmthiClientConnection(HeciWrapper heci)
        {
            this.heci = heci;
        }
    }
}
