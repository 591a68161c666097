/*
 * Declares conversion of serializable data back into an untyped data object.
 */
namespace NiVE2.Data
{
    /// <summary>
    /// シリアライズ可能なデータをデータに変換をサポートします。
    /// </summary>
    public interface ICastAsData
    {
        object CastAsData();
    }
}
