/*
 * Holds one item-area element in the serializable Version2 form and converts it back into
 * NiVE2.Data.UI.ItemElementUIData. The operator copies all nine fields by name into a new object,
 * and CastAsData returns that object typed as object.
 */
using System;

namespace NiVE2.Data.UI.Version2
{
    /// <summary>
    /// アイテムの要素のUIに関するデータを格納するクラス
    /// </summary>
    [Serializable]
    public class ItemElementUIData : ICastAsData
    {
        /// <summary>
        /// アイテムの名前
        /// </summary>
        public string ItemName = "";
        /// <summary>
        /// アイテムのコード
        /// </summary>
        public int ChildCode = 0;
        /// <summary>
        /// アイテムエリアのディレクトリ
        /// </summary>
        public string ItemDirectory = "";
        /// <summary>
        /// 階層
        /// </summary>
        public int Turn = 0;
        /// <summary>
        /// ファイルパス
        /// </summary>
        public string Filename = "";
        /// <summary>
        /// ビデオの利用可能状態
        /// </summary>
        public bool HaveVideo = false;
        /// <summary>
        /// オーディオの利用可能状態
        /// </summary>
        public bool HaveAudio = false;
        /// <summary>
        /// アイテムエリアのアイコンが画像であるか
        /// </summary>
        public bool IsImage = false;
        /// <summary>
        /// アイテムが利用しているインプットプラグイン
        /// </summary>
        public string InputPlugin = "";

        /// <summary>
        /// data must be non-null, since every field is read from it directly.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.ItemElementUIData(ItemElementUIData data)
        {
            return new NiVE2.Data.UI.ItemElementUIData()
            {
                ChildCode = data.ChildCode,
                Filename = data.Filename,
                HaveAudio = data.HaveAudio,
                HaveVideo = data.HaveVideo,
                InputPlugin = data.InputPlugin,
                IsImage = data.IsImage,
                ItemDirectory = data.ItemDirectory,
                ItemName = data.ItemName,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// Gives the NiVE2.Data.UI form of this element to code that sees it only as ICastAsData.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemElementUIData)this;
        }
    }
}
