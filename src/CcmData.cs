using System;

namespace RalvaVik.DataAccess
{
    public class CcmData
    {
        /// <summary>
        /// True when the firmware's AllowedControlModes include 1, Client Control Mode; any
        /// exception from the connection or the query reaches the caller.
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
                // In AllowedControlModes, 1 is Client Control Mode and 2 Admin Control Mode.
                bool allowed = false;
                try
                {
                    System.Collections.IEnumerator e = LSAuserAndPasswdWsmanobj.NewReference(query).Get().GetProperty("AllowedControlModes").GetEnumerator();
                    while (e.MoveNext())
                    {
                        if (e.Current.ToString() == "1") allowed = true;
                    }
                }
                finally
                {
                    LSAuserAndPasswdWsmanobj.Close();
                }

                return allowed;
            }
        }
    }
}
