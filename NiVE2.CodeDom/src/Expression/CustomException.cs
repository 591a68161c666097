/*
 * Three serializable exceptions for the expression compiler: CompileException wraps compiler text
 * behind a fixed header line, TypeRefuseException carries the RefuseType finding and turns its
 * Cause into a message, and ExpressionException records the failing item and its parent together
 * with the inner exception. For each class, the serialization constructor reads back the same keys
 * that its GetObjectData writes, so the key strings in each pair must stay identical.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace NiVE2.CodeDom.Expression
{
    /// <summary>
    /// コンパイラーのエラーを通知します。
    /// </summary>
    [Serializable]
    public class CompileException : Exception
    {
        /// <summary>
        /// Holds only the raw compiler text; the header line is added by Message on every read.
        /// </summary>
        private string m = "";

        /// <summary>
        /// CompileExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="message">コンパイラのエラーメッセージ</param>
        public CompileException(string message)
        {
            // The base constructor gets no message, so base.Message keeps its default text and the
            // overridden Message is the only source of the compiler text.
            m = message;
        }

        /// <summary>
        /// Restores m from the "ErrorMessage" key written by GetObjectData; the base constructor
        /// restores the standard exception fields.
        /// </summary>
        public CompileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            m = info.GetString("ErrorMessage");
        }

        /// <summary>
        /// 現在の例外の原因を説明するメッセージを取得します。
        /// </summary>
        public override string Message
        {
            // Header plus CRLF plus m, so compiler text "x" reads as the header on one line and
            // "x" on the next.
            get { return "コンパイルに失敗しました\r\n" + m; }
        }

        /// <summary>
        /// The base call is needed so the base serialization constructor finds its own fields when
        /// the exception is read back.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ErrorMessage", m);
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// 式に不正な型が指定されたことを通知します。
    /// </summary>
    [Serializable]
    public class TypeRefuseException : Exception
    {
        /// <summary>
        /// The finding behind the error; Message reads its Cause on every access, so it must not be
        /// null.
        /// </summary>
        private RefuseType t;

        /// <summary>
        /// TypeRefuseExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="type">使用を禁止している型を取得するRefuseTypeオブジェクト</param>
        public TypeRefuseException(RefuseType type)
        {
            t = type;
        }

        public TypeRefuseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // RefuseType is marked Serializable, so it can be stored and read back as a single
            // value under "Type".
            t = (RefuseType)info.GetValue("Type", typeof(RefuseType));
        }

        /// <summary>
        /// 使用を禁止している型を取得します。
        /// </summary>
        public RefuseType Type
        {
            get { return t; }
        }

        /// <summary>
        /// 現在の例外の原因を説明するメッセージを取得します。
        /// </summary>
        public override string Message
        {
            get 
            {
                // Each known RefuseCause gets fixed text; any other value falls to the generic
                // unknown-error text.
                switch (t.Cause)
                {
                    case RefuseCause.AppliedRefuseAttribute:
                        return "参照しているアセンブリに使用を禁止しているセキュリティに関する属性が使用されています";

                    case RefuseCause.CantTrackingAssembly:
                        return "参照しているアセンブリがメソッドの追跡を許可していません";

                    case RefuseCause.UseDelegate:
                        return "参照しているアセンブリにデリゲートが使用されています";

                    case RefuseCause.UsedRefuseNamespace:
                        return "参照しているアセンブリに使用を禁止しているクラスが使用されています";

                    default:
                        return "不明なエラーです";
                }
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Type", t);
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// 式項目の実行中に発生したエラーに関する情報を提供します。
    /// </summary>
    [Serializable()]
    public class ExpressionException : Exception
    {
        /// <summary>
        /// Codes default to 0 and names to "", and the parent pair keeps these defaults when the
        /// item has no parent.
        /// </summary>
        private int code = 0;
        private int pcode = 0;
        private string name = "";
        private string pname = "";
        private Exception ex;

        /// <summary>
        /// ExpressionExceptionクラスの新しいインスタンスを初期化します。
        /// 式項目インスタンスから、式項目コードと親項目のコードとかを参照してます。
        /// これ使うと、エラーを出した項目が特定できるようになります。
        /// </summary>
        /// <param name="e">エラーの原因となった例外のオブジェクト</param>
        /// <param name="item">エラーの発生した式項目のインスタンス</param>
        public ExpressionException(Exception e, IExpressionItem item)
        {
            // Message forwards to ex.Message, so e must not be null.
            ex = e;
            code = item.ItemCode;
            name = item.ItemName;
            // A top-level item has no parent, so ParentCode stays 0 and ParentName stays "".
            if (item.ParentItem != null)
            {
                pcode = item.ParentItem.ItemCode;
                pname = item.ParentItem.ItemName;
            }
        }

        /// <summary>
        /// Reads back the five keys in the form GetObjectData writes them, including the inner
        /// exception as a whole object.
        /// </summary>
        public ExpressionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            code = info.GetInt32("ItemCode");
            pcode = info.GetInt32("ParentCode");
            name = info.GetString("ItemName");
            pname = info.GetString("ParentName");
            ex = (Exception)info.GetValue("Exception", typeof(Exception));
        }

        /// <summary>
        /// Returns the inner message unchanged; the item and parent identity are only available
        /// through the properties below.
        /// </summary>
        public override string Message
        {
            get
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// エラーが発生した式の式コードを取得します。
        /// </summary>
        public int ItemCode
        {
            get { return code; }
            set { code = value; }
        }

        /// <summary>
        /// エラーが発生した式の親項目の式コードを取得します。
        /// </summary>
        public int ParentCode
        {
            get { return pcode; }
            set { pcode = value; }
        }

        /// <summary>
        /// エラーが発生した式の名前を取得します。
        /// </summary>
        public string ItemName
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// エラーが発生した式の親項目の名前を取得します。
        /// </summary>
        public string ParentName
        {
            get { return pname; }
            set { pname = value; }
        }

        /// <summary>
        /// エラーの原因となった例外のオブジェクトを取得します。
        /// </summary>
        public Exception Exception
        {
            get { return ex; }
        }

        /// <summary>
        /// The key names must match the serialization constructor above.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ItemCode", code);
            info.AddValue("ParentCode", pcode);
            info.AddValue("ItemName", name);
            info.AddValue("ParentName", pname);
            info.AddValue("Exception", ex);
            base.GetObjectData(info, context);
        }
    }
}
