/*
 * Compiles C# source text into an assembly file with the CodeDom C# provider, and lets callers
 * check the outcome and create objects from it. Compile wraps the CompilerResults, the source and
 * the output path in a GeneratedAssembly. Compiler errors do not throw; they stay in those
 * results. GetObject loads the file named by AssemblyPath, so it only works after a compile that
 * produced that file, which ErrorCheck reports. GetError formats the compiler messages.
 */
using System;
using System.Security.Permissions;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.IO;
using NiVE2;
using NiVE2.Utils;

namespace NiVE2.CodeDom
{
    /// <summary>
    /// コードからそれぞれのアセンブリを生成します。
    /// </summary>
    public class AssemblyGenerator
    {
        /// <summary>
        /// Builds the Assembly folder path under ReferenceData.SettingPath without creating the
        /// folder.
        /// </summary>
        public static string GetAssemblyPath()
        {
            return System.IO.Path.Combine(ReferenceData.SettingPath, "Assembly");
        }

        /// <summary>
        /// 指定されたディレクトリからキャッシュを消去します
        /// </summary>
        public static void DirectoryClear(string path)
        {
            // Only the top level of path is searched, and GetFiles throws if path is missing. Each
            // delete is tried on its own, so a file that cannot be removed, such as one in use, is
            // skipped while the rest are still deleted.
            string[] dll = System.IO.Directory.GetFiles(path, "*.dll");
            for (int i = 0; i < dll.Length; i++)
            {
                try
                {
                    System.IO.File.Delete(dll[i]);
                }
                catch
                { }
            }
            dll = System.IO.Directory.GetFiles(path, "*.pdb");
            for (int i = 0; i < dll.Length; i++)
            {
                try
                {
                    System.IO.File.Delete(dll[i]);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// ソースコードからアセンブリを生成します。
        /// </summary>
        /// <param name="source">ソースコード</param>
        /// <param name="path">アセンブリの保存場所</param>
        public static GeneratedAssembly Compile(string source, string path, string[] reference, bool release)
        {
            CSharpCodeProvider csc = new CSharpCodeProvider();
            CompilerParameters param = new CompilerParameters();

            // The assembly is written to path, whose folder is made when it is missing.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            param.OutputAssembly = path;
            // Debug information is never requested; the release flag only adds optimization.
            param.IncludeDebugInformation = false;

            if (release)
                param.CompilerOptions += " /optimize+";

            System.Text.StringBuilder refb = new System.Text.StringBuilder();

            // Each reference becomes a quoted /r: option, so {"a.dll", "b c.dll"} appends
            // /r:"a.dll" /r:"b c.dll" and a path with spaces stays one argument.
            for (int i = 0; i < reference.Length; i++)
            {
                refb.Append(" /r:\"" + reference[i] + "\"");
            }

            param.CompilerOptions += refb.ToString();

            return new GeneratedAssembly(csc.CompileAssemblyFromSource(param, source), source, path);
        }

        /// <summary>
        /// コンパイル済みのアセンブリから、指定されたクラスのオブジェクトを取得します。
        /// </summary>
        /// <param name="cr">コンパイルした結果</param>
        /// <param name="typeName">型名</param>
        [PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        public static object GetObject(GeneratedAssembly cr, string typeName)
        {
            // The method's attributes assert FullTrust and unrestricted file access, so code
            // access security does not demand them of callers for this load.
            System.Reflection.Assembly a = System.Reflection.Assembly.LoadFile(cr.AssemblyPath);
            // An unknown type name gives null instead of an exception, and CreateInstance needs a
            // public parameterless constructor.
            System.Type t = a.GetType(typeName);
            if (t != null)
            {
                return Activator.CreateInstance(t);
            }
            else
                return null;
        }

        /// <summary>
        /// コンパイル中の致命的なエラーがあるかどうか
        /// </summary>
        public static bool ErrorCheck(GeneratedAssembly cr)
        {
            // Warnings never count. The result is true at the first entry whose IsWarning is
            // false, and false when the collection is null, empty or holds only warnings.
            CompilerErrorCollection Errors = cr.CompilerResult.Errors;
            if (Errors != null)
            {
                if (Errors.Count > 0)
                {
                    for (int i = 0; i < Errors.Count; i++)
                    {
                        CompilerError Error = Errors[i];
                        if (!Error.IsWarning)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// コンパイル中のエラーを取得します。
        /// </summary>
        public static string GetError(GeneratedAssembly cr)
        {
            CompilerErrorCollection Errors = cr.CompilerResult.Errors;
            if (Errors != null)
            {
                if (Errors.Count > 0)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < Errors.Count; i++)
                    {
                        CompilerError Error = Errors[i];

                        // Warnings are listed too, one line each in the form
                        // number:text(line,column); with no entries the result is an empty string
                        // rather than null.
                        sb.AppendLine(Error.ErrorNumber + ":" + Error.ErrorText + "(" + Error.Line + "," + Error.Column + ")");
                    }

                    return sb.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// ランダムな名前を作成します。
        /// </summary>
        public static string GenerateName()
        {
            // The name is an underscore followed by the MD5 hash of 32767 random bytes, so it can
            // begin an identifier.
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            System.Security.Cryptography.RandomNumberGenerator rnd = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] bufp = new byte[32767];
            rnd.GetBytes(bufp);

            byte[] bufm = md5.ComputeHash(bufp);

            System.Text.StringBuilder sl = new System.Text.StringBuilder();
            sl.Append("_");
            for (int i = 0; i < bufm.Length; i++)
            {
                // Format "x" gives no zero padding, so 0x0A becomes a and 0xFF becomes ff, and the
                // whole name is 17 to 33 characters long.
                sl.Append(bufm[i].ToString("x"));
            }

            return sl.ToString();
        }
    }

    /// <summary>
    /// ソースコードから生成されたアセンブリ
    /// </summary>
    public class GeneratedAssembly
    {
        /// <summary>
        /// コンパイル結果のインスタンスを使用して、初期化する
        /// </summary>
        public GeneratedAssembly(CompilerResults result, string source, string path)
        {
            // The three values are set only here and exposed through read-only properties, so an
            // instance does not change after construction.
            cr = result;
            src = source;
            p = path;
        }

        private CompilerResults cr;
        private string src = "";
        private string p = "";

        /// <summary>
        /// コンパイル結果を取得する
        /// </summary>
        /// <returns>コンパイル結果のインスタンス</returns>
        public CompilerResults CompilerResult
        {
            get
            {
                return cr;
            }
        }

        /// <summary>
        /// コンパイルしたソースコードを取得する
        /// </summary>
        public string Source
        {
            get
            {
                return src;
            }
        }

        /// <summary>
        /// 保存したアセンブリのファイル名
        /// </summary>
        public string AssemblyPath
        {
            get
            {
                return p;
            }
        }
    }

    /// <summary>
    /// Message is always the fixed text below, which says evaluation was stopped for taking too
    /// long. Only a parameterless constructor exists, so no custom message or inner exception can
    /// be attached.
    /// </summary>
    [Serializable]
    public class CodeTimeoutException : Exception
    {
        public CodeTimeoutException()
        {
        }

        public override string Message
        {
            get
            {
                return "評価時間が長すぎるため、中断されました。";
            }
        }
    }
}
