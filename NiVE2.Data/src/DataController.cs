using System;
using System.Linq;
using NiVE2.Data.Project;

namespace NiVE2.Data
{
    /// <summary>
    /// Envelope written by SaveData. The version sits outside the payload so GetDataVersion can
    /// read it without decoding the project itself.
    /// </summary>
    [Serializable]
    public class DataBox
    {
        /// <summary>
        /// Nested BinaryFormatter output of the versioned form made by Serialize, not of
        /// ProjectData itself.
        /// </summary>
        public byte[] SerializedData;
        /// <summary>
        /// LoadData rejects the file when this is above NewestProjectDataVersion.
        /// </summary>
        public int DataVersion;
    }

    /// <summary>
    /// Preset files hold this object directly, with no DataBox around it, so GetDataVersion returns
    /// -1 for them.
    /// </summary>
    [Serializable]
    public class PresetData
    {
        public PresetDataType Type;
        public DataBox Data;
        public object Identity;
    }

    /// <summary>
    /// Saved presets store these values, so existing members must keep their numbers.
    /// </summary>
    [Serializable]
    public enum PresetDataType
    {
        None = 0,
        Effect = 1,
        Property = 2,
        Expression = 3,
    }

    public static class DataController
    {
        #region DeepコピーInterface->Interfaceのキャスト用メソッド

        private static Converter<ICastAsData, object> minwayConvert;

        #endregion

        /// <summary>
        /// データのディープコピーを行います。
        /// </summary>
        public static object DeepCopy(object data)
        {
            // A null input and a failed round trip both return null, so callers cannot tell them
            // apart.
            if (data != null)
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                object buffer = null;

                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // Any member that is not serializable throws here, and the catch turns that
                    // into null.
                    formatter.Serialize(stream, data);
                    stream.Position = 0;
                    buffer = formatter.Deserialize(stream);
                }
                catch
                {
                    buffer = null;
                }

                // The catch swallows every exception, so this line is always reached and the
                // stream is always disposed.
                stream.Dispose();
                return buffer;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// シリアライズ可能・インターフェイスキャストをデータに変換し、ディープコピーを行います。キャストエラーはnullを返します。
        /// </summary>
        public static object DeepCopy(ICastAsSerializeType data, int version)
        {
            if (data != null)
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                object buffer = null;

                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The versioned form must come back as ICastAsData after deserializing, or the
                    // cast below throws and null is returned.
                    formatter.Serialize(stream, data.CastAsSerializeType(version));
                    stream.Position = 0;
                    buffer = ((ICastAsData)formatter.Deserialize(stream)).CastAsData();
                }
                catch
                {
                    buffer = null;
                }

                stream.Dispose();
                return buffer;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// シリアライズ可能・インターフェイスキャストをデータに変換し、ディープコピーを行います。キャストエラーはnullを返します。
        /// </summary>
        public static object[] DeepCopy(ICastAsSerializeType[] data, int version)
        {
            if (data != null)
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                object[] buffer = null;

                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    ICastAsData[] result = Array.ConvertAll(data, x => (ICastAsData)x.CastAsSerializeType(version));

                    // The whole array goes through one Serialize call, so objects shared between
                    // elements stay shared in the copy. A null element throws in the conversion
                    // above and makes the whole result null. An empty array gives an empty array.
                    formatter.Serialize(stream, result);
                    stream.Position = 0;
                    result = (ICastAsData[])formatter.Deserialize(stream);
                    buffer = Array.ConvertAll(result, x => x.CastAsData());
                }
                catch
                {
                    buffer = null;
                }

                stream.Dispose();
                return buffer;
            }
            else
            {
                return null;
            }
        }



        /// <summary>
        /// 指定したデータをファイルへ保存します。最新バージョンを使用します。
        /// </summary>
        public static void SaveData(ProjectData data, string path)
        {
            SaveData(data, path, NewestProjectDataVersion);
        }

        /// <summary>
        /// 指定したデータをファイルへ保存します。
        /// </summary>
        public static void SaveData(ProjectData data, string path, int version)
        {
            // FileMode.Create truncates an existing file before anything is written. Exceptions
            // are not caught here, so they reach the caller.
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                DataBox data2 = new DataBox();
                data2.DataVersion = version;
                // The payload is serialized first so the box can carry it as plain bytes.
                data2.SerializedData = Serialize(data, version);

                formatter.Serialize(stream, data2);
            }
        }

        /// <summary>
        /// 指定したプリセットをファイルへ保存します。
        /// </summary>
        public static void SavePresetData(PresetData data, string path)
        {
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, data);
            }
        }


        /// <summary>
        /// 指定したファイルからデータのバージョンを取得します。存在しない場合は-1を返します。
        /// </summary>
        public static int GetDataVersion(string path)
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    DataBox data = (DataBox)formatter.Deserialize(stream);

                    return data.DataVersion;
                }
            }
            catch
            {
                // Also reached for a missing file, a file that does not deserialize, and a file
                // whose root is not a DataBox, such as a preset.
                return -1;
            }
        }

        /// <summary>
        /// 指定したファイルからデータを取得します。失敗した場合はnullを返します。
        /// </summary>
        public static ProjectData LoadData(string path)
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    DataBox data = (DataBox)formatter.Deserialize(stream);

                    // Older versions are accepted. The stored types turn themselves into current
                    // data through CastAsData inside Deserialize.
                    if (data.DataVersion <= NewestProjectDataVersion)
                    {
                        // Deserialize already returns null on failure. A result that is not
                        // ProjectData throws InvalidCastException, and the catch below turns that
                        // into null.
                        return (ProjectData)Deserialize(data.SerializedData);
                    }
                    else
                    {
                        //互換性なし
                        return null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 指定したファイルからプリセットを取得します。失敗した場合はnullを返します。
        /// </summary>
        public static PresetData LoadPresetData(string path)
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    return (PresetData)formatter.Deserialize(stream);
                }
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// 指定したICastAsSerializeを指定したバージョンでシリアライズを行い、シリアライズ可能オブジェクトをバイト配列に変換して返します。
        /// </summary>
        public static byte[] Serialize(ICastAsSerializeType data, int version)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // Unlike Deserialize, nothing is caught here, so a null data or a failed serialization
            // throws to the caller.
            formatter.Serialize(stream, data.CastAsSerializeType(version));

            byte[] result = stream.ToArray();

            stream.Dispose();

            return result;
        }

        /// <summary>
        /// 指定したICastAsSerializeを指定したバージョンでシリアライズを行い、シリアライズ可能オブジェクトをバイト配列に変換して返します。
        /// </summary>
        public static byte[] SerializeArray(ICastAsSerializeType[] data, int version)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            ICastAsData[] cast = new ICastAsData[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Each element's versioned form must implement ICastAsData so that
                // DeserializeArray can cast the root back to ICastAsData[].
                cast[i] = (ICastAsData)data[i].CastAsSerializeType(version);
            }

            formatter.Serialize(stream, cast);

            byte[] result = stream.ToArray();

            stream.Dispose();

            return result;
        }

        /// <summary>
        /// 指定したデータをそのままシリアライズを行い、シリアライズ可能オブジェクトをバイト配列に変換して返します。
        /// </summary>
        public static byte[] SerializeObject(object data)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // No version conversion. Read this back with DeserializeObject, because Deserialize
            // expects an ICastAsData root.
            formatter.Serialize(stream, data);

            byte[] result = stream.ToArray();

            stream.Dispose();

            return result;
        }

        /// <summary>
        /// 指定したバイト配列をシリアライズデータに変換し、デシリアライズを行い、返します。
        /// </summary>
        public static object Deserialize(byte[] data)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                try
                {
                    // The root must be the versioned form written by Serialize. Output of
                    // SerializeObject whose root is not ICastAsData fails the cast and gives null.
                    return ((ICastAsData)formatter.Deserialize(stream)).CastAsData();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 指定したバイト配列をシリアライズデータに変換し、デシリアライズを行い、返します。
        /// </summary>
        public static object[] DeserializeArray(byte[] data)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                try
                {
                    // Only an array written by SerializeArray matches this cast. A null element
                    // throws below, and then the whole call returns null.
                    ICastAsData[] cast = (ICastAsData[])formatter.Deserialize(stream);

                    object[] result = new object[cast.Length];

                    for (int i = 0; i < cast.Length; i++)
                    {
                        result[i] = ((ICastAsData)cast[i]).CastAsData();
                    }

                    return result;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 指定したバイト配列をシリアライズデータに変換し、デシリアライズを行い、返します。
        /// </summary>
        public static object DeserializeObject(byte[] data)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                try
                {
                    return formatter.Deserialize(stream);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// プロジェクトデータの最新バージョン
        /// </summary>
        public static readonly int NewestProjectDataVersion = 5;
        /// <summary>
        /// UIデータの最新バージョン
        /// </summary>
        public static readonly int NewestUIDataVersion = 2;
    }
}
