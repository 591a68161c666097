/*
 * Compiles user-written C# expression code into a generated assembly and runs it against
 * composition properties. Compile splices the main body, extra methods and fields, and using lines
 * into a template class that implements IExpression. It compiles this with the base and user
 * reference lists and, unless the project skips the check, rejects assemblies that use refused
 * types. Execute compiles on demand, then initializes and runs the generated object, and outside
 * rendering passes its monitored properties on through RefreshPropertyMonitor. The change, error
 * and ex fields are shared state: code setters and LoadData mark the code dirty and clear the
 * error, Compile rebuilds only when dirty or never built, and a recorded error blocks execution
 * until the next reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.CodeDom;
using NiVE2.CodeDom.Expression;
using NiVE2.Data.Project;
using System.Windows.Forms;
using System.IO;

namespace NiVE2.Core
{
    public class Expression
    {
        #region フィールド
        bool error;
        bool enable;
        /// <summary>
        /// Starts true so the first Compile builds; setters and LoadData set it again to force a
        /// rebuild.
        /// </summary>
        bool change = true;
        /// <summary>
        /// Full type name of the generated class from the last rebuild, used by Execute to obtain
        /// the instance.
        /// </summary>
        string name = "";
        string mainCode = "";
        string methodCode = "";
        string useNamespace = "";
        string referenceAssembly = "";
        /// <summary>
        /// Reset on each rebuild and set once the refuse check passes.
        /// </summary>
        bool assemblyChecked;

        /// <summary>
        /// Result of the last compile, kept so unchanged code is not compiled again.
        /// </summary>
        GeneratedAssembly asm;
        /// <summary>
        /// Last compile, refuse-check or runtime failure; cleared together with error whenever the
        /// code changes.
        /// </summary>
        Exception ex;

        readonly string baseCode =
@"using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using System.Security.Permissions;
using NiVE2.CodeDom;
using NiVE2.CodeDom.Expression;
using NiVE2.Data.Project;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
/*Area:Using*/
[assembly: PermissionSet(SecurityAction.RequestOptional, Name=""LocalIntranet"", Unrestricted = true)] 
[assembly: SecurityPermission(SecurityAction.RequestOptional, Flags = SecurityPermissionFlag.UnmanagedCode, Unrestricted = true)]
[assembly: SecurityPermission(SecurityAction.RequestRefuse, Flags = SecurityPermissionFlag.Assertion, Unrestricted = false)]
[assembly: RegistryPermission(SecurityAction.RequestRefuse, Unrestricted = true)]
[assembly: ReflectionPermission(SecurityAction.RequestRefuse, Unrestricted = true)]
[assembly: FileDialogPermission(SecurityAction.RequestRefuse, Unrestricted = true)]
[assembly: FileIOPermission(SecurityAction.RequestRefuse, Unrestricted = true)]
[assembly: UrlIdentityPermission(SecurityAction.RequestRefuse, Unrestricted = true)]
[assembly: TrackingMethodPermission]

namespace NiVE2./*Area:Namespace*/
{
    public class GeneratedExpressionCode : IExpression
    {
        System.Timers.Timer timer = null;
        System.Threading.Thread runner = null;
        List<PropertyBase> Monitor = null;

        #region IExpression メンバ

        public void Initialize()
        {
            timer = new System.Timers.Timer();
            timer.Interval = 600000;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            Monitor = new List<PropertyBase>();
        }

        public void Expression(double time, ExpressionPropertyContainer property, IExpressionItem thisItem, IExpressionComposition[] composition)
        {
            runner = System.Threading.Thread.CurrentThread;
            timer.Start();
            try
            {
                /*Area:MainMethod*/
            }
            catch (System.Threading.ThreadAbortException)
            {
                System.Threading.Thread.ResetAbort();
                throw new CodeTimeoutException();
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        public PropertyBase[] GetMonitor()
        {
            return Monitor.ToArray();
        }

        #endregion

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            timer.Dispose();
            runner.Abort();
        }

        /*Area:Method,Field*/
    }
}";

        #endregion

        #region プロパティ

        public bool Enable
        {
            get { return enable; }
            set { enable = value; }
        }

        public bool Error
        {
            get { return error; }
        }

        /// <summary>
        /// Each code setter marks the code dirty and clears the previous error so the next Compile
        /// or Execute tries again, then raises PropertyChanged.
        /// </summary>
        public string MainCode
        {
            get { return mainCode; }
            set
            {
                mainCode = value;
                change = true;
                error = false;
                ex = null;
                OnPropertyChanged();
            }
        }

        public string Method
        {
            get { return methodCode; }
            set
            {
                methodCode = value;
                change = true;
                error = false;
                ex = null;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Newline-separated namespace names, each turned into a using directive by Compile.
        /// </summary>
        public string UseNamespase
        {
            get { return useNamespace; }
            set
            {
                useNamespace = value;
                change = true;
                error = false;
                ex = null;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Newline-separated assembly paths; Compile resolves relative entries against the
        /// application startup folder.
        /// </summary>
        public string ReferenceAssembly
        {
            get { return referenceAssembly; }
            set
            {
                referenceAssembly = value;
                change = true;
                error = false;
                ex = null;
                OnPropertyChanged();
            }
        }

        public Exception Exception
        {
            get { return ex; }
        }

        #endregion

        #region IExpressionRun メンバ

        event EventHandler<PropertyMonitorEventArgs> _RefreshPropertyMonitor;
        /// <summary>
        /// The add and remove accessors read the current delegate, combine or remove the handler,
        /// and loop until no other thread has changed the field in between.
        /// </summary>
        public event EventHandler<PropertyMonitorEventArgs> RefreshPropertyMonitor
        {
            add
            {
                EventHandler<PropertyMonitorEventArgs> ev = _RefreshPropertyMonitor;
                EventHandler<PropertyMonitorEventArgs> after;
                do
                {
                    after = ev;
                    // Swaps in the combined delegate only if the field still holds the value read;
                    // otherwise the returned value differs and the loop retries with it.
                    ev = System.Threading.Interlocked.CompareExchange(ref _RefreshPropertyMonitor, after + value, after);
                }
                while (ev != after);
            }
            remove
            {
                EventHandler<PropertyMonitorEventArgs> ev = _RefreshPropertyMonitor;
                EventHandler<PropertyMonitorEventArgs> after;
                do
                {
                    after = ev;
                    ev = System.Threading.Interlocked.CompareExchange(ref _RefreshPropertyMonitor, after - value, after);
                }
                while (ev != after);
            }
        }

        event EventHandler _PropertyChanged;
        /// <summary>
        /// Uses the same lock-free add and remove pattern as RefreshPropertyMonitor and is raised
        /// by the code setters.
        /// </summary>
        internal event EventHandler PropertyChanged
        {
            add
            {
                EventHandler ev = _PropertyChanged;
                EventHandler after;
                do
                {
                    after = ev;
                    ev = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, after + value, after);
                }
                while (ev != after);
            }
            remove
            {
                EventHandler ev = _PropertyChanged;
                EventHandler after;
                do
                {
                    after = ev;
                    ev = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, after - value, after);
                }
                while (ev != after);
            }
        }

        /// <summary>
        /// Newline-separated reference list: framework assemblies by file name, the application's
        /// own libraries as absolute paths under the startup folder.
        /// </summary>
        public static readonly string
            BaseReferenceAssembly = 
            "mscorlib.dll" + "\r\n" +
            "System.dll" + "\r\n" +
            "System.Drawing.dll" + "\r\n" +
            "System.Windows.Forms.dll" + "\r\n" +
            Path.Combine(System.Windows.Forms.Application.StartupPath, "NiVE2.Data.dll") + "\r\n" +
            Path.Combine(System.Windows.Forms.Application.StartupPath, "NiVE2.CodeDom.dll") + "\r\n" +
            Path.Combine(System.Windows.Forms.Application.StartupPath, "NiVE2.Drawing.dll") + "\r\n" +
            Path.Combine(System.Windows.Forms.Application.StartupPath, "NiVE2.Plugin.dll") + "\r\n" +
            Path.Combine(System.Windows.Forms.Application.StartupPath, "NiVE2.Utils.dll");

        /// <summary>
        /// Newline-separated list of the same namespaces the template already imports.
        /// </summary>
        public static readonly string
            BaseUseNamespace =
            "System" + "\r\n" +
            "System.Collections.Generic" + "\r\n" +
            "System.Text" + "\r\n" +
            "System.Drawing" + "\r\n" +
            "System.Timers" + "\r\n" +
            "System.Windows.Forms" + "\r\n" +
            "System.Security.Permissions" + "\r\n" +
            "NiVE2.CodeDom" + "\r\n" +
            "NiVE2.CodeDom.Expression" + "\r\n" +
            "NiVE2.Data.Project" + "\r\n" +
            "NiVE2.Drawing" + "\r\n" +
            "NiVE2.Plugin.Interface" + "\r\n" +
            "NiVE2.Plugin.Property" + "\r\n" +
            "NiVE2.Plugin.Utils" + "\r\n" +
            "NiVE2.Utils";

        public void Compile()
        {
            // Rebuilds only when nothing has been compiled yet or the code changed; otherwise the
            // earlier asm, error and ex stay as they are.
            if (asm == null || change)
            {
                change = false;
                assemblyChecked = false;

                List<string> refList = new List<string>();
                // Splitting on both characters leaves an empty entry between each \r and \n, e.g.
                // "a\r\nb" gives "a", "", "b"; the RemoveAll below drops those.
                refList.AddRange(BaseReferenceAssembly.Split(
                    new char[] { '\r', '\n' }));
                refList.AddRange(
                    Array.ConvertAll(
                    referenceAssembly.Split(new char[] { '\r', '\n' }), x =>
                    {
                        if (!String.IsNullOrEmpty(x))
                        {
                            // The trailing backslash makes the startup folder a directory base, so
                            // a relative entry such as Lib\X.dll resolves to that folder's
                            // Lib\X.dll, while an absolute entry replaces the base; LocalPath
                            // turns the Uri back into a file path.
                            Uri a = new Uri(Application.StartupPath.TrimEnd('\\') + "\\");
                            Uri b = new Uri(a, x);
                            return b.LocalPath;
                        }
                        else return x;
                    }));
                refList.RemoveAll(x => String.IsNullOrEmpty(x));

                // A fresh generated name on each rebuild gives a distinct namespace, type name and
                // output DLL name.
                string namespaceName = AssemblyGenerator.GenerateName();
                // User using lines become text such as "using System.Xml;using System.Linq;" at
                // the Using marker; empty lines are skipped.
                string expressionCode = baseCode
                    .Replace("/*Area:Namespace*/", namespaceName)
                    .Replace("/*Area:Using*/",
                    String.Join("",
                    Array.ConvertAll(
                    useNamespace.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                    x => "using " + x + ";")))
                    .Replace("/*Area:MainMethod*/", mainCode)
                    .Replace("/*Area:Method,Field*/", methodCode);

                // Must match the template's NiVE2.<namespace> declaration and class name, because
                // Execute looks the type up by this string.
                name = "NiVE2." + namespaceName + ".GeneratedExpressionCode";

                asm = AssemblyGenerator.Compile(
                        expressionCode,
                        System.IO.Path.Combine(AssemblyGenerator.GetAssemblyPath(), "NiVE2." + namespaceName + ".dll"),
                        refList.ToArray(),
                        true);

                // A true result from ErrorCheck means compile errors, which the else branch
                // records as a CompileException.
                if (!AssemblyGenerator.ErrorCheck(asm))
                {
                    if (!assemblyChecked)
                    {
                        if (!Project.SkipAssemblyCheck)
                        {
                            RefuseType result = null;

                            try
                            {
                                // A non-null result describes a refused type; any exception thrown
                                // by the check counts as a refusal with unknown cause, so a failed
                                // check also blocks execution.
                                result = ExpressionAssembly.CheckRefuse(asm, name, "NiVE2." + namespaceName);
                            }
                            catch
                            {
                                result = new RefuseType(null, null, RefuseCause.Unknown);
                            }

                            if (result != null)
                            {
                                error = true;
                                ex = new TypeRefuseException(result);
                                // Returning here leaves change false, so the refused assembly is
                                // not rebuilt or run until the code changes.
                                return;
                            }

                            assemblyChecked = true;
                        }
                    }
                }
                else
                {
                    error = true;
                    ex = new CompileException(AssemblyGenerator.GetError(asm));
                }
            }
        }

        public void Execute(double time, ExpressionPropertyContainer property, CompositionState state, IExpressionItem item, IExpressionComposition[] compositions)
        {
            // Does nothing when expressions are disabled for the whole project; otherwise it
            // compiles if needed and runs only when no error is recorded.
            if (!Project.EnableExpression) return;
            Compile();
            if (!error)
            {
                try
                {
                    IExpression rtn = (IExpression)AssemblyGenerator.GetObject(asm, name);
                    // Initialize must come before Expression, because the template creates its
                    // timer and monitor list there.
                    rtn.Initialize();
                    rtn.Expression(time, property, item, compositions);
                    // Monitor refresh is skipped while rendering.
                    if (state != CompositionState.Rendering)
                        OnRefreshPropertyMonitor(new NiVE2.CodeDom.Expression.PropertyMonitorEventArgs(rtn.GetMonitor()));
                }
                catch (Exception e)
                {
                    // Any runtime failure, including the template's CodeTimeoutException, is
                    // stored together with the item and sets error, so later calls skip execution
                    // until the code changes or is reloaded.
                    ex = new ExpressionException(e, item);
                    error = true;
                }
            }
        }

        #endregion

        #region Save・Load

        public ExpressionData SaveData()
        {
            // Copies the five persisted settings; compile state and errors are not saved.
            return new ExpressionData()
            {
                Enable = enable,
                MainCode = mainCode,
                Method = methodCode,
                ReferenceAssembly = referenceAssembly,
                UseNamespase = useNamespace
            };
        }

        public void LoadData(ExpressionData data)
        {
            LoadData(data, true);
        }

        /// <summary>
        /// Assigns the fields directly, so unlike the setters it raises no PropertyChanged. It
        /// compiles at once only when the expression is enabled and compile is true; otherwise
        /// compiling waits for the first Execute.
        /// </summary>
        public void LoadData(ExpressionData data, bool compile)
        {
            enable = data.Enable;
            mainCode = data.MainCode;
            methodCode = data.Method;
            referenceAssembly = data.ReferenceAssembly;
            useNamespace = data.UseNamespase;
            change = true;
            error = false;
            ex = null;
            if (enable)
            {
                if (compile) Compile();
            }
        }

        #endregion

        void OnPropertyChanged()
        {
            if (_PropertyChanged != null) _PropertyChanged(this, EventArgs.Empty);
        }

        void OnRefreshPropertyMonitor(PropertyMonitorEventArgs e)
        {
            if (_RefreshPropertyMonitor != null) _RefreshPropertyMonitor(this, e);
        }
    }
}
