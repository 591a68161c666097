namespace NiVE2.Core.Properties
{
    /// <summary>
    /// ライトの入力のプロパティ名です。
    /// These are keys of the light layer's property dictionary and are saved in projects; the
    /// renderers and effects of NiVE2.PresetPlugin read the light by the same names
    /// (StandardRenderer, PixelPoly, Particle). The four light types are in the order of their
    /// switch on the selected index: 0 directional, 1 spot, 2 point, other ambient.
    /// </summary>
    internal static class Resources
    {
        internal const string LightInput_CaptionA_Light_Type = "種類";
        internal const string LightInput_CaptionA_Light_Type_Entry01 = "平行光源";
        internal const string LightInput_CaptionA_Light_Type_Entry02 = "スポットライト";
        internal const string LightInput_CaptionA_Light_Type_Entry03 = "点光源";
        internal const string LightInput_CaptionA_Light_Type_Entry04 = "アンビエントライト";
        internal const string General_CaptionA_Strength = "強度";
        internal const string General_CaptionA_Color = "カラー";
        internal const string LightInput_CaptionA_Cone_Vertex = "円錐頂角";
        internal const string LightInput_CaptionA_Cone_Blur = "円錐ぼかし";
        internal const string LightInput_CaptionA_Shadow1 = "シャドウを落とす";
    }
}
