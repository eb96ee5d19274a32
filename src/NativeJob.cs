using System;
using System.Runtime.InteropServices;

 internal static class NativeJob
 {
    [StructLayout(LayoutKind.Sequential)] struct Basic { public long PerProcess; public long PerJob; public uint Flags; public UIntPtr Min; public UIntPtr Max; public uint Active; public UIntPtr Affinity; public uint Priority; public uint Scheduling; }
    [StructLayout(LayoutKind.Sequential)] struct IO { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)] struct Extended { public Basic Basic; public IO IO; public UIntPtr ProcessMem, JobMem, PeakProcess, PeakJob; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref Extended info, uint size);
    [DllImport("kernel32.dll")] public static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr handle);
    public static IntPtr Create()
    {
        IntPtr j = CreateJobObject(IntPtr.Zero,null);
        // 0x2000 is the kill-on-job-close limit, so every process assigned to the job is ended
        // once the last job handle closes, including when this app exits.
        Extended e = new Extended(); e.Basic.Flags = 0x2000;
        // Class 9 is the extended limit information, and the size passed must match the native
        // struct, so Extended and its nested fields must keep this exact layout.
        if (j == IntPtr.Zero || !SetInformationJobObject(j,9,ref e,(uint)Marshal.SizeOf(e)))
        {
            // Close the handle here when only the limit call failed, or it would leak.
            if (j != IntPtr.Zero) CloseHandle(j);
            throw new Exception("Cannot create a safe miner process group.");
        }
        return j;
    }
 }
