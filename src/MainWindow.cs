/*
 * Declares the interop layer for the native CAN library SIECA132.DLL: a filter-mode enum, the CMSG
 * frame structure and the entry points under C# names. Each function returns an int status that
 * callers treat as success only when it is 0, and every one except CanOpen takes the handle that
 * CanOpen returns.
 */
using System;
using System.Runtime.InteropServices;

namespace can_programmer
{
    public partial class MainWindow
    {
        public enum T_FILTER_MODE
        {
            filterMode_standard=0,  //canOpen() = normal CAN
            filterMode_j2534 = 1,   //canOpen() = not compatible with J2534-1
            filterMode_extended = 2,//canOpen() = partly compatible with J2534-1
            filterMode_j2534_2 = 3, //canOpen() = compatible with J2534-1 (full compat.)
            filterMode_nofilter = 4
        };

        // ----- Struktur: Meldung für CAN  -- 
        public struct CMSG
        {
            public int l_id; //MessageID
            public byte by_len; //data length 0..8 (DLC, 4bits)
            public byte by_msg_lost; //TRUE: Some messages lost
            public byte by_extended; //0: 11-Bit-ID, 1:29-Bit-ID
            public byte by_remote; //1:Remote Request Frame
            /// <summary>
            /// ByValArray with SizeConst 8 marshals the data as eight bytes inline in the
            /// structure; RunFox allocates exactly 8 bytes for it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] aby_data; //message data
            public UInt32 ul_tstamp; //time stamp in ms (0x00000000..0x7fffffff)
        };

        //CAN-DLL Funktionen
        [DllImport("SIECA132.DLL", EntryPoint = "canOpen", CharSet = CharSet.Auto)]
        public static extern int CanOpen(int l_netnumber, int l_mode, int l_echoon, int l_txtimeout, int l_rxtimeout, string c_Applicationname, string c_ReceiverEvent, string c_ErrorEvent, out System.IntPtr handle);

        [DllImport("SIECA132.DLL", EntryPoint = "canClose", CharSet = CharSet.Auto)]
        public static extern int CanClose(System.IntPtr handle);

        [DllImport("SIECA132.DLL", EntryPoint = "canSetBaudrate", CharSet = CharSet.Auto)]
        public static extern int CanSetBaudrate(System.IntPtr handle, int l_baud);

        [DllImport("SIECA132.DLL", EntryPoint = "canIsNetOwner", CharSet = CharSet.Auto)]
        public static extern int CanIsNetOwner(System.IntPtr handle);

        [DllImport("SIECA132.DLL", EntryPoint = "canIdAdd", CharSet = CharSet.Auto)]
        public static extern int CanIdAdd(System.IntPtr handle, int l_id);

        [DllImport("SIECA132.DLL", EntryPoint = "canSetFilterMode", CharSet = CharSet.Auto)]
        public static extern int CanSetFilterMode(System.IntPtr handle, T_FILTER_MODE t_mode);

        [DllImport("SIECA132.DLL", EntryPoint = "canBlinkLED", CharSet = CharSet.Auto)]
        public static extern int CanBlinkLED(System.IntPtr handle, uint ulMode, uint ulStatus, uint ulPattern);

        /// <summary>
        /// canmsg and l_len are passed by reference, and callers always pass l_len set to 1.
        /// </summary>
        [DllImport("SIECA132.DLL", EntryPoint = "canSend", CharSet = CharSet.Auto)]
        public static extern int CanSend(System.IntPtr handle, ref CMSG canmsg, ref int l_len);

        /// <summary>
        /// Fills canmsg from the receive side of the handle; ReadFox stops on any non-zero return.
        /// </summary>
        [DllImport("SIECA132.DLL", EntryPoint = "canRead", CharSet = CharSet.Auto)]
        public static extern int CanRead(System.IntPtr handle, ref CMSG canmsg, ref int l_len);

    }
}
