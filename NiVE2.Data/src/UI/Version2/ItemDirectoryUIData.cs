/*
 * Holds one item-area directory in the serializable Version2 form and converts it back into
 * NiVE2.Data.UI.ItemDirectoryUIData by copying Name, Path and Turn.
 */
using System;

namespace NiVE2.Data.UI.Version2
{
    /// <summary>
    /// アイテムエリアのディレクトリに関するUIデータを格納するクラス
    /// </summary>
    [Serializable]
    public class ItemDirectoryUIData : ICastAsData
    {
        /// <summary>
        /// ディレクトリ名
        /// </summary>
        public string Name = "";
        /// <summary>
        /// 階層
        /// </summary>
        public int Turn = 0;
        /// <summary>
        /// パス
        /// </summary>
        public string Path = "";

        public static explicit operator NiVE2.Data.UI.ItemDirectoryUIData(ItemDirectoryUIData data)
        {
            return new NiVE2.Data.UI.ItemDirectoryUIData()
            {
                Name = data.Name,
                Path = data.Path,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// Returns that conversion as object through ICastAsData.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemDirectoryUIData)this;
        }
    }
}
