/*
 * Holds one layer as stored in the Version2 project format, including Duration and Reverse, and
 * converts it into NiVE2.Data.Project.LayerData. The operator converts the effect array element by
 * element, runs Input and both materials through their own operators, and copies the scalar fields
 * and Switch directly. CastAsData exposes that conversion through ICastAsData.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version2
{
    [Serializable]
    public class LayerData : ICastAsData
    {
        public int ItemCode = 0;

        public string LayerName = "";

        public string LayerBaseName = "";

        public int Turn = 0;

        public int ParentItem = 0;
        
        public int InputChildCode = 0;

        public double ResolutionRatio = 0;

        public double Position = 0;

        public double InPoint = 0;

        public double OutPoint = 0;

        public double Duration = 0;

        public bool HaveVideo = false;

        public bool HaveAudio = false;

        public bool IsImage = false;

        public bool EnableVideo = false;

        public bool EnableAudio = false;

        public bool EnableEffect = false;

        public bool Shy = false;

        public bool Reverse = false;

        public InputData Input = null;

        public LayerSwitch Switch = null;

        public MaterialData LayerMaterial = null;

        public MaterialData InputMaterial = null;

        public EffectData[] Effect = null;

        /// <summary>
        /// Input, InputMaterial and LayerMaterial must be non-null, as must every effect element
        /// and each material's Expression, because each nested operator reads fields of its
        /// argument.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.LayerData(LayerData data) 
        {
            NiVE2.Data.Project.LayerData result = new NiVE2.Data.Project.LayerData();

            // Duration is assigned first. Its place in the sequence has no effect, since each
            // assignment touches a different field.
            result.Duration = data.Duration;

            // A null Effect array is skipped. Three effects yield a new array of three, each
            // converted at its own index.
            if (data.Effect != null)
            {
                result.Effect = new NiVE2.Data.Project.EffectData[data.Effect.Length];
                for (int i = 0; i < result.Effect.Length; i++)
                {
                    result.Effect[i] = (NiVE2.Data.Project.EffectData)data.Effect[i];
                }
            }
            result.EnableAudio = data.EnableAudio;
            result.EnableEffect = data.EnableEffect;
            result.EnableVideo = data.EnableVideo;
            result.HaveAudio = data.HaveAudio;
            result.HaveVideo = data.HaveVideo;
            result.InPoint = data.InPoint;
            result.Input = (NiVE2.Data.Project.InputData)data.Input;
            result.InputChildCode = data.InputChildCode;
            result.InputMaterial = (NiVE2.Data.Project.MaterialData)data.InputMaterial;
            result.IsImage = data.IsImage;
            result.ItemCode = data.ItemCode;
            result.LayerBaseName = data.LayerBaseName;
            result.LayerMaterial = (NiVE2.Data.Project.MaterialData)data.LayerMaterial;
            result.LayerName = data.LayerName;
            result.OutPoint = data.OutPoint;
            result.ParentItem = data.ParentItem;
            result.Position = data.Position;
            result.ResolutionRatio = data.ResolutionRatio;
            result.Reverse = data.Reverse;
            result.Shy = data.Shy;
            // Switch is copied as is, without conversion.
            result.Switch = data.Switch;
            result.Turn = data.Turn;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.LayerData)this;
        }
    }
}
