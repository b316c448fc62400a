using System;
using System.Text;

namespace RalvaVik.DataAccess.MeData
{
    /// <summary>
    /// Speaks AMTHI through the wrapper's ExecuteCommand, so it works over the local driver and over
    /// the bridge alike.
    /// </summary>
    public class HeciMeInfo
    {
        const uint CODE_VERSIONS = 0x0400001A;
        const uint PROVISIONING_MODE = 0x04000008;
        const uint GET_LOCAL_SYSTEM_ACCOUNT = 0x04000067;
        const uint ReceiveBufLng = 4096;

        readonly HeciWrapper heci;

        public HeciMeInfo(HeciWrapper heci)
        {
            this.heci = heci;
        }

        /// <summary>
        /// Returns the versions from CODE_VERSIONS, or null when no reply or a non-success status
        /// comes back.
        /// </summary>
        public MeCoreVersions GetVersions()
        {
            byte[] data = Execute(CODE_VERSIONS, new byte[0]);
            if (data == null) return null;

            // A 65-byte BIOS version and a count come first, then each entry holds a length and
            // 20 bytes of description, then a length and 20 bytes of version.
            MeCoreVersions versions = new MeCoreVersions();
            uint count = BitConverter.ToUInt32(data, 65);
            for (int i = 0, at = 69; i < count; i++, at += 44)
            {
                versions.Versions[Text(data, at + 2, BitConverter.ToUInt16(data, at))] = Text(data, at + 24, BitConverter.ToUInt16(data, at + 22));
            }
            return versions;
        }

        /// <summary>
        /// Returns the mode from PROVISIONING_MODE, or null when no reply or a non-success status
        /// comes back, as on a machine without AMT.
        /// </summary>
        public uint? GetProvisioningMode()
        {
            byte[] data = Execute(PROVISIONING_MODE, new byte[0]);
            if (data == null) return null;
            return BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// Returns { user, password } from GET_LOCAL_SYSTEM_ACCOUNT, or null when no reply or a
        /// non-success status comes back.
        /// </summary>
        public string[] GetLocalSystemAccount()
        {
            byte[] data = Execute(GET_LOCAL_SYSTEM_ACCOUNT, new byte[40]);
            if (data == null) return null;
            return new string[] { Text(data, 0, 33), Text(data, 33, 33) };
        }

        static string Text(byte[] data, int offset, int length)
        {
            return Encoding.ASCII.GetString(data, offset, length).Split('\0')[0];
        }

        /// <summary>
        /// Sends the command with its data behind the 12-byte header and returns the data behind
        /// the reply's header and status, or null when no reply or a non-success status comes back.
        /// </summary>
        byte[] Execute(uint command, byte[] data)
        {
            byte[] request = new byte[12 + data.Length];
            request[0] = 1;
            request[1] = 1;
            BitConverter.GetBytes(command).CopyTo(request, 4);
            BitConverter.GetBytes(data.Length).CopyTo(request, 8);
            data.CopyTo(request, 12);

            byte[] reply = heci.ExecuteCommand(request, ReceiveBufLng);
            if (reply == null || reply.Length < 16 || BitConverter.ToUInt32(reply, 12) != (uint) HeciWrapper.AMTSTATUS.SUCCESS) return null;

            byte[] result = new byte[reply.Length - 16];
            Array.Copy(reply, 16, result, 0, result.Length);
            return result;
        }
    }
}
