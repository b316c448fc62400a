using System;

namespace RalvaVik.DataAccess
{
    public class CcmData
    {
        /// <summary>
        /// Always returns null, so callers must treat the result as unknown; the connection and
        /// query run only for their side effects and any exception they throw.
        /// </summary>
        public static bool? IsCcmAllowed
        {
            get
            {
                String LSAUser = VproData.MeDriver.LocalSystemAccount[0];
                String LSAPasswd = VproData.MeDriver.LocalSystemAccount[1];
                Intel.Management.Wsman.IWsmanConnection LSAuserAndPasswdWsmanobj = new Intel.Management.Wsman.WsmanConnection
                {
                    Address = "http://127.0.0.1:16992/wsman",
                    AuthenticationScheme = "Digest",
                    Username = LSAUser,
                    Password = LSAPasswd
                };

                string query = "SELECT * FROM IPS_HostBasedSetupService WHERE Name='Intel(r) AMT Host Based Setup Service'";
                // Each allowed mode is read and discarded.
                System.Collections.IEnumerator e = LSAuserAndPasswdWsmanobj.NewReference(query).Get().GetProperty("AllowedControlModes").GetEnumerator();
                while (e.MoveNext())
                {
                    Object valCheck = e.Current;
                }

                // Close runs only when nothing above throws.
                LSAuserAndPasswdWsmanobj.Close();

                return null;
            }
        }
    }
}
