/*
 * Reads time values and a synchronization status from the DTHRes32 library and prints them to the
 * console. Main gets a notify handle and then loops: ShowStatus prints 25 paired readings of OS
 * time and library time, and reports the sync status when it changes. Main then blocks on the
 * handle until it is signaled. The loop ends once the status query fails, after which the handle
 * is closed. LastStatus is the only state kept between iterations.
 */
using System;
using System.Runtime.InteropServices;

namespace CSharpDemo
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WaitForSingleObject(uint hHandle, int dwMilliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint CloseHandle(uint hHandle);
        [DllImport("kernel32.dll", SetLastError = false)]
        static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);
        [DllImport("kernel32.dll", SetLastError = false)]
        static extern void GetSystemTimeAsFileTime(ref System.Runtime.InteropServices.ComTypes.FILETIME lpFileTime);
        [DllImport("DTHRes32.dll", SetLastError = true)]
        public static extern bool GetDomainTimeStatus(ref UInt32 iStatus);
        [DllImport("DTHRes32.dll", SetLastError = true)]
        public static extern UInt32 GetDomainTimeNotifyHandle();
        [DllImport("DTHRes32.dll", SetLastError = true)]
        static extern int GetLocalDomainTime(ref SYSTEMTIME lpSystemTime);
        [DllImport("DTHRes32.dll", SetLastError = true)]
        static extern bool GetDomainTimeAsFileTime(ref System.Runtime.InteropServices.ComTypes.FILETIME lpFileTime);
        /// <summary>
        /// The raw status integer is compared against these values. They run from 0 to 4, and any
        /// value outside 1 to 3 other than 0 prints as not synchronized.
        /// </summary>
        enum SYNC_STATUSES
        {
            SYNC_STATUS_INVALID = 0,
            SYNC_STATUS_UNKNOWN,
            SYNC_STATUS_CHECKING,
            SYNC_STATUS_SYNCED,
            SYNC_STATUS_UNSYNCED
        };
        /// <summary>
        /// The eight 16-bit fields follow the Win32 SYSTEMTIME order, so the struct can be passed
        /// by ref to both native calls.
        /// </summary>
        struct SYSTEMTIME 
        {
            public UInt16 wYear;
            public UInt16 wMonth;
            public UInt16 wDayOfWeek;
            public UInt16 wDay;
            public UInt16 wHour;
            public UInt16 wMinute;
            public UInt16 wSecond;
            public UInt16 wMilliseconds;
        };
        /// <summary>
        /// Holds the last status printed. It starts at 0, which equals SYNC_STATUS_INVALID, so an
        /// Invalid status on the first call prints nothing.
        /// </summary>
        static UInt32 LastStatus;

        static bool ShowStatus()
        {
            UInt32 iStatus;
            bool fOk;
            var stLocalDomainTime = new SYSTEMTIME();
            int iErr = GetLocalDomainTime(ref stLocalDomainTime);
            var stCurrentSystemTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
            var stCurrentDomainTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

            // Takes 25 samples about a millisecond apart and prints each 64-bit FILETIME as its
            // high and low 32-bit halves.
            for (UInt32 i = 0; i < 25; i++)
            {
                GetSystemTimeAsFileTime(ref stCurrentSystemTime);
                fOk = GetDomainTimeAsFileTime(ref stCurrentDomainTime);
                Console.Write("OS=" + stCurrentSystemTime.dwHighDateTime + ":" + stCurrentSystemTime.dwLowDateTime +
                    "   DT=" + stCurrentDomainTime.dwHighDateTime + ":" + stCurrentDomainTime.dwLowDateTime);
                // The sample is printed either way. The boolean result only selects the resolution
                // label.
                if (fOk)
                {
                    Console.WriteLine(" - high resolution");
                }
                else
                {
                    Console.WriteLine(" - system resolution");
                }
                System.Threading.Thread.Sleep(1);
            }
            // The status is reset before the call so that a failed call cannot leave an
            // uninitialized value.
            iStatus = 0;
            fOk = GetDomainTimeStatus(ref iStatus);
            if (fOk)
            {
                // The status is printed only when it differs from the previous one, so repeated
                // notifications with the same status stay silent.
                if (iStatus != LastStatus)
                {
                    LastStatus = iStatus;
                    Console.Write("Status = ");
                    if (iStatus == (UInt32)SYNC_STATUSES.SYNC_STATUS_INVALID)
                    {
                        Console.WriteLine("Invalid");
                    }
                    else if (iStatus == (UInt32)SYNC_STATUSES.SYNC_STATUS_UNKNOWN)
                    {
                        Console.WriteLine("Unknown");
                    }
                    else if (iStatus == (UInt32)SYNC_STATUSES.SYNC_STATUS_CHECKING)
                    {
                        Console.WriteLine("Checking");
                    }
                    else if (iStatus == (UInt32)SYNC_STATUSES.SYNC_STATUS_SYNCED)
                    {
                        Console.WriteLine("Synchronized");
                    }
                    else
                    {
                        Console.WriteLine("Not synchronized");
                    }
                }
                // Returning true keeps Main waiting for the next notification.
                return true;
            }
            else
            {
                // This reads the native error code, which is captured because the import sets
                // SetLastError = true.
                iErr = Marshal.GetLastWin32Error();
                Console.WriteLine("Unable to load Domain Time status; error = " + iErr);
                if (iErr == 2)
                {
                    Console.WriteLine("The shared memory section was not found (is Domain Time running?)");
                }
                else if (iErr == 5)
                {
                    Console.WriteLine("Access was denied. Domain Time is probably not running.");
                }
                else if (iErr == 1062)
                {
                    Console.WriteLine("The Domain Time service isn't running.");
                }
                else if (iErr == 10)
                {
                    Console.WriteLine("The DTHResxx.dll version is not compatible.");
                }
                // Returning false ends Main's loop.
                return false;
            }
        }
        static void Main()
        {
            Console.WriteLine("Domain Time Interface Example in C#");
            // A handle value of 0 is treated as failure, and the program exits without looping.
            uint iHandle = GetDomainTimeNotifyHandle();
            if (iHandle == 0)
            {
                Console.WriteLine("Unable to obtain notify handle; error " + Marshal.GetLastWin32Error());

            }
            else
            {
                Console.WriteLine("Hit ^C to terminate...\n");
                while (ShowStatus())
                {
                    // The timeout of -1 waits indefinitely, so each further report follows a
                    // signal on the handle.
                    WaitForSingleObject(iHandle, -1);
                }
                // This is reached only after ShowStatus returns false.
                CloseHandle(iHandle);
            }

        }
    }
}
