/*
 * Holds one item of the item area, with its name, code, directory, file, input plugin and media
 * flags, and converts it into the serializable Version1 or Version2 form. Both operators copy the
 * same nine fields. CastAsSerializeType picks the operator by version number.
 */
namespace NiVE2.Data.UI
{
    /// <summary>
    /// アイテムの要素のUIに関するデータを格納するクラス
    /// </summary>
    public class ItemElementUIData : ICastAsSerializeType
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
        /// Creates a new Version1 object with every field copied by name. data must be non-null
        /// because each field is read directly.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version1.ItemElementUIData(ItemElementUIData data)
        {
            return new NiVE2.Data.UI.Version1.ItemElementUIData()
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
        /// Performs the same field-by-field copy, this time into a new Version2 object.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version2.ItemElementUIData(ItemElementUIData data)
        {
            return new NiVE2.Data.UI.Version2.ItemElementUIData()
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
        /// A version of 1 or 2 selects the matching operator. Any other value falls through the
        /// switch and returns null, so the result must be checked before use.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (NiVE2.Data.UI.Version1.ItemElementUIData)this;
                case 2:
                    return (NiVE2.Data.UI.Version2.ItemElementUIData)this;
            }

            return null;
        }
    }
}
