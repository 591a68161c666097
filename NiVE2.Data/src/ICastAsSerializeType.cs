/*
 * Declares conversion of data into a serializable form selected by version.
 */
namespace NiVE2.Data
{
    /// <summary>
    /// データをシリアライズ可能なデータに変換をサポートします。
    /// </summary>
    public interface ICastAsSerializeType
    {
        object CastAsSerializeType(int version);
    }

}
