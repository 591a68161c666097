/*
 * Declares two interfaces: one giving max and min vertices plus a ShadowBox hit check, one
 * producing a FloatingPointColor from intersection data.
 */
using NiVE2.Drawing;

namespace NiVE2.PresetPlugin.Utils {
    interface IGetBoundingBox {
        Vertex MaxPoint { get; }
        Vertex MinPoint { get; }

        bool CheckHitBox(ShadowBox box);
    }


    interface ILight {
        bool UseIntersectionData { get; }
        FloatingPointColor Lighting(LightingIntersect it, LightingRayTrace tracer, LightingTriangle triangle);
    }
}
