/*
 * Declares a public delegate over a byte buffer and an internal delegate mapping two bytes to a
 * float.
 */
using System.Drawing.Imaging;

namespace NiVE2.Drawing
{
    public delegate void BlendMethod(byte[] back, byte tr, byte tg, byte tb, byte ta, int l);

    #region Internal delegates
    internal delegate float InternalBlendMethod(byte fc, byte bc);
    #endregion

}
