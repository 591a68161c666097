/*
 * Holds the item area's UI state, meaning the current items, removed items and directories, and
 * converts it into the serializable Version1 or Version2 form. Each operator builds new arrays of
 * the same lengths and converts every element through the element types' own operators.
 * CastAsSerializeType chooses the form by version number.
 */
namespace NiVE2.Data.UI
{
    /// <summary>
    /// アイテムのUIに関するデータを格納するクラス
    /// </summary>
    public class ItemUIData : ICastAsSerializeType
    {

        /// <summary>
        /// アイテムの要素の配列
        /// </summary>
        public ItemElementUIData[] Items = null;
        /// <summary>
        /// 削除されたアイテムの情報
        /// </summary>
        public ItemElementUIData[] Removed = null;
        /// <summary>
        /// アイテムエリアのディレクトリ
        /// </summary>
        public ItemDirectoryUIData[] Directories = null;

        /// <summary>
        /// Directories, Items and Removed are read without null checks, so all three must be set
        /// before conversion, even if empty. An empty array gives an empty result array.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version1.ItemUIData(ItemUIData data)
        {
            NiVE2.Data.UI.Version1.ItemUIData result = new NiVE2.Data.UI.Version1.ItemUIData();

            result.Directories = new NiVE2.Data.UI.Version1.ItemDirectoryUIData[data.Directories.Length];
            for (int i = 0; i < data.Directories.Length; i++)
            {
                // Index order is kept: with two directories, result.Directories[0] and [1] are the
                // conversions of data.Directories[0] and [1]. A null element throws in its
                // operator.
                result.Directories[i] = (NiVE2.Data.UI.Version1.ItemDirectoryUIData)data.Directories[i];
            }
            result.Items = new NiVE2.Data.UI.Version1.ItemElementUIData[data.Items.Length];
            for (int i = 0; i < data.Items.Length; i++)
            {
                result.Items[i] = (NiVE2.Data.UI.Version1.ItemElementUIData)data.Items[i];
            }
            result.Removed = new NiVE2.Data.UI.Version1.ItemElementUIData[data.Removed.Length];
            for (int i = 0; i < data.Removed.Length; i++)
            {
                result.Removed[i] = (NiVE2.Data.UI.Version1.ItemElementUIData)data.Removed[i];
            }

            return result;
        }

        /// <summary>
        /// Performs the same three-array conversion into the Version2 types, with the same rule
        /// that no array may be null.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version2.ItemUIData(ItemUIData data)
        {
            NiVE2.Data.UI.Version2.ItemUIData result = new NiVE2.Data.UI.Version2.ItemUIData();

            result.Directories = new NiVE2.Data.UI.Version2.ItemDirectoryUIData[data.Directories.Length];
            for (int i = 0; i < data.Directories.Length; i++)
            {
                result.Directories[i] = (NiVE2.Data.UI.Version2.ItemDirectoryUIData)data.Directories[i];
            }
            result.Items = new NiVE2.Data.UI.Version2.ItemElementUIData[data.Items.Length];
            for (int i = 0; i < data.Items.Length; i++)
            {
                result.Items[i] = (NiVE2.Data.UI.Version2.ItemElementUIData)data.Items[i];
            }
            result.Removed = new NiVE2.Data.UI.Version2.ItemElementUIData[data.Removed.Length];
            for (int i = 0; i < data.Removed.Length; i++)
            {
                result.Removed[i] = (NiVE2.Data.UI.Version2.ItemElementUIData)data.Removed[i];
            }

            return result;
        }

        public object CastAsSerializeType(int version)
        {
            // Versions other than 1 or 2 return null.
            switch (version)
            {
                case 1:
                    return (NiVE2.Data.UI.Version1.ItemUIData)this;
                case 2:
                    return (NiVE2.Data.UI.Version2.ItemUIData)this;
            }

            return null;
        }
    }
}
