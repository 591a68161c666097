/*
 * Holds the item area's UI state in the serializable Version2 form and converts it back into
 * NiVE2.Data.UI.ItemUIData. It rebuilds the three arrays by converting each element through the
 * element types' operators.
 */
using System;

namespace NiVE2.Data.UI.Version2
{
    /// <summary>
    /// アイテムのUIに関するデータを格納するクラス
    /// </summary>
    [Serializable]
    public class ItemUIData : ICastAsData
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
        /// Directories, Items and Removed must all be non-null. An empty array yields an empty
        /// array, and element i of each source array becomes element i of the new one.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.ItemUIData(ItemUIData data)
        {
            NiVE2.Data.UI.ItemUIData result = new NiVE2.Data.UI.ItemUIData();

            result.Directories = new NiVE2.Data.UI.ItemDirectoryUIData[data.Directories.Length];
            for (int i = 0; i < data.Directories.Length; i++)
            {
                result.Directories[i] = (NiVE2.Data.UI.ItemDirectoryUIData)data.Directories[i];
            }
            result.Items = new NiVE2.Data.UI.ItemElementUIData[data.Items.Length];
            for (int i = 0; i < data.Items.Length; i++)
            {
                result.Items[i] = (NiVE2.Data.UI.ItemElementUIData)data.Items[i];
            }
            result.Removed = new NiVE2.Data.UI.ItemElementUIData[data.Removed.Length];
            for (int i = 0; i < data.Removed.Length; i++)
            {
                result.Removed[i] = (NiVE2.Data.UI.ItemElementUIData)data.Removed[i];
            }

            return result;
        }

        /// <summary>
        /// Returns the converted item data as object through ICastAsData.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemUIData)this;
        }
    }
}
