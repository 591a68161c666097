/*
 * Holds one directory of the item area and converts it into the serializable Version1 or Version2
 * form, copying Name, Path and Turn in both cases. CastAsSerializeType chooses the form by version
 * number.
 */
namespace NiVE2.Data.UI
{
    /// <summary>
    /// アイテムエリアのディレクトリに関するUIデータを格納するクラス
    /// </summary>
    public class ItemDirectoryUIData : ICastAsSerializeType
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

        /// <summary>
        /// data must be non-null, since each field is read from it directly.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version1.ItemDirectoryUIData(ItemDirectoryUIData data)
        {
            return new NiVE2.Data.UI.Version1.ItemDirectoryUIData()
            {
                Name = data.Name,
                Path = data.Path,
                Turn = data.Turn
            };
        }

        public static explicit operator NiVE2.Data.UI.Version2.ItemDirectoryUIData(ItemDirectoryUIData data)
        {
            return new NiVE2.Data.UI.Version2.ItemDirectoryUIData()
            {
                Name = data.Name,
                Path = data.Path,
                Turn = data.Turn
            };
        }

        /// <summary>
        /// Any version other than 1 or 2 leaves the switch unmatched, so a caller passing 3 gets
        /// null back.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (NiVE2.Data.UI.Version1.ItemDirectoryUIData)this;
                case 2:
                    return (NiVE2.Data.UI.Version2.ItemDirectoryUIData)this;
            }

            return null;
        }
    }
}
