/*
 * Holds the saved UI state, made up of per-composition timeline data and item area data, and
 * converts it into the serializable Version1 or Version2 form. Each operator converts the
 * composition array element by element and the item data through ItemUIData's operator.
 * CastAsSerializeType selects which operator runs.
 */
namespace NiVE2.Data.UI
{
    /// <summary>
    /// UIデータを格納するクラス
    /// </summary>
    public class UIData : ICastAsSerializeType
    {
        /// <summary>
        /// コンポジションのUIデータ
        /// </summary>
        public CompositionUIData[] Composition = null;

        /// <summary>
        /// アイテムのUIデータ
        /// </summary>
        public ItemUIData Item = null;

        /// <summary>
        /// Composition and Item must both be non-null: the array's length is read directly, and the
        /// Item operator reads Item's arrays.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version1.UIData(UIData data)
        {
            NiVE2.Data.UI.Version1.UIData result = new NiVE2.Data.UI.Version1.UIData();

            result.Composition = new NiVE2.Data.UI.Version1.CompositionUIData[data.Composition.Length];
            for (int i = 0; i < data.Composition.Length; i++)
            {
                result.Composition[i] = (NiVE2.Data.UI.Version1.CompositionUIData)data.Composition[i];
            }

            result.Item = (NiVE2.Data.UI.Version1.ItemUIData)data.Item;

            return result;
        }

        /// <summary>
        /// Follows the same steps into the Version2 types, so it has the same non-null rule for
        /// Composition and Item.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.Version2.UIData(UIData data)
        {
            NiVE2.Data.UI.Version2.UIData result = new NiVE2.Data.UI.Version2.UIData();

            result.Composition = new NiVE2.Data.UI.Version2.CompositionUIData[data.Composition.Length];
            for (int i = 0; i < data.Composition.Length; i++)
            {
                result.Composition[i] = (NiVE2.Data.UI.Version2.CompositionUIData)data.Composition[i];
            }

            result.Item = (NiVE2.Data.UI.Version2.ItemUIData)data.Item;

            return result;
        }

        /// <summary>
        /// Picks the operator by version number. Any other number returns null.
        /// </summary>
        public object CastAsSerializeType(int version)
        {
            switch (version)
            {
                case 1:
                    return (NiVE2.Data.UI.Version1.UIData)this;
                case 2:
                    return (NiVE2.Data.UI.Version2.UIData)this;
            }

            return null;
        }
    }
}
