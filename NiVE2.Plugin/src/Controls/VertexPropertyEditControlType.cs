using System.Drawing;
using System.Windows.Forms;

namespace NiVE2.Plugin.Controls
{
    using NiVE2.Drawing;
    using NiVE2.Plugin.Interface;
    using NiVE2.Plugin.Utils;

    /// <summary>
    /// 座標、サイズ、点を表す値
    /// </summary>
    public enum VertexPropertyEditControlType
    {
        /// <summary>
        /// NiVE2.Drawing.Vertex
        /// </summary>
        Vertex,
        /// <summary>
        /// System.Drawing.PointF または System.Drawing.SizeF
        /// </summary>
        PointFOrSizeF,
        /// <summary>
        /// System.Drawing.Point または System.Drawing.Size
        /// </summary>
        PointOrSize,
    }
}
