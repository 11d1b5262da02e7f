/*
 * Declares the winspool and kernel32 entry points, flag values and marshaling layouts that the
 * printer monitor uses to open a printer, wait on spooler change notifications and list queued
 * jobs at level 2. Every import sets SetLastError, so a caller can read the failure code through
 * Marshal.GetLastWin32Error right after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace ObneVia.Core.Printing
{
    /// <summary>
    /// Internal, so only code in this assembly calls these imports directly.
    /// </summary>
    internal static class Win32PrintApi
    {
        // Nível de informação de job
        public const int JOB_INFO_2_LEVEL = 2;
        
        // Flags para mudanças de spooler
        public const int PRINTER_CHANGE_ADD_JOB = 0x00000100;
        /// <summary>
        /// Bit flags, ORed together at registration so one handle signals for job additions,
        /// changes and deletions.
        /// </summary>
        public const int PRINTER_CHANGE_SET_JOB = 0x00000400;
        public const int PRINTER_CHANGE_DELETE_JOB = 0x00000200;

        /// <summary>
        /// WaitForSingleObject returns WAIT_OBJECT_0 when the handle is signaled and WAIT_TIMEOUT
        /// when the interval runs out first.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0x00000000;
        public const uint WAIT_TIMEOUT = 0x00000102;

        // --- Marshaling structs para o Spooler ---

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JOB_INFO_2
        {
            /// <summary>
            /// Field order and types must follow the native level-2 job record exactly:
            /// PtrToStructure reads the fields in sequence, and Marshal.SizeOf of this struct is
            /// the step used to walk the EnumJobs buffer.
            /// </summary>
            public uint JobId;
            /// <summary>
            /// These string pointers refer to memory inside the buffer passed to EnumJobs and are
            /// valid only while that buffer is allocated.
            /// </summary>
            public IntPtr pPrinterName;
            public IntPtr pMachineName;
            public IntPtr pUserName;
            public IntPtr pDocument;
            public IntPtr pNotifyName;
            public IntPtr pDataType;
            public IntPtr pPrintProcessor;
            public IntPtr pParameters;
            public IntPtr pDriverName;
            public IntPtr pDevMode;
            public IntPtr pStatus;
            public IntPtr pSecurityDescriptor;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint StartTime;
            public uint UntilTime;
            public uint TotalPages;
            public uint Size;
            /// <summary>
            /// Embedded by value, so its 16 bytes count toward the struct size and the step between
            /// records.
            /// </summary>
            public SYSTEMTIME Submitted;
            public uint Time;
            public uint PagesPrinted;
        }

        /// <summary>
        /// Flag values, so one job status can carry several at once.
        /// </summary>
        [Flags]
        public enum JobStatus : uint
        {
            JOB_STATUS_PRINTING = 0x00000010,
            JOB_STATUS_DELETED = 0x00000100,
            JOB_STATUS_PRINTED = 0x00000080,
        }

        /// <summary>
        /// Eight 16-bit fields in sequence, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        // --- Imports Nativos ---

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Returns a waitable handle, or zero on failure; the handle must be closed with
        /// FindClosePrinterChangeNotification.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "FindFirstPrinterChangeNotification", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstPrinterChangeNotification(
            IntPtr hPrinter,
            uint fdwFlags,
            uint fdwOptions,
            IntPtr pPrinterNotifyOptions);

        /// <summary>
        /// Called after each signal to reset the handle; pdwChange receives the change flags that
        /// fired.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "FindNextPrinterChangeNotification", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextPrinterChangeNotification(
            IntPtr hChange,
            out uint pdwChange,
            IntPtr pPrinterNotifyOptions,
            IntPtr ppPrinterNotifyInfo);

        [DllImport("winspool.drv", EntryPoint = "FindClosePrinterChangeNotification", SetLastError = true)]
        public static extern bool FindClosePrinterChangeNotification(IntPtr hChange);

        /// <summary>
        /// Timeout in milliseconds; the monitor passes 2000 so it can check for cancellation
        /// between waits.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Called first with a null buffer and zero size to learn pcbNeeded, then with a buffer of
        /// that size; pcReturned gives the number of records written. FirstJob and NoJobs select a
        /// range of queue positions.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobs", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool EnumJobs(
            IntPtr hPrinter,
            uint FirstJob,
            uint NoJobs,
            uint Level,
            IntPtr pJob,
            uint cbBuf,
            out uint pcbNeeded,
            out uint pcReturned);
    }
}
