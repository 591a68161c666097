/*
 * Holds version 1 of the serializable UI settings and turns them into the matching NiVE2.Data.UI
 * classes. Each class defines an explicit conversion that creates a new target object and copies
 * fields across. Each class's CastAsData just runs that conversion and returns the result as
 * object. UIData converts its compositions and its item set, and ItemUIData in turn converts its
 * directory, item and removed arrays element by element, so one cast on the root walks the whole
 * tree. Every array and nested object must be non-null, because the conversions read Length and
 * fields without checking.
 */
namespace NiVE2.Data.UI.Version1
{
    /// <summary>
    /// コンポジッタの設定
    /// </summary>
    [System.Serializable]
    public class UIData : ICastAsData
    {
        /// <summary>
        /// コンポジション
        /// </summary>
        public CompositionUIData[] Composition;
        /// <summary>
        /// アイテムキーパー
        /// </summary>
        public ItemUIData Item;

        /// <summary>
        /// Allocates the result array with the same length as Composition and fills it index by
        /// index, so three compositions become three converted entries in the same order. Item is
        /// converted afterwards through ItemUIData's operator.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.UIData(UIData data)
        {
            NiVE2.Data.UI.UIData result = new NiVE2.Data.UI.UIData();

            result.Composition = new NiVE2.Data.UI.CompositionUIData[data.Composition.Length];

            for (int i = 0; i < data.Composition.Length; i++)
            {
                // A null element still reaches the CompositionUIData operator, which then throws
                // when it reads that element's fields.
                result.Composition[i] = (NiVE2.Data.UI.CompositionUIData)data.Composition[i];
            }


            result.Item = (NiVE2.Data.UI.ItemUIData)data.Item;

            return result;
        }

        /// <summary>
        /// Lets code that only sees ICastAsData obtain the NiVE2.Data.UI form without knowing this
        /// version's types.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.UIData)this;
        }
    }

    /// <summary>
    /// コンポジションの設定
    /// </summary>
    [System.Serializable]
    public class CompositionUIData : ICastAsData
    {
        /// <summary>
        /// コンポジションコード
        /// </summary>
        public int CompositionCode;
        public int Turn;
        /// <summary>
        /// タイムラインの尺度
        /// </summary>
        public float TimelineScale;

        /// <summary>
        /// Copies the three fields unchanged, so a TimelineScale of 1.5 in version 1 stays 1.5 in
        /// the result.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.CompositionUIData(CompositionUIData data)
        {
            NiVE2.Data.UI.CompositionUIData result = new NiVE2.Data.UI.CompositionUIData();

            result.CompositionCode = data.CompositionCode;
            result.TimelineScale = data.TimelineScale;
            result.Turn = data.Turn;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.UI.CompositionUIData)this;
        }
    }


    [System.Serializable]
    public class ItemUIData : ICastAsData
    {
        /// <summary>
        /// アイテム
        /// </summary>
        public ItemElementUIData[] Items;
        /// <summary>
        /// 削除されたアイテム
        /// </summary>
        public ItemElementUIData[] Removed;
        /// <summary>
        /// アイテムのディレクトリー情報
        /// </summary>
        public ItemDirectoryUIData[] Directories;


        /// <summary>
        /// Rebuilds Directories, Items and Removed as new arrays of equal length. Items and Removed
        /// share the ItemElementUIData conversion, so a removed entry keeps every field an active
        /// one would.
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

        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemUIData)this;
        }
    }


    [System.Serializable]
    public class ItemDirectoryUIData : ICastAsData
    {
        /// <summary>
        /// ディレクトリー名
        /// </summary>
        public string Name = "";
        /// <summary>
        /// ディレクトリーの絶対パス
        /// </summary>
        public string Path = "";
        public int Turn;

        /// <summary>
        /// Copies Name, Path and Turn. The strings are assigned as references, so both objects
        /// share them; .NET strings cannot be changed in place.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.ItemDirectoryUIData(ItemDirectoryUIData data)
        {
            NiVE2.Data.UI.ItemDirectoryUIData result = new NiVE2.Data.UI.ItemDirectoryUIData();

            result.Name = data.Name;
            result.Path = data.Path;

            result.Turn = data.Turn;

            return result;
        }

        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemDirectoryUIData)this;
        }
    }


    [System.Serializable]
    public class ItemElementUIData : ICastAsData
    {
        /// <summary>
        /// アイテム名
        /// </summary>
        public string ItemName = "";
        /// <summary>
        /// アイテムの含まれるディレクトリー名
        /// </summary>
        public string ItemDirectory = "";
        /// <summary>
        /// ファイル名
        /// </summary>
        public string Filename = "";
        /// <summary>
        /// データを読み込むインプットプラガインの名前
        /// </summary>
        public string InputPlugin = "";
        public int ChildCode;
        public int Turn;
        public bool HaveVideo;
        public bool HaveAudio;
        public bool IsImage;

        /// <summary>
        /// Copies all nine fields one to one with no conversion, so the result describes the same
        /// file, plugin and media flags as the source.
        /// </summary>
        public static explicit operator NiVE2.Data.UI.ItemElementUIData(ItemElementUIData data)
        {
            NiVE2.Data.UI.ItemElementUIData result = new NiVE2.Data.UI.ItemElementUIData();

            result.ChildCode = data.ChildCode;
            result.Filename = data.Filename;
            result.HaveAudio = data.HaveAudio;
            result.HaveVideo = data.HaveVideo;
            result.InputPlugin = data.InputPlugin;
            result.IsImage = data.IsImage;
            result.ItemDirectory = data.ItemDirectory;
            result.ItemName = data.ItemName;
            result.Turn = data.Turn;

            return result;
        }

        /// <summary>
        /// Returns the converted copy. Later changes to this instance do not reach it, since the
        /// conversion builds a new object.
        /// </summary>
        public object CastAsData()
        {
            return (NiVE2.Data.UI.ItemElementUIData)this;
        }
    }
}
