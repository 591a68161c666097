/*
 * An immutable record of one scan finding: the refused type, the method in which it was found and
 * the RefuseCause. ExpressionAssembly returns it, and TypeRefuseException stores it and picks its
 * message from Cause.
 */
using System;
using System.Reflection;


namespace NiVE2.CodeDom.Expression
{
    /// <summary>
    /// GeneratedAssemblyで追跡した、指定された名前空間を使用しているクラスや、属性を指定しています。
    /// </summary>
    [Serializable()]
    public class RefuseType
    {
        /// <summary>
        /// When a finding comes from a base type, interface or return type, this holds the type
        /// that was judged, which can differ from the type that declares m.
        /// </summary>
        private Type t;
        private MethodBase m;
        private RefuseCause c;

        /// <summary>
        /// RefuseTypeのインスタンスを初期化します。
        /// </summary>
        /// <param name="type">使用を禁止している型</param>
        /// <param name="method">型を使用してるメソッド</param>
        /// <param name="cause">使用を禁止した理由</param>
        public RefuseType(Type type, MethodBase method, RefuseCause cause)
        {
            t = type;
            m = method;
            c = cause;
        }

        /// <summary>
        /// 使用を禁止している型を取得します。
        /// </summary>
        public Type Type
        {
            get { return t; }
        }

        /// <summary>
        /// 型を使用しているメソッドの情報を取得します。
        /// </summary>
        public MethodBase Method
        {
            get { return m; }
        }

        /// <summary>
        /// 使用を禁止した理由を取得します。
        /// </summary>
        public RefuseCause Cause
        {
            get { return c; }
        }
    }
}
