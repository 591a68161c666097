/*
 * Holds a composition's timeline UI state in the serializable Version2 form and converts it back
 * into NiVE2.Data.UI.CompositionUIData, copying all four fields including ShowFrameTimeMode.
 */
using System;

namespace NiVE2.Data.UI.Version2
{
    /// <summary>
    /// コンポジションのUIに関するデータを格納するクラス
    /// </summary>
    [Serializable]
    public class CompositionUIData : ICastAsData
    {
        /// <summary>
        /// コンポジションのコード
        /// </summary>
        public int CompositionCode = 0;

        /// <summary>
        /// 階層
        /// </summary>
        public int Turn = 0;

        /// <summary>
        /// タイムラインのスケール
        /// </summary>
        public float TimelineScale = 0;

        public bool ShowFrameTimeMode = false;

        public static explicit operator NiVE2.Data.UI.CompositionUIData(CompositionUIData data)
        {
            return new NiVE2.Data.UI.CompositionUIData()
            {
                CompositionCode = data.CompositionCode,
                ShowFrameTimeMode = data.ShowFrameTimeMode,
                TimelineScale = data.TimelineScale,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// Returns the converted object through ICastAsData. This is the reverse direction of
        /// CastAsSerializeType(2) on the NiVE2.Data.UI type.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.CompositionUIData)this;
        }
    }
}
