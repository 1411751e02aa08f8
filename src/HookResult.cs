/*
 * Declares HookResult's six named outcomes; None, listed first, is its zero default.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace Versus.Setup {
    enum HookResult {
        None,
        Ok,
        Failed,
        TimedOut,
        Missing,
        NotStarted,
    }
}
