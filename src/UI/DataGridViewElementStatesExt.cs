/*
 * Adds a flag test on grid element states that is true when any bit of flag is set in keys.
 */
using System.Windows.Forms;

namespace UI
{
    public static class DataGridViewElementStatesExt
    {
        /// <summary>
        /// Callers invoke this as a static method, because an instance-style call on the enum binds
        /// to Enum.HasFlag, which C# prefers over extension methods. Unlike Enum.HasFlag, a
        /// multi-bit flag passes when only one of its bits is present.
        /// </summary>
        public static bool HasFlag(this DataGridViewElementStates keys, DataGridViewElementStates flag)
        {
            return (keys & flag) != 0;
        }
    }
}
