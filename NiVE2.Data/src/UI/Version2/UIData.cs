/*
 * Holds the saved UI state in the serializable Version2 form and converts it back into
 * NiVE2.Data.UI.UIData, passing each composition entry and the item data through their own
 * operators.
 */
using System;

namespace NiVE2.Data.UI.Version2
{
    /// <summary>
    /// UIデータを格納するクラス
    /// </summary>
    [Serializable]
    public class UIData : ICastAsData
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
        /// Composition and Item must both be set, because neither is checked for null before use.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.UIData(UIData data)
        {
            NiVE2.Data.UI.UIData result = new NiVE2.Data.UI.UIData();

            result.Composition = new NiVE2.Data.UI.CompositionUIData[data.Composition.Length];
            for (int i = 0; i < data.Composition.Length; i++)
            {
                result.Composition[i] = (NiVE2.Data.UI.CompositionUIData)data.Composition[i];
            }

            result.Item = (NiVE2.Data.UI.ItemUIData)data.Item;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.UI.UIData)this;
        }
    }
}
