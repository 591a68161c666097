/*
 * Enumerations for item kinds, property interpolation, frame blending and composition states; each
 * starts with a zero-valued default member.
 */
using System;

namespace NiVE2.Plugin.Utils
{
    public enum SpecialItemType
    {
        NoSpecial = 0,
        Camera,
        NullObject,
        UnknownFile,
        RendererItem,
        Light
    }

    [Serializable]
    public enum PropertyInterpolationType : int
    {
        None = 0,
        Fixed = 1,
        Liner = 2,
        /// <summary>
        /// Values are set explicitly and skip 3, so reordering members keeps the stored numbers
        /// unchanged.
        /// </summary>
        CatmullRom = 4
    }

    [Serializable]
    public enum FrameBlendMode
    {
        None = 0,
        FrameBlend,
        Seamless,
        Rendering
    }

    public enum CompositionState
    {
        None = 0,
        Loading,
        Complete,
        Rendering,
        Unloading,
        Preview
    }
}
