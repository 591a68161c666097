/*
 * Converts project data, presets and arbitrary objects to and from binary-formatted bytes, files
 * and in-memory deep copies. Objects implementing ICastAsSerializeType are first turned into a
 * version-specific serializable form with CastAsSerializeType, and on the way back the
 * deserialized ICastAsData becomes working data again through CastAsData. Project files wrap those
 * inner bytes in a DataBox that also records the version, so SaveData writes two layers while
 * LoadData and GetDataVersion read the outer one first. File reads and Deserialize share one
 * DataBinder, which throws for any type outside its allowed set, and the copy and load methods
 * turn any exception inside their try blocks into null or -1.
 */
using System;
using System.Linq;
using NiVE2.Data.Project;

namespace NiVE2.Data
{
    [Serializable]
    public class DataBox
    {
        /// <summary>
        /// Holds the bytes that Serialize produced for the version in DataVersion; LoadData checks
        /// DataVersion against NewestProjectDataVersion before it hands these bytes to Deserialize.
        /// </summary>
        public byte[] SerializedData;
        public int DataVersion;
    }

    [Serializable]
    public class PresetData
    {
        public PresetDataType Type;
        public DataBox Data;
        /// <summary>
        /// Typed as object, so whatever is stored here must be serializable for SavePresetData to
        /// succeed, and its type must pass DataBinder for LoadPresetData to read it back.
        /// </summary>
        public object Identity;
    }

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
        /// Shared by every binder-using reader; DataBinder keeps no per-instance state, since its
        /// only field is static and readonly.
        /// </summary>
        private static readonly DataBinder binder = new DataBinder();

        /// <summary>
        /// データのディープコピーを行います。
        /// </summary>
        public static object DeepCopy(object data)
        {
            if (data != null)
            {
                // The copy is a full round trip through BinaryFormatter, so the result is a new
                // object graph; any failure, such as a type not marked serializable, yields null
                // just as a null input does.
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                object buffer = null;

                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    formatter.Serialize(stream, data);
                    stream.Position = 0;
                    buffer = formatter.Deserialize(stream);
                }
                catch
                {
                    buffer = null;
                }

                // Disposed after the catch rather than in a using block, which works because the
                // catch swallows every exception and this line is reached on both paths.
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
                    // Serializes the version-specific form rather than the object itself; what
                    // comes back must implement ICastAsData, or the cast throws and the copy
                    // becomes null. No binder is set on this path.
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

                    // A null element, or one whose serializable form does not implement
                    // ICastAsData, throws here and makes the whole result null rather than
                    // skipping that element.
                    ICastAsData[] result = Array.ConvertAll(data, x => (ICastAsData)x.CastAsSerializeType(version));

                    formatter.Serialize(stream, result);
                    stream.Position = 0;
                    result = (ICastAsData[])formatter.Deserialize(stream);
                    // ConvertAll keeps the input order, so index i of the result is the copy of
                    // data[i].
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
            // Always writes with NewestProjectDataVersion, currently 5.
            SaveData(data, path, NewestProjectDataVersion);
        }

        /// <summary>
        /// 指定したデータをファイルへ保存します。
        /// </summary>
        public static void SaveData(ProjectData data, string path, int version)
        {
            // The inner bytes carry the version-specific form and the outer DataBox carries the
            // version number, which lets GetDataVersion read the version without decoding the
            // project.
            DataBox data2 = new DataBox();
            data2.DataVersion = version;
            data2.SerializedData = Serialize(data, version);
            // FileMode.Create truncates an existing file; there is no catch here, so serialization
            // or IO errors reach the caller, and a null data throws inside Serialize.
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                formatter.Serialize(stream, data2);
            }
        }

        /// <summary>
        /// 指定したプリセットをファイルへ保存します。
        /// </summary>
        public static void SavePresetData(PresetData data, string path)
        {
            // Writes the PresetData graph directly, with no DataBox and no version conversion.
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
                    formatter.Binder = binder;

                    // Only the outer box is decoded, so the version is returned even for files
                    // newer than this code supports; a missing file, content that is not a
                    // DataBox, or a type the binder rejects all give -1.
                    DataBox data = (DataBox)formatter.Deserialize(stream);

                    return data.DataVersion;
                }
            }
            catch
            {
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
                    formatter.Binder = binder;

                    DataBox data = (DataBox)formatter.Deserialize(stream);

                    // For example, a file saved with version 6 while the newest is 5 returns null,
                    // while a version 3 file is decoded. Deserialize itself returns null on
                    // failure, and a result that is not a ProjectData throws an
                    // InvalidCastException that the catch turns into null.
                    if (data.DataVersion <= NewestProjectDataVersion)
                    {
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
                    formatter.Binder = binder;

                    // The whole preset is read in one pass, so the types inside both Data and
                    // Identity must pass the binder or the load returns null.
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
            // No catch here: a null data or a failing conversion throws to the caller.
            formatter.Serialize(stream, data.CastAsSerializeType(version));

            // ToArray copies the whole buffer whatever the current Position, so no rewind is
            // needed.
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
                // Each element's form must be ICastAsData, otherwise an InvalidCastException
                // reaches the caller; the stored type is ICastAsData[], which is what
                // DeserializeArray casts back to.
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
            // No version conversion; bytes from here are meant for DeserializeObject, which
            // likewise skips CastAsData.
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
                // This is the only one of the three byte-array readers that sets the binder, so
                // bytes from Serialize that contain a type outside DataBinder's set come back as
                // null here.
                formatter.Binder = binder;
                try
                {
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
                    // No binder is set, so types resolve by the formatter's default rules; bytes
                    // not written as ICastAsData[], for instance from Serialize, fail the cast and
                    // give null.
                    ICastAsData[] cast = (ICastAsData[])formatter.Deserialize(stream);

                    object[] result = new object[cast.Length];

                    for (int i = 0; i < cast.Length; i++)
                    {
                        // Converts element by element in order, so result[i] matches the i-th
                        // stored element.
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
                    // Returns the deserialized graph as is, without CastAsData, to match
                    // SerializeObject.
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

    /// <summary>
    /// プロジェクトとプリセットのファイルが持つ型だけを結び付けます。プログラムとプラグインのアセンブリ(プログラムのフォルダ以下)の型と、
    /// フレームワークの型のうちプリミティブ・列挙型・下の一覧の型です。ほかの型は読み込みを止めます。
    /// </summary>
    internal sealed class DataBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Compared against Type.FullName, so generic types appear by definition name with their
        /// backtick arity; IsAllowed reduces constructed generics to their definitions before this
        /// lookup.
        /// </summary>
        private static readonly string[] frameworkTypes = {
            "System.String", "System.Object", "System.UnitySerializationHolder",
            "System.Collections.Generic.List`1", "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.KeyValuePair`2",
            "System.Collections.Generic.GenericEqualityComparer`1", "System.Collections.Generic.ObjectEqualityComparer`1",
            "System.Drawing.Color", "System.Drawing.Size", "System.Drawing.SizeF" };

        /// <summary>
        /// Both names come from the stream; an unresolvable name makes Type.GetType return null,
        /// and the thrown SerializationException stops the Deserialize call, which each calling
        /// method catches.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
                throw new System.Runtime.Serialization.SerializationException(typeName);
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            // Arrays, pointers and by-ref types are judged by their element type, so int[][]
            // reduces to int[] and then to int, which passes as primitive.
            if (type.HasElementType)
                return IsAllowed(type.GetElementType());
            // A constructed generic passes only if its definition and every type argument pass;
            // for example, Dictionary<string, int> passes through the list and the primitive
            // check, but List<System.Version> fails unless System.Version's assembly lies under
            // the base directory.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsAllowed(type.GetGenericTypeDefinition()) && Array.TrueForAll(type.GetGenericArguments(), IsAllowed);
            // The assembly test is a case-insensitive path prefix match on the application base
            // directory, so any assembly loaded from the program folder or its subfolders is
            // accepted as a whole.
            return type.IsPrimitive || type.IsEnum || Array.IndexOf(frameworkTypes, type.FullName) >= 0 ||
                type.Assembly.Location.StartsWith(AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase);
        }
    }
}
