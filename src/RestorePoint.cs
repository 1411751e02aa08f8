/*
 * Creates a System Restore point through srclient.dll: SRSetRestorePointW opens an application
 * install with the given description, and a second call ends it. A PC where System Restore is
 * off, or where srclient.dll is missing, gets no restore point and setup goes on.
 */
using System;
using System.Runtime.InteropServices;

namespace Versus.Setup {
  internal static class RestorePoint {
    /// <summary>
    /// Both structures are declared with one-byte packing, as the Windows header declares them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct RESTOREPOINTINFOW {
      public int EventType;
      public int RestorePointType;
      public long SequenceNumber;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct STATEMGRSTATUS {
      public int Status;
      public long SequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    private static extern bool SRSetRestorePointW(ref RESTOREPOINTINFOW info, out STATEMGRSTATUS status);

    private const int BeginSystemChange = 100, EndSystemChange = 101, ApplicationInstall = 0;

    internal static void Create(string description) {
      try {
        RESTOREPOINTINFOW info = new RESTOREPOINTINFOW {
          EventType = BeginSystemChange, RestorePointType = ApplicationInstall,
          Description = description,
        };
        STATEMGRSTATUS status;
        // False when System Restore is turned off or refuses; then there is nothing to end.
        if (!SRSetRestorePointW(ref info, out status)) return;
        info.EventType = EndSystemChange;
        info.SequenceNumber = status.SequenceNumber;
        SRSetRestorePointW(ref info, out status);
      } catch (DllNotFoundException) {
      } catch (EntryPointNotFoundException) {
      }
    }
  }
}
