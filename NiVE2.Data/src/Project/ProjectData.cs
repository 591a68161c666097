/*
 * Converts an in-memory project tree into parallel object trees in the Version1 to Version5
 * namespaces, one version at a time. ProjectData, CompositionData, LayerData, EffectData,
 * MaterialData, ExpressionData and PropertyScriptData each define explicit operators to their
 * counterparts, and each CastAsSerializeType(int) picks one of them by number. A cast at the root
 * walks down the tree by itself: a project converts its compositions and inputs, a composition
 * converts its layers and renderer data, and a layer converts its effects, materials and input.
 * Effects and materials convert their expressions, and in version 5 also their scripts. Arrays are
 * rebuilt element by element, while the Dictionary-typed property and keyframe members are passed
 * on as the same instances, so the source and the converted copy share them.
 */
using System;
using System.Collections.Generic;
using NiVE2.Utils;

namespace NiVE2.Data.Project
{
    /// <summary>
    /// Root of the tree. One cast from here converts every composition and input, and through
    /// CompositionData every layer, effect and material reachable from them, so callers need no
    /// separate pass for the children.
    /// </summary>
    public class ProjectData : ICastAsSerializeType
    {
        /// <summary>
        /// Copied unchanged into every version, with no conversion.
        /// </summary>
        public Int64 ProjectCode;
        /// <summary>
        /// May be null. The conversions then leave the target's Composition as the new object's
        /// default instead of creating an empty array, so null and empty stay distinct.
        /// </summary>
        public CompositionData[] Composition;
        public InputData[] Input;
        /// <summary>
        /// Assigned directly in all five operators, with no per-version conversion, unlike
        /// Composition and Input.
        /// </summary>
        public DataBox UIData;

        /// <summary>
        /// Builds a new Version1.ProjectData and fills it field by field. The nested arrays are
        /// converted with the matching Version1 operators of their element types, so the whole
        /// subtree ends up in Version1 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.ProjectData(ProjectData data)
        {
            Version1.ProjectData rData = new Version1.ProjectData();
            // A null source array is skipped, so the target keeps whatever its constructor set.
            if (data.Composition != null)
            {
                // The target array has the same length as the source, so index i in the copy
                // matches index i here. For example, a 2-element Composition gives a 2-element
                // Version1 array filled at indexes 0 and 1.
                rData.Composition = new Version1.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    // Each element goes through CompositionData's own Version1 operator, which
                    // reads the element's fields directly, so every element must be non-null.
                    rData.Composition[i] = (Version1.CompositionData)data.Composition[i];
                }
            }
            // Inputs follow the same null-skip and same-length rule as compositions.
            if (data.Input != null)
            {
                rData.Input = new Version1.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    // Uses InputData's explicit conversion to the same version, which is defined
                    // with the InputData type.
                    rData.Input[i] = (Version1.InputData)data.Input[i];
                }
            }
            rData.ProjectCode = data.ProjectCode;
            rData.UIData = data.UIData;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, producing Version2 types throughout. The five
        /// project operators differ only in the namespace they target.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version2.ProjectData(ProjectData data)
        {
            Version2.ProjectData rData = new Version2.ProjectData();
            if (data.Composition != null)
            {
                rData.Composition = new Version2.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    rData.Composition[i] = (Version2.CompositionData)data.Composition[i];
                }
            }
            if (data.Input != null)
            {
                rData.Input = new Version2.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    rData.Input[i] = (Version2.InputData)data.Input[i];
                }
            }
            rData.ProjectCode = data.ProjectCode;
            rData.UIData = data.UIData;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, producing Version3 types throughout.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version3.ProjectData(ProjectData data)
        {
            Version3.ProjectData rData = new Version3.ProjectData();
            if (data.Composition != null)
            {
                rData.Composition = new Version3.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    rData.Composition[i] = (Version3.CompositionData)data.Composition[i];
                }
            }
            if (data.Input != null)
            {
                rData.Input = new Version3.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    rData.Input[i] = (Version3.InputData)data.Input[i];
                }
            }
            rData.ProjectCode = data.ProjectCode;
            rData.UIData = data.UIData;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, producing Version4 types throughout.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version4.ProjectData(ProjectData data)
        {
            Version4.ProjectData rData = new Version4.ProjectData();
            if (data.Composition != null)
            {
                rData.Composition = new Version4.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    rData.Composition[i] = (Version4.CompositionData)data.Composition[i];
                }
            }
            if (data.Input != null)
            {
                rData.Input = new Version4.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    rData.Input[i] = (Version4.InputData)data.Input[i];
                }
            }
            rData.ProjectCode = data.ProjectCode;
            rData.UIData = data.UIData;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, producing Version5 types throughout. Through the
        /// nested operators, effects and materials in this tree also carry their scripts.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version5.ProjectData(ProjectData data)
        {
            Version5.ProjectData rData = new Version5.ProjectData();
            if (data.Composition != null)
            {
                rData.Composition = new Version5.CompositionData[data.Composition.Length];
                for (int i = 0; i < data.Composition.Length; i++)
                {
                    rData.Composition[i] = (Version5.CompositionData)data.Composition[i];
                }
            }
            if (data.Input != null)
            {
                rData.Input = new Version5.InputData[data.Input.Length];
                for (int i = 0; i < data.Input.Length; i++)
                {
                    rData.Input[i] = (Version5.InputData)data.Input[i];
                }
            }
            rData.ProjectCode = data.ProjectCode;
            rData.UIData = data.UIData;
            return rData;
        }
        /// <summary>
        /// Dispatches on the number to the matching explicit operator; casting this invokes the
        /// operators above. Versions 1 to 5 are handled, and any other value, such as 0 or 6,
        /// returns null instead of throwing, so callers must check the result. For example, version
        /// 3 returns a Version3.ProjectData whose compositions, layers and effects are all Version3
        /// types.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (Version1.ProjectData)this;
                case 2:
                    return (Version2.ProjectData)this;
                case 3:
                    return (Version3.ProjectData)this;
                case 4:
                    return (Version4.ProjectData)this;
                case 5:
                    return (Version5.ProjectData)this;
                // Unknown versions fall through to null.
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// A composition with its layers. Its conversions copy the scalar settings, rebuild the Layer
    /// array and convert RendererData to the target version. All five operators copy the same set
    /// of fields.
    /// </summary>
    public class CompositionData : ICastAsSerializeType
    {
        /// <summary>
        /// Starts as an empty string, so a conversion copies "" rather than null unless a caller
        /// assigns null.
        /// </summary>
        public string CompositionName = "";
        public int ItemCode;
        public double ResolutionRatio;
        public bool EnableFrameBlend;
        public bool EnableMotionBlur;
        public bool EnableShy;
        /// <summary>
        /// Assigned directly in every version, with no conversion operator applied.
        /// </summary>
        public CompositionSetting Setting;
        public RendererData RendererData;
        /// <summary>
        /// May be null, in which case the converted composition's Layer stays at its default.
        /// </summary>
        public LayerData[] Layer;

        /// <summary>
        /// Copies the flags, name, item code and resolution ratio as they are, then descends into
        /// the layers and renderer data.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.CompositionData(CompositionData data)
        {
            Version1.CompositionData rData = new Version1.CompositionData();
            rData.CompositionName = data.CompositionName;
            rData.EnableFrameBlend = data.EnableFrameBlend;
            rData.EnableMotionBlur = data.EnableMotionBlur;
            rData.EnableShy = data.EnableShy;
            rData.ItemCode = data.ItemCode;
            // A null source array is skipped, so the target keeps whatever its constructor set.
            if (data.Layer != null)
            {
                rData.Layer = new Version1.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    // Each layer goes through LayerData's operator of the same version, which in
                    // turn converts that layer's effects, materials and input. This loop is where
                    // the recursion descends below the composition level, and every element must
                    // be non-null.
                    rData.Layer[i] = (Version1.LayerData)data.Layer[i];
                }
            }
            // Relies on the explicit conversion defined for RendererData.
            rData.RendererData = (Version1.RendererData)data.RendererData;
            rData.ResolutionRatio = data.ResolutionRatio;
            // Setting is handed over without conversion, unlike RendererData.
            rData.Setting = data.Setting;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, targeting Version2 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version2.CompositionData(CompositionData data)
        {
            Version2.CompositionData rData = new Version2.CompositionData();
            rData.CompositionName = data.CompositionName;
            rData.EnableFrameBlend = data.EnableFrameBlend;
            rData.EnableMotionBlur = data.EnableMotionBlur;
            rData.EnableShy = data.EnableShy;
            rData.ItemCode = data.ItemCode;
            if (data.Layer != null)
            {
                rData.Layer = new Version2.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    rData.Layer[i] = (Version2.LayerData)data.Layer[i];
                }
            }
            rData.RendererData = (Version2.RendererData)data.RendererData;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Setting = data.Setting;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, targeting Version3 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version3.CompositionData(CompositionData data)
        {
            Version3.CompositionData rData = new Version3.CompositionData();
            rData.CompositionName = data.CompositionName;
            rData.EnableFrameBlend = data.EnableFrameBlend;
            rData.EnableMotionBlur = data.EnableMotionBlur;
            rData.EnableShy = data.EnableShy;
            rData.ItemCode = data.ItemCode;
            if (data.Layer != null)
            {
                rData.Layer = new Version3.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    rData.Layer[i] = (Version3.LayerData)data.Layer[i];
                }
            }
            rData.RendererData = (Version3.RendererData)data.RendererData;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Setting = data.Setting;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, targeting Version4 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version4.CompositionData(CompositionData data)
        {
            Version4.CompositionData rData = new Version4.CompositionData();
            rData.CompositionName = data.CompositionName;
            rData.EnableFrameBlend = data.EnableFrameBlend;
            rData.EnableMotionBlur = data.EnableMotionBlur;
            rData.EnableShy = data.EnableShy;
            rData.ItemCode = data.ItemCode;
            if (data.Layer != null)
            {
                rData.Layer = new Version4.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    rData.Layer[i] = (Version4.LayerData)data.Layer[i];
                }
            }
            rData.RendererData = (Version4.RendererData)data.RendererData;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Setting = data.Setting;
            return rData;
        }
        /// <summary>
        /// Same steps as the Version1 operator, targeting Version5 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version5.CompositionData(CompositionData data)
        {
            Version5.CompositionData rData = new Version5.CompositionData();
            rData.CompositionName = data.CompositionName;
            rData.EnableFrameBlend = data.EnableFrameBlend;
            rData.EnableMotionBlur = data.EnableMotionBlur;
            rData.EnableShy = data.EnableShy;
            rData.ItemCode = data.ItemCode;
            if (data.Layer != null)
            {
                rData.Layer = new Version5.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    rData.Layer[i] = (Version5.LayerData)data.Layer[i];
                }
            }
            rData.RendererData = (Version5.RendererData)data.RendererData;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Setting = data.Setting;
            return rData;
        }
        /// <summary>
        /// Same dispatch as ProjectData.CastAsSerializeType: 1 to 5 select an operator, and
        /// anything else returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (Version1.CompositionData)this;
                case 2:
                    return (Version2.CompositionData)this;
                case 3:
                    return (Version3.CompositionData)this;
                case 4:
                    return (Version4.CompositionData)this;
                case 5:
                    return (Version5.CompositionData)this;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// Holds the most fields, and its five operators are where the versions differ. Version 1
    /// copies none of Duration, Reverse, FrameBlendMode, ParentSetTime or ParentSetTimeProperty.
    /// Version 2 adds Duration and Reverse, version 3 adds FrameBlendMode, and versions 4 and 5 add
    /// the ParentSetTime pair and copy the same set as each other.
    /// </summary>
    public class LayerData : ICastAsSerializeType
    {
        public string LayerName = "";
        public string LayerBaseName = "";
        public int ItemCode;
        public int Turn;
        public int ParentItem;
        /// <summary>
        /// Starts at -1 rather than 0. Only the version 4 and 5 conversions carry it, so whatever
        /// it holds is absent from version 1 to 3 copies.
        /// </summary>
        public double ParentSetTime = -1;
        public int InputChildCode;
        public double ResolutionRatio;
        public double Position;
        public double InPoint;
        public double OutPoint;
        /// <summary>
        /// Copied from version 2 onward; the version 1 operator leaves it out.
        /// </summary>
        public double Duration;
        public bool HaveVideo;
        public bool HaveAudio;
        public bool IsImage;
        public bool EnableVideo;
        public bool EnableAudio;
        public bool EnableEffect;
        public bool Shy;
        /// <summary>
        /// Copied from version 2 onward; the version 1 operator leaves it out.
        /// </summary>
        public bool Reverse;
        /// <summary>
        /// Copied from version 3 onward.
        /// </summary>
        public Plugin.Utils.FrameBlendMode FrameBlendMode;
        /// <summary>
        /// Converted together with the layer, using InputData's operator of the same version.
        /// </summary>
        public InputData Input;
        public Plugin.Utils.LayerSwitch Switch;
        /// <summary>
        /// Converted with MaterialData's operator, which reads the material's fields directly, so
        /// this must be non-null before any conversion.
        /// </summary>
        public MaterialData LayerMaterial;
        /// <summary>
        /// Same requirement as LayerMaterial: it is converted with MaterialData's operator and must
        /// be non-null.
        /// </summary>
        public MaterialData InputMaterial;
        /// <summary>
        /// May be null, in which case the converted layer's Effect stays at its default.
        /// </summary>
        public EffectData[] Effect;
        /// <summary>
        /// Copied only by the version 4 and 5 operators, and assigned directly without a
        /// per-version conversion.
        /// </summary>
        public ReadOnlyDictionary<String, Plugin.Interface.PropertyBase> ParentSetTimeProperty;

        /// <summary>
        /// Version 1 form: it copies every layer field except Duration, Reverse, FrameBlendMode,
        /// ParentSetTime and ParentSetTimeProperty.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.LayerData(LayerData data)
        {
            Version1.LayerData rData = new Version1.LayerData();
            // A null Effect array is skipped rather than turned into an empty one.
            if (data.Effect != null)
            {
                rData.Effect = new Version1.EffectData[data.Effect.Length];
                // The loop bound comes from the new target array, whose length was just set to
                // data.Effect.Length, so both arrays are walked over the same range.
                for (int i = 0; i < rData.Effect.Length; i++)
                {
                    // Each effect goes through EffectData's Version1 operator, which copies no
                    // Script, so effect scripts are absent here.
                    rData.Effect[i] = (Version1.EffectData)data.Effect[i];
                }
            }
            rData.EnableAudio = data.EnableAudio;
            rData.EnableEffect = data.EnableEffect;
            rData.EnableVideo = data.EnableVideo;
            rData.HaveAudio = data.HaveAudio;
            rData.HaveVideo = data.HaveVideo;
            rData.InPoint = data.InPoint;
            // The layer's own input is converted to the same version as the layer.
            rData.Input = (Version1.InputData)data.Input;
            rData.InputChildCode = data.InputChildCode;
            // Both materials are converted to Version1, which carries no Script.
            rData.InputMaterial = (Version1.MaterialData)data.InputMaterial;
            rData.IsImage = data.IsImage;
            rData.ItemCode = data.ItemCode;
            rData.LayerBaseName = data.LayerBaseName;
            rData.LayerMaterial = (Version1.MaterialData)data.LayerMaterial;
            rData.LayerName = data.LayerName;
            rData.OutPoint = data.OutPoint;
            rData.ParentItem = data.ParentItem;
            rData.Position = data.Position;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Shy = data.Shy;
            rData.Switch = data.Switch;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Version 2 form: the same fields as version 1, plus Duration and Reverse.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version2.LayerData(LayerData data)
        {
            Version2.LayerData rData = new Version2.LayerData();
            // Duration first appears in this version's copy.
            rData.Duration = data.Duration;
            if (data.Effect != null)
            {
                rData.Effect = new Version2.EffectData[data.Effect.Length];
                for (int i = 0; i < rData.Effect.Length; i++)
                {
                    rData.Effect[i] = (Version2.EffectData)data.Effect[i];
                }
            }
            rData.EnableAudio = data.EnableAudio;
            rData.EnableEffect = data.EnableEffect;
            rData.EnableVideo = data.EnableVideo;
            rData.HaveAudio = data.HaveAudio;
            rData.HaveVideo = data.HaveVideo;
            rData.InPoint = data.InPoint;
            rData.Input = (Version2.InputData)data.Input;
            rData.InputChildCode = data.InputChildCode;
            rData.InputMaterial = (Version2.MaterialData)data.InputMaterial;
            rData.IsImage = data.IsImage;
            rData.ItemCode = data.ItemCode;
            rData.LayerBaseName = data.LayerBaseName;
            rData.LayerMaterial = (Version2.MaterialData)data.LayerMaterial;
            rData.LayerName = data.LayerName;
            rData.OutPoint = data.OutPoint;
            rData.ParentItem = data.ParentItem;
            rData.Position = data.Position;
            rData.ResolutionRatio = data.ResolutionRatio;
            // Reverse first appears in this version's copy.
            rData.Reverse = data.Reverse;
            rData.Shy = data.Shy;
            rData.Switch = data.Switch;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Version 3 form: the version 2 fields plus FrameBlendMode.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version3.LayerData(LayerData data)
        {
            Version3.LayerData rData = new Version3.LayerData();
            rData.Duration = data.Duration;
            if (data.Effect != null)
            {
                rData.Effect = new Version3.EffectData[data.Effect.Length];
                for (int i = 0; i < rData.Effect.Length; i++)
                {
                    rData.Effect[i] = (Version3.EffectData)data.Effect[i];
                }
            }
            rData.EnableAudio = data.EnableAudio;
            rData.EnableEffect = data.EnableEffect;
            rData.EnableVideo = data.EnableVideo;
            // FrameBlendMode is copied from this version onward.
            rData.FrameBlendMode = data.FrameBlendMode;
            rData.HaveAudio = data.HaveAudio;
            rData.HaveVideo = data.HaveVideo;
            rData.InPoint = data.InPoint;
            rData.Input = (Version3.InputData)data.Input;
            rData.InputChildCode = data.InputChildCode;
            rData.InputMaterial = (Version3.MaterialData)data.InputMaterial;
            rData.IsImage = data.IsImage;
            rData.ItemCode = data.ItemCode;
            rData.LayerBaseName = data.LayerBaseName;
            rData.LayerMaterial = (Version3.MaterialData)data.LayerMaterial;
            rData.LayerName = data.LayerName;
            rData.OutPoint = data.OutPoint;
            rData.ParentItem = data.ParentItem;
            rData.Position = data.Position;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Reverse = data.Reverse;
            rData.Shy = data.Shy;
            rData.Switch = data.Switch;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Version 4 form: the version 3 fields plus ParentSetTime and ParentSetTimeProperty.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version4.LayerData(LayerData data)
        {
            Version4.LayerData rData = new Version4.LayerData();
            rData.Duration = data.Duration;
            if (data.Effect != null)
            {
                rData.Effect = new Version4.EffectData[data.Effect.Length];
                for (int i = 0; i < rData.Effect.Length; i++)
                {
                    rData.Effect[i] = (Version4.EffectData)data.Effect[i];
                }
            }
            rData.EnableAudio = data.EnableAudio;
            rData.EnableEffect = data.EnableEffect;
            rData.EnableVideo = data.EnableVideo;
            rData.FrameBlendMode = data.FrameBlendMode;
            rData.HaveAudio = data.HaveAudio;
            rData.HaveVideo = data.HaveVideo;
            rData.InPoint = data.InPoint;
            rData.Input = (Version4.InputData)data.Input;
            rData.InputChildCode = data.InputChildCode;
            rData.InputMaterial = (Version4.MaterialData)data.InputMaterial;
            rData.IsImage = data.IsImage;
            rData.ItemCode = data.ItemCode;
            rData.LayerBaseName = data.LayerBaseName;
            rData.LayerMaterial = (Version4.MaterialData)data.LayerMaterial;
            rData.LayerName = data.LayerName;
            rData.OutPoint = data.OutPoint;
            rData.ParentItem = data.ParentItem;
            // Carries the -1 initial value through unchanged if it was never set.
            rData.ParentSetTime = data.ParentSetTime;
            // Assigned directly, so the copy holds what the source holds, without conversion.
            rData.ParentSetTimeProperty = data.ParentSetTimeProperty;
            rData.Position = data.Position;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Reverse = data.Reverse;
            rData.Shy = data.Shy;
            rData.Switch = data.Switch;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Copies the same fields as version 4. What differs in version 5 comes from the nested
        /// types, since effects and materials now bring their Script along.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version5.LayerData(LayerData data)
        {
            Version5.LayerData rData = new Version5.LayerData();
            rData.Duration = data.Duration;
            if (data.Effect != null)
            {
                rData.Effect = new Version5.EffectData[data.Effect.Length];
                for (int i = 0; i < rData.Effect.Length; i++)
                {
                    rData.Effect[i] = (Version5.EffectData)data.Effect[i];
                }
            }
            rData.EnableAudio = data.EnableAudio;
            rData.EnableEffect = data.EnableEffect;
            rData.EnableVideo = data.EnableVideo;
            rData.FrameBlendMode = data.FrameBlendMode;
            rData.HaveAudio = data.HaveAudio;
            rData.HaveVideo = data.HaveVideo;
            rData.InPoint = data.InPoint;
            rData.Input = (Version5.InputData)data.Input;
            rData.InputChildCode = data.InputChildCode;
            rData.InputMaterial = (Version5.MaterialData)data.InputMaterial;
            rData.IsImage = data.IsImage;
            rData.ItemCode = data.ItemCode;
            rData.LayerBaseName = data.LayerBaseName;
            rData.LayerMaterial = (Version5.MaterialData)data.LayerMaterial;
            rData.LayerName = data.LayerName;
            rData.OutPoint = data.OutPoint;
            rData.ParentItem = data.ParentItem;
            rData.ParentSetTime = data.ParentSetTime;
            rData.ParentSetTimeProperty = data.ParentSetTimeProperty;
            rData.Position = data.Position;
            rData.ResolutionRatio = data.ResolutionRatio;
            rData.Reverse = data.Reverse;
            rData.Shy = data.Shy;
            rData.Switch = data.Switch;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Copies the argument into v and then dispatches exactly like the other classes: 1 to 5
        /// select an operator, and anything else returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            int v = version;
            switch (v)
            {
                case 1:
                    return (Version1.LayerData)this;
                case 2:
                    return (Version2.LayerData)this;
                case 3:
                    return (Version3.LayerData)this;
                case 4:
                    return (Version4.LayerData)this;
                case 5:
                    return (Version5.LayerData)this;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// One effect with its properties. Across the five operators, only version 5 also converts
    /// Script; the dictionaries are shared with the copy, not duplicated.
    /// </summary>
    public class EffectData : ICastAsSerializeType
    {
        /// <summary>
        /// Name and plugin strings start as "", so the copies hold empty strings unless these are
        /// set.
        /// </summary>
        public string EffectName = "";
        public string EffectPlugin = "";
        public Int32 ItemCode;
        public int Turn;
        public bool Enable;
        /// <summary>
        /// Passed to every version as the same reference, with no conversion.
        /// </summary>
        public Object InnerData;
        /// <summary>
        /// Converted with ExpressionData's operator, which reads its fields directly, so this must
        /// be non-null for any version.
        /// </summary>
        public ExpressionData Expression;
        /// <summary>
        /// Assigned by reference in every version, so the source and the copy point to the same
        /// Dictionary and later edits to one show in the other.
        /// </summary>
        public Dictionary<String, Plugin.Interface.PropertyBase> DefaultProperty;
        /// <summary>
        /// Shared the same way as DefaultProperty: the converted effect refers to this same
        /// Dictionary instance.
        /// </summary>
        public Dictionary<String, Plugin.Utils.KeyFrame[]> KeyFrame;
        /// <summary>
        /// Only the version 5 operator reads this. There, each entry is converted into a new
        /// dictionary.
        /// </summary>
        public Dictionary<String, PropertyScriptData> Script;
        /// <summary>
        /// Version 1 form: copies name, plugin, flag, item code, order and dictionaries, and
        /// converts Expression. Script is not copied.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.EffectData(EffectData data)
        {
            Version1.EffectData rData = new Version1.EffectData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.EffectName = data.EffectName;
            rData.EffectPlugin = data.EffectPlugin;
            rData.Enable = data.Enable;
            // The expression is converted to the same version as the effect.
            rData.Expression = (Version1.ExpressionData)data.Expression;
            rData.InnerData = data.InnerData;
            rData.ItemCode = data.ItemCode;
            rData.KeyFrame = data.KeyFrame;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version2 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version2.EffectData(EffectData data)
        {
            Version2.EffectData rData = new Version2.EffectData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.EffectName = data.EffectName;
            rData.EffectPlugin = data.EffectPlugin;
            rData.Enable = data.Enable;
            rData.Expression = (Version2.ExpressionData)data.Expression;
            rData.InnerData = data.InnerData;
            rData.ItemCode = data.ItemCode;
            rData.KeyFrame = data.KeyFrame;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version3 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version3.EffectData(EffectData data)
        {
            Version3.EffectData rData = new Version3.EffectData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.EffectName = data.EffectName;
            rData.EffectPlugin = data.EffectPlugin;
            rData.Enable = data.Enable;
            rData.Expression = (Version3.ExpressionData)data.Expression;
            rData.InnerData = data.InnerData;
            rData.ItemCode = data.ItemCode;
            rData.KeyFrame = data.KeyFrame;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version4 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version4.EffectData(EffectData data)
        {
            Version4.EffectData rData = new Version4.EffectData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.EffectName = data.EffectName;
            rData.EffectPlugin = data.EffectPlugin;
            rData.Enable = data.Enable;
            rData.Expression = (Version4.ExpressionData)data.Expression;
            rData.InnerData = data.InnerData;
            rData.ItemCode = data.ItemCode;
            rData.KeyFrame = data.KeyFrame;
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Version 5 form: the same fields as the earlier versions, plus Script.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version5.EffectData(EffectData data)
        {
            Version5.EffectData rData = new Version5.EffectData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.EffectName = data.EffectName;
            rData.EffectPlugin = data.EffectPlugin;
            rData.Enable = data.Enable;
            rData.Expression = (Version5.ExpressionData)data.Expression;
            rData.InnerData = data.InnerData;
            rData.ItemCode = data.ItemCode;
            rData.KeyFrame = data.KeyFrame;
            // A new dictionary is built instead of sharing the source, because each value must
            // become a Version5.PropertyScriptData.
            rData.Script = new Dictionary<String, Version5.PropertyScriptData>();
            // data.Script must be non-null here, since its Keys are enumerated. An empty source
            // gives an empty dictionary. Keys are copied unchanged, and because they come from a
            // single dictionary, Add never meets a duplicate.
            foreach (String Key1 in data.Script.Keys)
            {
                // Each value goes through PropertyScriptData's Version5 operator, which reads Code
                // and Enable directly, so the values must be non-null.
                rData.Script.Add(Key1, (Version5.PropertyScriptData)data.Script[Key1]);
            }
            rData.Turn = data.Turn;
            return rData;
        }
        /// <summary>
        /// Same dispatch rule as the other classes: 1 to 5 select an operator, and anything else
        /// returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (Version1.EffectData)this;
                case 2:
                    return (Version2.EffectData)this;
                case 3:
                    return (Version3.EffectData)this;
                case 4:
                    return (Version4.EffectData)this;
                case 5:
                    return (Version5.EffectData)this;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// Property data for a layer or its input, used twice by LayerData. Its conversions share the
    /// dictionaries and convert Expression, and only version 5 adds Script.
    /// </summary>
    public class MaterialData : ICastAsSerializeType
    {
        public ExpressionData Expression;
        public Dictionary<String, Plugin.Interface.PropertyBase> DefaultProperty;
        public Dictionary<String, Plugin.Utils.KeyFrame[]> KeyFrame;
        /// <summary>
        /// A string-to-string dictionary, shared by reference with every converted copy.
        /// </summary>
        public Dictionary<String, String> PropertyType;
        /// <summary>
        /// Read only by the version 5 operator; versions 1 to 4 ignore it.
        /// </summary>
        public Dictionary<String, PropertyScriptData> Script;

        /// <summary>
        /// Versions 1 to 4 copy the same four members: DefaultProperty, Expression, KeyFrame and
        /// PropertyType.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.MaterialData(MaterialData data)
        {
            Version1.MaterialData rData = new Version1.MaterialData();
            rData.DefaultProperty = data.DefaultProperty;
            // Expression must be non-null, since its operator reads its fields directly.
            rData.Expression = (Version1.ExpressionData)data.Expression;
            rData.KeyFrame = data.KeyFrame;
            rData.PropertyType = data.PropertyType;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version2 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version2.MaterialData(MaterialData data)
        {
            Version2.MaterialData rData = new Version2.MaterialData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.Expression = (Version2.ExpressionData)data.Expression;
            rData.KeyFrame = data.KeyFrame;
            rData.PropertyType = data.PropertyType;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version3 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version3.MaterialData(MaterialData data)
        {
            Version3.MaterialData rData = new Version3.MaterialData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.Expression = (Version3.ExpressionData)data.Expression;
            rData.KeyFrame = data.KeyFrame;
            rData.PropertyType = data.PropertyType;
            return rData;
        }
        /// <summary>
        /// Same as the Version1 operator, with Version4 types.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version4.MaterialData(MaterialData data)
        {
            Version4.MaterialData rData = new Version4.MaterialData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.Expression = (Version4.ExpressionData)data.Expression;
            rData.KeyFrame = data.KeyFrame;
            rData.PropertyType = data.PropertyType;
            return rData;
        }
        /// <summary>
        /// Version 5 form: the four shared members plus a freshly built Script dictionary.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version5.MaterialData(MaterialData data)
        {
            Version5.MaterialData rData = new Version5.MaterialData();
            rData.DefaultProperty = data.DefaultProperty;
            rData.Expression = (Version5.ExpressionData)data.Expression;
            rData.KeyFrame = data.KeyFrame;
            rData.PropertyType = data.PropertyType;
            // Built entry by entry for the same reason as in EffectData: each value must become a
            // Version5 type.
            rData.Script = new Dictionary<String, Version5.PropertyScriptData>();
            // data.Script must be non-null here. An empty source yields an empty dictionary, and
            // keys stay unique because they come from one dictionary.
            foreach (String Key1 in data.Script.Keys)
            {
                rData.Script.Add(Key1, (Version5.PropertyScriptData)data.Script[Key1]);
            }
            return rData;
        }

        /// <summary>
        /// Same dispatch rule as the other classes: 1 to 5 select an operator, and anything else
        /// returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (Version1.MaterialData)this;
                case 2:
                    return (Version2.MaterialData)this;
                case 3:
                    return (Version3.MaterialData)this;
                case 4:
                    return (Version4.MaterialData)this;
                case 5:
                    return (Version5.MaterialData)this;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// A script entry with its code and an on/off flag. It has a single conversion, to Version5,
    /// which copies both fields.
    /// </summary>
    public class PropertyScriptData : ICastAsSerializeType
    {
        public String Code;
        public bool Enable;

        public static explicit operator NiVE2.Data.Project.Version5.PropertyScriptData(PropertyScriptData data)
        {
            Version5.PropertyScriptData rData = new Version5.PropertyScriptData();
            rData.Code = data.Code;
            rData.Enable = data.Enable;
            return rData;
        }

        /// <summary>
        /// Only version 5 yields an object; every other number, including 1 to 4, returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 5:
                    return (Version5.PropertyScriptData)this;
                default:
                    return null;
            }
        }
    }
    /// <summary>
    /// An expression's code, method, namespaces, references and flag. Its five operators are
    /// identical apart from the target namespace.
    /// </summary>
    public class ExpressionData : ICastAsSerializeType
    {
        /// <summary>
        /// The four string fields start as "", so the copies hold empty strings unless a caller
        /// assigns otherwise.
        /// </summary>
        public string MainCode = "";
        public string Method = "";
        public string UseNamespase = "";
        public string ReferenceAssembly = "";
        public bool Enable;

        /// <summary>
        /// Copies all five fields unchanged; the data has no nested objects to convert.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.Version1.ExpressionData(ExpressionData data)
        {
            Version1.ExpressionData rData = new Version1.ExpressionData();
            rData.Enable = data.Enable;
            rData.MainCode = data.MainCode;
            rData.Method = data.Method;
            rData.ReferenceAssembly = data.ReferenceAssembly;
            rData.UseNamespase = data.UseNamespase;
            return rData;
        }
        public static explicit operator NiVE2.Data.Project.Version2.ExpressionData(ExpressionData data)
        {
            Version2.ExpressionData rData = new Version2.ExpressionData();
            rData.Enable = data.Enable;
            rData.MainCode = data.MainCode;
            rData.Method = data.Method;
            rData.ReferenceAssembly = data.ReferenceAssembly;
            rData.UseNamespase = data.UseNamespase;
            return rData;
        }
        public static explicit operator NiVE2.Data.Project.Version3.ExpressionData(ExpressionData data)
        {
            Version3.ExpressionData rData = new Version3.ExpressionData();
            rData.Enable = data.Enable;
            rData.MainCode = data.MainCode;
            rData.Method = data.Method;
            rData.ReferenceAssembly = data.ReferenceAssembly;
            rData.UseNamespase = data.UseNamespase;
            return rData;
        }
        public static explicit operator NiVE2.Data.Project.Version4.ExpressionData(ExpressionData data)
        {
            Version4.ExpressionData rData = new Version4.ExpressionData();
            rData.Enable = data.Enable;
            rData.MainCode = data.MainCode;
            rData.Method = data.Method;
            rData.ReferenceAssembly = data.ReferenceAssembly;
            rData.UseNamespase = data.UseNamespase;
            return rData;
        }
        public static explicit operator NiVE2.Data.Project.Version5.ExpressionData(ExpressionData data)
        {
            Version5.ExpressionData rData = new Version5.ExpressionData();
            rData.Enable = data.Enable;
            rData.MainCode = data.MainCode;
            rData.Method = data.Method;
            rData.ReferenceAssembly = data.ReferenceAssembly;
            rData.UseNamespase = data.UseNamespase;
            return rData;
        }

        /// <summary>
        /// Same dispatch rule as the other classes: 1 to 5 select an operator, and anything else
        /// returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (Version1.ExpressionData)this;
                case 2:
                    return (Version2.ExpressionData)this;
                case 3:
                    return (Version3.ExpressionData)this;
                case 4:
                    return (Version4.ExpressionData)this;
                case 5:
                    return (Version5.ExpressionData)this;
                default:
                    return null;
            }
        }
    }
}
