using System;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

namespace RalvaVik.DataAccess.MeData
{
	/// <summary>
	/// Wraps one connection to a firmware client, either through the local driver or through a TCP
	/// bridge, and every exchange is serialized on MasterLock.
	/// </summary>
	public class HeciWrapper : IDisposable
    {
        public byte major;
        public byte minor;
        public byte hotfix;
        public ushort build;
        public int maxMessageLength;
        public byte protocolVersion;
        public MeData.MeCoreVersions Versions;
        public MeData.HeciMeInfo MeInfo;
        public MeData.FwuInfo FwuInfo;
        public MeData.AmthiClientConnection ClientConnect;

        public enum HeciStatus
        {
            Disconnected = -1,
            Connected = 0,
            NoDriver = 1,
            NeedAdmin = 2
        };

        public object MasterLock = new object();
        public HeciStatus Status = HeciStatus.Disconnected;
        
        public enum IntelPlatform
        {
            Unknown = 0,
            IntelAMT,
            IntelConsumer,
        }
        public IntelPlatform Platform;

        readonly string BridgeHostname;
        readonly ushort BridgePort = 10000;

        string _curHeciInterface = null;

        readonly decimal VersionCache;

        const int FILE_DEVICE_SECURE_BUILTIN = 0x8000;
        const int FUNCTION_HECI_GET_VERSION = 0x800;
        const int FUNCTION_HECI_GETHBUFENTRY = 0x801;

        /// <summary>
        /// Bridge constructor: no local driver connection is opened here, so the version fields
        /// come only from what the firmware reports over the bridge.
        /// </summary>
        public HeciWrapper(string hostname, ushort port)
        {
            BridgeHostname = hostname;
            BridgePort = port;
            MeInfo = new MeData.HeciMeInfo(this);
            if (MeInfo != null)
            {
                Platform = IntelPlatform.IntelAMT;
                Versions = MeInfo.GetVersions();
                // A null provisioning mode means the AMTHI client opened on a machine without AMT,
                // so the platform is marked consumer and MeInfo is dropped.
                if (MeInfo.GetProvisioningMode() == null) //USIS port has been opened in a non AMT computer
                {
                    MeInfo = null;
                    Platform = IntelPlatform.IntelConsumer;
                }
                if (Versions != null && Versions.Versions.ContainsKey("AMT"))
                {
                    string[] version = ((String) Versions.Versions["AMT"]).Split('.');
                    Decimal.TryParse(version[0], out VersionCache);
                    decimal vercache;
                    Decimal.TryParse(version[1], out vercache);
                    // The minor part is scaled into tenths, so "11.6" becomes 11 + 6/10 = 11.6.
                    vercache = vercache / 10;
                    VersionCache += vercache;
                    Byte.TryParse(version[0], out major);
                    Byte.TryParse(version[1], out minor);
                }

            }
        }

        /// <summary>
        /// Local constructor: connects to the named interface, and on success builds the info
        /// object that matches it, AMTHI or FWU.
        /// </summary>
        public HeciWrapper(String InterfaceToHeci = "AMTHI")
        {
            _curHeciInterface = InterfaceToHeci;
            int r = Connect(InterfaceToHeci);
            if (r == 0)
            {
                Status = HeciStatus.Connected;
                if (InterfaceToHeci == "AMTHI")
                {
                    MeInfo = new MeData.HeciMeInfo(this);
                    // The client connection object is only created when the major version from the
                    // driver is 4 or higher.
                    if (major >= 4) ClientConnect = new MeData.AmthiClientConnection(this);
                }
                else if (InterfaceToHeci == "FWU")
                {
                    FwuInfo = new MeData.FwuInfo(this);
                }
            }
            else
            {
                // Codes other than 0x10 and 0x11 leave Status at Disconnected.
                if (r == 0x10)
                {
                    Status = HeciStatus.NoDriver;
                }

                if (r == 0x11)
                {
                    Status = HeciStatus.NeedAdmin;
                }
             }

             if (MeInfo != null)
             {
                 Platform = IntelPlatform.IntelAMT;
                 Versions = MeInfo.GetVersions();

                 if (MeInfo.GetProvisioningMode() == null) //USIS port has been opened in a non AMT computer
                 {
                     // On a non-AMT machine the port is closed and opened again after a 50 ms
                     // pause before use continues as a consumer platform.
                     Disconnect();
                     Thread.Sleep(50);
                     Connect(InterfaceToHeci);
                     MeInfo = null;
                     Platform = IntelPlatform.IntelConsumer;
                 }

                 if (Versions != null && Versions.Versions.ContainsKey("AMT"))
                 {
                     string[] version = ((String)Versions.Versions["AMT"]).Split('.');
                     Decimal.TryParse(version[0], out VersionCache);
                     decimal vercache;
                     Decimal.TryParse(version[1], out vercache);
                     vercache = vercache / 10;
                     VersionCache += vercache;
                 }
                 else
                 {
                     Decimal.TryParse(string.Format("{0}.{1}", major, minor), out VersionCache);
                 }
             }
          
        }

        public void Dispose()
        {
            Disconnect();
        }

        int CTL_CODE(int DeviceType, int Function, METHOD Method, FILE_ACCESS Access)
        {
            // Packs a Windows device I/O control code: device type in the top 16 bits, access in
            // bits 14-15, function in bits 2-13, method in bits 0-1. For the calls below,
            // 0x8000<<16 | 3<<14 | 0x800<<2 | 0 gives 0x8000E000.
            return ((DeviceType << 16) | ((int) Access << 14) | (Function << 2) | (int) Method);
        }

        /// <summary>
        /// Returns the version as major plus minor in tenths, or 0 when it could not be read.
        /// </summary>
        public decimal GetVersion()
        {
            return VersionCache;
        }

        /// <summary>
        /// The firmware's local system account as { user, password }.
        /// </summary>
        public string[] LocalSystemAccount
        {
            get { return MeInfo.GetLocalSystemAccount(); }
        }

        public static Guid WGGD = new Guid(0x05B79A6F, 0x4628, 0x4D7F, 0x89, 0x9D, 0xA9, 0x15, 0x14, 0xCB, 0x32, 0xAB);
        public static Guid AMTHI = new Guid(0x12f80028, 0xb4b7, 0x4b2d, 0xac, 0xa8, 0x46, 0xe0, 0xff, 0x65, 0x81, 0x4c);
        public static Guid FWU = new Guid(0x309DCDE8, 0xCCB1, 0x4062, 0x8F, 0x78, 0x60, 0x01, 0x15, 0xA3, 0x43, 0x27);

        public static int GetHeciResponseMessageLength(byte[] buf)
        {
            // Anything shorter than the 12-byte header has no length field, so 0 is returned
            // instead of throwing.
            if (buf.Length < 12) return 0;

            // The 32-bit payload length sits at offset 8 and excludes the 12-byte header, so a
            // length field of 20 means a 32-byte message.
            return BitConverter.ToInt32(buf, 8) + 12;
        }

        public static int GetHeciRequestMessageLength(byte[] buf)
        {
            if (buf.Length < 12) return 0;

            return BitConverter.ToInt32(buf, 8) + 12;
        }


        enum METHOD
        {
            BUFFERED = 0,
            IN_DIRECT = 1,
            OUT_DIRECT = 2,
            NEITHER = 3
        }

        enum FILE_ACCESS
        {
            ANY_ACCESS = 0,
            SPECIAL_ACCESS = ANY_ACCESS,
            FILE_READ_ACCESS = (0x0001),
            FILE_WRITE_ACCESS = (0x0002)
        }

        // definitions from mei\heci_status.h

        public enum HECISTATUS
        {
            HECI_STATUS_OK = 0,
            HECI_STATUS_GENERAL_ERROR = (0x2000),
            HECI_STATUS_LOCATE_DEVICE_ERROR,
            HECI_STATUS_MEMORY_ACCESS_ERROR,
            HECI_STATUS_WRITE_REGISTER_ERROR,
            HECI_STATUS_MEMORY_ALLOCATION_ERROR,
            HECI_STATUS_BUFFER_OVEREFLOW_ERROR,
            HECI_STATUS_NOT_ENOUGH_MEMORY,
            HECI_STATUS_MSG_TRANSMISSION_ERROR,
            HECI_STATUS_VERSION_MISMATCH,
            HECI_STATUS_UNEXPECTED_INTERRUPT_REASON,
            HECI_STATUS_TIMEOUT_ERROR,
            HECI_STATUS_UNEXPECTED_RESPONSE,
            HECI_STATUS_UNKNOWN_MESSAGE,
            HECI_STATUS_CANNOT_FOUND_HOST_CLIENT,
            HECI_STATUS_CANNOT_FOUND_ME_CLIENT,
            HECI_STATUS_CLIENT_ALREADY_CONNECTED,
            HECI_STATUS_NO_FREE_CONNECTION,
            HECI_STATUS_ILLEGAL_PARAMETER,
            HECI_STATUS_FLOW_CONTROL_ERROR,
            HECI_STATUS_NO_MESSAGE,
            HECI_STATUS_BUFFER_TOO_LARGE,
            HECI_STATUS_BUFFER_TOO_SMALL,
            HECI_STATUS_BUFFER_NOT_EMPTY
        };

        // AMT_STATUS_TYPE
        public enum AMTSTATUS
        {
            SUCCESS,
            INTERNAL_ERROR,
            NOT_READY,
            INVALID_AMT_MODE,
            INVALID_MESSAGE_LENGTH,
            TABLE_FINGERPRINT_NOT_AVAILABLE,
            INTEGRITY_CHECK_FAILED,
            UNSUPPORTED_ISVS_VERSION,
            INVALID_REGISTRATION_DATA = 9,
            APPLICATION_DOES_NOT_EXIST = 10,
            NOT_ENOUGH_STORAGE,
            INVALID_NAME,
            BLOCK_DOES_NOT_EXIST,
            INVALID_BYTE_OFFSET,
            INVALID_BYTE_COUNT,
            NOT_PERMITTED,
            NOT_OWNER,
            BLOCK_LOCKED_BY_OTHER,
            BLOCK_NOT_LOCKED,
            INVALID_GROUP_PERMISSIONS,
            GROUP_DOES_NOT_EXIST,
            INVALID_MEMBER_COUNT,
            MAX_LIMIT_REACHED,
            INVALID_AUTH_TYPE,
            AUTHENTICATION_FAILED,
            INVALID_DHCP_MODE,
            INVALID_IP_ADDRESS,
            INVALID_DOMAIN_NAME,
            UNSUPPORTED_VERSION,
            REQUEST_UNEXPECTED,
            INVALID_TABLE_TYPE,
            INVALID_PROVISIONING_MODE,
            UNSUPPORTED_OBJECT,
            INVALID_TIME,
            INVALID_INDEX,
            INVALID_PARAMETER,
            INVALID_NETMASK,
            FLASH_WRITE_LIMIT_EXCEEDED,
            INVALID_IMAGE_LENGTH,
            INVALID_IMAGE_SIGNATURE,
            PROPOSE_ANOTHER_VERSION,
            INVALID_PID_FORMAT,
            INVALID_PPS_FORMAT,
            BIST_COMMAND_BLOCKED,
            CONNECTION_FAILED,
            CONNECTION_TOO_MANY,
            RNG_GENERATION_IN_PROGRESS,
            RNG_NOT_READY,
            CERTIFICATE_NOT_READY,
            AUDIT_RECORD_NOT_PRERSENT,
            REDIRECTION_IN_PROGRESS,
            IP_SYNC_ENABLED,
            REMOTE_ACCESS_NOT_GRANTED = 0x0200,
            REMOTE_ACCESS_HOST_VPN_IS_DISABLED,
            SUCCESS_WITHOUT_DDNS,
            SUCCESS_WITH_DDNS,                                          
            DISABLED_BY_POLICY = 0x0400,                                
            NETWORK_IF_ERROR_BASE = 0x0800,                             
            INVALID_HANDLE = NETWORK_IF_ERROR_BASE + 5,                
            INVALID_PASSWORD,                                           
            DATA_MISSING = NETWORK_IF_ERROR_BASE + 9,                  
            DUPLICATE,                                                  
            UNSUPPORTED = NETWORK_IF_ERROR_BASE + 18,                  
            NOT_FOUND = NETWORK_IF_ERROR_BASE + 20,                    
            NO_ASSOCIATION = NETWORK_IF_ERROR_BASE + 24,               
            AUDIT_FAIL = NETWORK_IF_ERROR_BASE + 27,                   
            BLOCKING_COMPONENT,                                         
            DESTINATION_UNREACHABLE,                                    
            UPDATE_IN_PROGRESS,                                         
            INVALID_ID,                                                 
            DELETED,                                                    
            IPV6_INTERFACE_DISABLED = NETWORK_IF_ERROR_BASE + 452,     
            INTERFACE_DOES_NOT_EXIST,                                   
            IPV6_ILLEGAL_INTERFACE_ID,                                  
            IPV6_ILLEGAL_STATIC_ADDRESS,                                
            IPV6_ILLEGAL_ROUTER_ADDRESS,                                
            IPV6_ILLEGAL_DNS_ADDRESS,                                   
            SDK_DEFINED_ERROR_BASE = 0x1000   
        };

        private int Connect(string interfaceToHeci)
        {
            Guid guid = new Guid("{E2D1FF34-3458-49A9-88DA-8E6915CE9BE5}");
            lock (MasterLock)
            {
                // Any failure from HECI_Init is returned unchanged; the caller maps 0x10 to
                // NoDriver and 0x11 to NeedAdmin.
                int ret = HeciWrapperGen.HECI_Init(guid.ToByteArray());
                if (ret != (int) HECISTATUS.HECI_STATUS_OK)
                {
                    return ret;
                }
                supported = true;
            
                // The same 5-byte buffer serves both ioctls: first it receives the version, then
                // the client buffer entry.
                IntPtr receiveBuf = Marshal.AllocHGlobal(5);
                ret = HeciWrapperGen.HECI_doIoctl(CTL_CODE(FILE_DEVICE_SECURE_BUILTIN, FUNCTION_HECI_GET_VERSION, METHOD.BUFFERED, FILE_ACCESS.FILE_READ_ACCESS | FILE_ACCESS.FILE_WRITE_ACCESS), IntPtr.Zero, 0, receiveBuf, 5);

                // Only a reply of exactly 5 bytes is accepted; any other count is returned to the
                // caller as the error value.
                if (ret != 5)
                {
                    Marshal.FreeHGlobal(receiveBuf);
                    return ret;
                }

                major = Marshal.ReadByte(receiveBuf, 0);
                minor = Marshal.ReadByte(receiveBuf, 1);
                hotfix = Marshal.ReadByte(receiveBuf, 2);
                // Byte 0 is major, 1 minor, 2 hotfix, and bytes 3-4 hold the 16-bit build.
                build = (ushort) Marshal.ReadInt16(receiveBuf, 3);

                // Every interface name except "FWU" connects to the AMTHI client.
                byte[] guidbytes = interfaceToHeci.Equals("FWU") ? FWU.ToByteArray() : AMTHI.ToByteArray();

                IntPtr sendBuf = Marshal.AllocHGlobal(guidbytes.Length);
                Marshal.Copy(guidbytes, 0, sendBuf, guidbytes.Length);
                ret = HeciWrapperGen.HECI_doIoctl(CTL_CODE(FILE_DEVICE_SECURE_BUILTIN, FUNCTION_HECI_GETHBUFENTRY, METHOD.BUFFERED, FILE_ACCESS.FILE_READ_ACCESS | FILE_ACCESS.FILE_WRITE_ACCESS),
                                             sendBuf, guidbytes.Length, receiveBuf, 5);
                if (ret != 5)
                {
                    Marshal.FreeHGlobal(receiveBuf);
                    Marshal.FreeHGlobal(sendBuf);
                    return ret;
                }

                // The reply holds the largest message the client accepts, then a one-byte protocol
                // version; ReceiveMessage sizes its buffer from this length.
                maxMessageLength = Marshal.ReadInt32(receiveBuf);
                protocolVersion = Marshal.ReadByte(receiveBuf, 4);

                Marshal.FreeHGlobal(receiveBuf);
                Marshal.FreeHGlobal(sendBuf);
              }
              return (int)HECISTATUS.HECI_STATUS_OK;
        }

        void Disconnect()
        {
            // The C# lock is reentrant, so ExecuteCommand can reach this through Dispose while
            // already holding MasterLock.
            lock (MasterLock)
            {
                // The flag, set by each successful HECI_Init in Connect, keeps HECI_Deinit from
                // running more than once per session.
                if (supported) {
                    HeciWrapperGen.HECI_Deinit();
                    supported = false;
                }
            }
        }

        bool supported = true;
        
        public int SendHeciMessage(byte[] buffer, int timeout)
        {
            IntPtr memptr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, memptr, buffer.Length);
            int res = HeciWrapperGen.HECI_SendMessage(memptr, buffer.Length, timeout);
            Marshal.FreeHGlobal(memptr);
            return res;
        }
        
        public byte[] ReceiveMessage(int timeout)
        {
            // The receive buffer is sized from maxMessageLength as read during Connect.
            IntPtr memptr = Marshal.AllocHGlobal(maxMessageLength);
            int recvdlen = HeciWrapperGen.HECI_ReceiveMessage(memptr, maxMessageLength, timeout);
            // Zero or a negative count means nothing usable arrived, and null is returned.
            if (recvdlen <= 0)
            {
                Marshal.FreeHGlobal(memptr);
                return null;
            }

            byte[] recvbuf = new byte[recvdlen];
            Marshal.Copy(memptr, recvbuf, 0, recvdlen);
            Marshal.FreeHGlobal(memptr);
            return recvbuf;
        }

        /// <summary>
        /// Sends one command and returns the reply bytes, or null on failure. ReceiveBufLng is used
        /// only on the TCP path.
        /// </summary>
        public byte[] ExecuteCommand(byte[] Buf, UInt32 ReceiveBufLng) 
        {
            lock (MasterLock)
            {
                // When a bridge host was given, commands go over TCP and the local driver is not
                // used.
                if (BridgeHostname != null)
                {
                    return ExecuteCommandTCP(Buf, ReceiveBufLng);
                }
                // Send and receive each wait up to 4000 ms.
                int ret = SendHeciMessage(Buf, 4000);
                if (ret <= 0)
                {
                    // After a failed send the connection is torn down and reopened on the same
                    // interface, but this call still returns null, so the caller has to resend.
                    Dispose();

                    Thread.Sleep(50);
                  
                    Connect(_curHeciInterface);
                    
                    return null;
                }


                return ReceiveMessage(4000);
            }
        }

        byte[] ExecuteCommandTCP(byte[] Buf, uint ReceiveBufLng)
        {  
            byte[] recvbuffer = new byte[ReceiveBufLng];

            TcpClient client = new TcpClient();
            try
            {
                // An unreachable bridge yields null, the same result as a failed local send, so
                // callers treat both alike.
                client.Connect(BridgeHostname, BridgePort);
            }
            catch (SocketException)
            {
                client.Close();
                return null;
            }
            // Each Receive gives up after 5 seconds, which bounds how long the loop can wait on a
            // silent bridge.
            client.Client.ReceiveTimeout = 5000;

            try
            {
                client.Client.Send(Buf, Buf.Length, SocketFlags.None);
            }
            catch (SocketException)
            {
                client.Close();
                throw;
            }

            int rcvd = -1;
            int total = 0;
            do
            {
                try
                {
                    // Resetting to -1 before each Receive ends the loop when a timeout or socket
                    // error throws, since the catch leaves rcvd negative.
                    rcvd = -1;
                    rcvd = client.Client.Receive(recvbuffer, total, (int)(ReceiveBufLng - total), SocketFlags.None);
                    total += rcvd;
                }
                catch (Exception)
                {
                }
                // The length is read only after 16 bytes have arrived, so the 12-byte header with
                // its length field is complete.
                if (total >= 16)
                {
                    int resplength = GetHeciResponseMessageLength(recvbuffer);
                    // Once the whole message named by the header is in, the buffer is cut to that
                    // size so trailing unused bytes are not returned.
                    if (total >= resplength)
                    {
                        if (recvbuffer.Length == resplength) break;
                        byte[] recvbuffer2 = new byte[resplength];
                        Array.Copy(recvbuffer, recvbuffer2, resplength);
                        recvbuffer = recvbuffer2;
                        break;
                    }
                }
            } while (rcvd > 0 && total < ReceiveBufLng);

            client.Close();
            // Null means nothing at all was received; any nonzero amount is handed back even if
            // shorter than the header claims.
            if (total == 0) return null;
            return recvbuffer;
        }


    }
}
