/*
 * Holds a composition's timeline UI state and converts it into the serializable Version1 or
 * Version2 form. CastAsSerializeType picks the target by version number and runs the matching
 * explicit operator.
 */
namespace NiVE2.Data.UI
{
    /// <summary>
    /// コンポジションのUIに関するデータを格納するクラス
    /// </summary>
    public class CompositionUIData : ICastAsSerializeType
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

        /// <summary>
        /// ShowFrameTimeMode is not set on the Version1 object; only CompositionCode, TimelineScale
        /// and Turn are carried over.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version1.CompositionUIData(CompositionUIData data)
        {
            return new NiVE2.Data.UI.Version1.CompositionUIData()
            {
                CompositionCode = data.CompositionCode,
                TimelineScale = data.TimelineScale,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// All four fields, including ShowFrameTimeMode, are copied into the Version2 object.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version2.CompositionUIData(CompositionUIData data)
        {
            return new NiVE2.Data.UI.Version2.CompositionUIData()
            {
                CompositionCode = data.CompositionCode,
                ShowFrameTimeMode = data.ShowFrameTimeMode,
                TimelineScale = data.TimelineScale,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// Version 1 and version 2 map to their conversions. Any other number, such as 0 or 3,
        /// falls out of the switch and returns null instead of throwing.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (NiVE2.Data.UI.Version1.CompositionUIData)this;
                case 2:
                    return (NiVE2.Data.UI.Version2.CompositionUIData)this;
            }

            return null;
        }
    }
}
