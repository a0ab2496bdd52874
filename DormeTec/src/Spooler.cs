/*
 * Reads a named printer's job queue through the Win32 spooler API to tell whether a user still has
 * unfinished jobs and which job is current. ReadJobs copies each JOB_INFO_1 record into a managed
 * JobData so callers never touch native memory; a printer that cannot be opened or has no jobs
 * yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DormeTec {
  class JobData { public uint Id; public string User; public string Document; public uint Status; }

  static class Spooler {
    /// <summary>
    /// Bits of the JOB_STATUS flags in JOB_INFO_1.Status; one job can carry several at once.
    /// </summary>
    const uint StatusPaused = 0x00000001;
    const uint StatusError = 0x00000002;
    const uint StatusDeleting = 0x00000004;
    const uint StatusPrinting = 0x00000010;
    const uint StatusPrinted = 0x00000080;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    static extern bool EnumJobs(IntPtr handle, uint first, uint count, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);

    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEMTIME { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JOB_INFO_1 {
      public uint JobId; public IntPtr pPrinterName; public IntPtr pMachineName; public IntPtr pUserName;
      public IntPtr pDocument; public IntPtr pDatatype; public IntPtr pStatus; public uint Status;
      public uint Priority; public uint Position; public uint TotalPages; public uint PagesPrinted; public SYSTEMTIME Submitted;
    }

    /// <summary>
    /// True when the user, compared case-insensitively, has a job that is not paused, in error,
    /// being deleted or printed; status 0x10 (printing) counts as pending, 0x80 does not.
    /// </summary>
    public static bool HasPending(string printer, string user) {
      foreach(JobData job in ReadJobs(printer))
        if(string.Equals(job.User, user, StringComparison.OrdinalIgnoreCase) &&
          (job.Status & (StatusPaused | StatusError | StatusDeleting | StatusPrinted)) == 0) return true;
      return false;
    }

    /// <summary>
    /// Returns the first job with the printing bit, else the first job neither deleting nor
    /// printed, else null.
    /// </summary>
    public static JobData CurrentJob(string printer) {
      JobData first = null;
      foreach(JobData job in ReadJobs(printer)) {
        if((job.Status & StatusPrinting) != 0) return job;
        if(first == null && (job.Status & (StatusDeleting | StatusPrinted)) == 0) first = job;
      }
      return first;
    }

    static List<JobData> ReadJobs(string printer) {
      List<JobData> result = new List<JobData>();
      IntPtr handle;
      if(!OpenPrinter(printer, out handle, IntPtr.Zero)) return result;
      IntPtr buffer = IntPtr.Zero;
      try {
        uint needed, returned;
        // The first call, with no buffer, only reports the size needed; at most 1000 jobs are
        // read.
        EnumJobs(handle, 0, 1000, 1, IntPtr.Zero, 0, out needed, out returned);
        if(needed == 0) return result;
        // 8 KB of headroom covers jobs added between the two calls; if the second call still fails
        // an empty list is returned.
        uint size = needed + 8192;
        buffer = Marshal.AllocHGlobal((int)size);
        if(!EnumJobs(handle, 0, 1000, 1, buffer, size, out needed, out returned)) return result;
        // Fixed-size records come first in the buffer with their strings after them, so record i
        // sits at buffer + i * itemSize.
        int itemSize = Marshal.SizeOf(typeof(JOB_INFO_1));
        for(int i = 0; i < returned; i++) {
          IntPtr item = new IntPtr(buffer.ToInt64() + i * itemSize);
          JOB_INFO_1 info = (JOB_INFO_1)Marshal.PtrToStructure(item, typeof(JOB_INFO_1));
          JobData job = new JobData();
          job.Id = info.JobId;
          job.User = Marshal.PtrToStringUni(info.pUserName);
          job.Document = Marshal.PtrToStringUni(info.pDocument);
          job.Status = info.Status;
          result.Add(job);
        }
        return result;
      } finally {
        // The buffer and printer handle are released on every path, including the early returns.
        if(buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        ClosePrinter(handle);
      }
    }
  }
}
