/*
 * Holds one composition as stored in the Version1 project format and turns it into
 * NiVE2.Data.Project.CompositionData through an explicit conversion. The operator copies the
 * scalar fields, converts each layer through the LayerData operator and the renderer data through
 * the RendererData operator, and passes Setting across as is. CastAsData runs that same conversion
 * and returns the result as object.
 */
using System;
using NiVE2.Utils;
using NiVE2.Data.Project;

namespace NiVE2.Data.Project.Version1
{
    [Serializable]
    public class CompositionData : ICastAsData
    {
        /// <summary>
        /// アイテムの識別コード
        /// </summary>
        public int ItemCode = 0;

        /// <summary>
        /// コンポジションのネーム
        /// </summary>
        /// <remarks>1.05から互換性なし</remarks>
        public string CompositionName = "";

        /// <summary>
        /// コンポジションの解像度倍率
        /// </summary>
        public double ResolutionRatio = 0;

        /// <summary>
        /// フレームブレンド処理のオン・オフ
        /// </summary>
        public bool EnableFrameBlend = false;

        /// <summary>
        /// モーションブラー処理のオン・オフ
        /// </summary>
        public bool EnableMotionBlur = false;

        /// <summary>
        /// シャイ処理のオン・オフ
        /// </summary>
        public bool EnableShy = false;

        /// <summary>
        /// コンポジションの設定
        /// </summary>
        public CompositionSetting Setting = null;

        /// <summary>
        /// コンポジションのレンダラーデータ
        /// </summary>
        public RendererData RendererData = null;

        /// <summary>
        /// レイヤーデータ
        /// </summary>
        public LayerData[] Layer = null;

        /// <summary>
        /// Builds a fresh target object from data. Both data and its RendererData must be non-null,
        /// because each operator reads fields from its argument without checking it.
        /// </summary>
        public static explicit operator NiVE2.Data.Project.CompositionData(CompositionData data)
        {
            NiVE2.Data.Project.CompositionData result = new NiVE2.Data.Project.CompositionData();

            result.CompositionName = data.CompositionName;
            result.EnableFrameBlend = data.EnableFrameBlend;
            result.EnableMotionBlur = data.EnableMotionBlur;
            result.EnableShy = data.EnableShy;
            result.ItemCode = data.ItemCode;


            // A null Layer array is skipped, so result.Layer keeps whatever the target type starts
            // with. An empty array becomes a new empty array.
            if (data.Layer != null)
            {
                result.Layer = new NiVE2.Data.Project.LayerData[data.Layer.Length];
                for (int i = 0; i < data.Layer.Length; i++)
                {
                    // Each layer is converted on its own, so with three layers element i of the
                    // source becomes element i of a new length-three array. A null element makes
                    // its conversion throw.
                    result.Layer[i] = (NiVE2.Data.Project.LayerData)data.Layer[i];
                }
            }
            
            result.RendererData = (NiVE2.Data.Project.RendererData)data.RendererData;
            result.ResolutionRatio = data.ResolutionRatio;
            // Setting is assigned directly, with no conversion step, unlike RendererData and the
            // layers.
            result.Setting = data.Setting;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.Project.CompositionData)this;
        }
    }
}
