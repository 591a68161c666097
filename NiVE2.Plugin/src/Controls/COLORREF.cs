/*
 * Holds four one-byte channels in R, G, B, A field order; sequential layout with one-byte packing
 * makes the struct exactly four bytes.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace NiVE2.Plugin.Controls
{
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Utils;
    using NiVE2.Plugin.Controls;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct COLORREF {
        public byte R;
        public byte G;
        public byte B;
        public byte A;
    }
}
