using System.Windows.Forms;

namespace NiVE2.Plugin.Controls
{
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Utils;
}
