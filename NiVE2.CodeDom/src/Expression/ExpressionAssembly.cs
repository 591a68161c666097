/*
 * Decides whether a compiled expression assembly may run by following, through reflection and raw
 * IL, the calls reachable from its Expression method. CheckRefuse resets the shared static tables
 * and hands that method to ScanMethod. Methods of listed framework or trusted assemblies are only
 * tested for reflection or delegate types. Other methods need the tracking attribute and must
 * carry no forbidden security attribute; they then pass through AddBaseClass and
 * CheckDeliverMethod into ScanIL, which decodes call and token operands and feeds each target back
 * to ScanMethod. deriverTypes records the types and methods already seen, so overrides get scanned
 * and repeat scans are limited; the first finding is returned, or null.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NiVE2.Utils;


namespace NiVE2.CodeDom.Expression
{
    /// <summary>
    /// GeneratedAssemblyを使用して、式をコンパイルした際のアセンブリに使用を禁止したクラスがないか等の追跡を行います。
    /// </summary>
    public static class ExpressionAssembly
    {
        /// <summary>
        /// Full assembly names whose code is not looked into; ScanMethod compares them to
        /// Assembly.FullName as exact strings, so a name that differs in version or key token does
        /// not match.
        /// </summary>
        private static ReadOnlyCollection<string> systemNames;
        /// <summary>
        /// Maps each OpCode.Value to its OpCode; two-byte opcodes have the high byte 0xFE and so
        /// are negative as short, which is the same key ScanIL builds.
        /// </summary>
        private static Dictionary<short, OpCode> opcode;
        /// <summary>
        /// Keyed by a type that appears in some scanned hierarchy; Key lists the methods already
        /// recorded for it, and Value lists the scanned declaring types whose hierarchy contains
        /// it.
        /// </summary>
        private static Dictionary<Type, KeyValuePair<List<MethodBase>, List<Type>>> deriverTypes;


        /// <summary>
        /// 生成されたアセンブリに使用を禁止したクラスがないか確認を行います。
        /// </summary>
        /// <param name="cr">確認を行うGeneratedAssemblyのインスタンス</param>
        /// <param name="typeName">確認を開始するルートの名前空間を含めた型の名前</param>
        /// <param name="asmName">出力するアセンブリの名前空間を含めた形の名前</param>
        [PermissionSetAttribute(SecurityAction.Assert, Name = "FullTrust"), FileIOPermissionAttribute(SecurityAction.Assert, Unrestricted = true)]
        public static RefuseType CheckRefuse(GeneratedAssembly cr, string typeName, string asmName)
        {
            // Must run first: ScanMethod, ScanIL and AddBaseClass all read the three tables, and
            // the fresh deriverTypes drops what a previous check recorded.
            RefreshField();
            // typeName must name a type in the file at AssemblyPath that has a single public
            // method named Expression; GetType returns null for an unknown name, and the chain
            // then throws.
            return ScanMethod(Assembly.LoadFile(cr.AssemblyPath).GetType(typeName).GetMethod("Expression"), asmName);
        }


        private static RefuseType ScanMethod(MethodBase method, string asmName)
        {
            // Constructors give null here, so only methods have their return type tested; a return
            // type under System.Reflection is reported with the return type as the refused type.
            Type ret = GetReturnType(method);
            if (ret != null && IsRefuseType(ret))
            {
                return new RefuseType(ret, method, RefuseCause.AppliedRefuseAttribute);
            }

            // IndexOf gives -1 when the method's assembly is not in the framework or trusted list,
            // so its code must be inspected.
            if (systemNames.IndexOf(method.Module.Assembly.FullName) == -1)
            {
                // An unlisted assembly must carry TrackingMethodPermissionAttribute; without it,
                // scanning stops with CantTrackingAssembly.
                if (IsCanTracking(method.DeclaringType.Assembly))
                {
                    // The method's own attributes always count; the attributes of its type and
                    // assembly count only when the assembly name does not contain asmName or the
                    // type is nested, so a top-level type of the generated assembly is tested only
                    // at method level.
                    if (IsDefinedRefuseAttribute(method.GetCustomAttributes(true)) ||
                        ((method.Module.Assembly.FullName.Contains(asmName) == false ||
                        method.DeclaringType.IsNested) &&
                        (IsDefinedRefuseAttribute(method.DeclaringType.GetCustomAttributes(true)) ||
                        IsDefinedRefuseAttribute(method.Module.Assembly.GetCustomAttributes(true)))))
                    {
                        return new RefuseType(method.DeclaringType, method, RefuseCause.AppliedRefuseAttribute);
                    }
                    else
                    {
                        // The order matters: AddBaseClass creates the deriverTypes entry for every
                        // type in the hierarchy, and CheckDeliverMethod indexes those entries
                        // without checking for them.
                        RefuseType type = AddBaseClass(method, asmName);
                        if (type != null) return type;

                        return CheckDeliverMethod(method, asmName);
                    }
                }
                else
                {
                    return new RefuseType(method.DeclaringType, method, RefuseCause.CantTrackingAssembly);
                }
            }
            else
            {
                // Listed assemblies are not looked into; only the declaring type is judged, so a
                // call to a System.Reflection member gives UsedRefuseNamespace and a member of a
                // delegate type gives UseDelegate.
                if (IsRefuseType(method.DeclaringType))
                {
                    return new RefuseType(method.DeclaringType, method, RefuseCause.UsedRefuseNamespace);
                }
                if (IsDelegate(method.DeclaringType))
                {
                    return new RefuseType(method.DeclaringType, method, RefuseCause.UseDelegate);
                }
            }
            // Any other member of a listed assembly passes.
            return null;
        }

        /// <summary>
        /// Walks the IL bytes one opcode at a time; after each step i points at the next opcode,
        /// which needs every operand to be skipped by its exact size.
        /// </summary>
        private static RefuseType ScanIL(MethodBase method, string asmName)
        {
            MethodBody mb = method.GetMethodBody();
            // Methods without an IL body, such as abstract or interface methods, give null here
            // and pass.
            if (mb != null)
            {
                byte[] il = mb.GetILAsByteArray();
                OpCode op = new OpCode();
                for (int i = 0; i < il.Length; )
                {
                    short c = il[i];
                    // 0xFE is the IL prefix of two-byte opcodes: FE 01 becomes 0xFE01, which cast
                    // to short is -511, the same value as OpCodes.Ceq.Value.
                    if (c == 0xfe)
                    {
                        i++;
                        c = (short)((c << 8) + il[i]);
                    }
                    i++;

                    // A byte with no entry in the table only moves i on by one and is read as the
                    // next opcode.
                    if (opcode.TryGetValue(c, out op))
                    {
                        // Each of these is followed by a 4-byte little-endian token, which is
                        // resolved in the module of the method being scanned.
                        if (op.Equals(OpCodes.Call) ||
                            op.Equals(OpCodes.Calli) || //メソッド呼出 関数ポインタ経由で呼出
                            op.Equals(OpCodes.Callvirt) || //メソッド呼出 仮想メソッド呼出
                            op.Equals(OpCodes.Jmp) ||
                            op.Equals(OpCodes.Ldftn) ||
                            op.Equals(OpCodes.Ldvirtftn) ||
                            op.Equals(OpCodes.Newobj)) //オブジェクト生成
                        {
                            int token = BitConverter.ToInt32(il, i);
                            i += 4;

                            // The target gets a full ScanMethod pass, so the recursion follows the
                            // call chain, and the first non-null finding ends every level above
                            // it.
                            MethodBase mb2 = method.Module.ResolveMethod(token); //このトークンが実際に持っているメソッドを解決する
                            if (mb2 != null)
                            {
                                RefuseType res = ScanMethod(mb2, asmName);
                                if (res != null) return res;
                            }
                        }
                        else if (op.Equals(OpCodes.Ldtoken))
                        {
                            // ldtoken may name a method, a type or a field; fields are skipped,
                            // and for a type only its attributes are tested, not its methods.
                            int token = BitConverter.ToInt32(il, i);
                            i += 4;

                            MemberInfo mf = method.Module.ResolveMember(token); //このトークンが実際に持っているメンバを解決する
                            if (mf is MethodBase)
                            {
                                MethodBase mb2 = (MethodBase)mf;
                                if (mb2 != null)
                                {
                                    RefuseType res = ScanMethod(mb2, asmName);
                                    if (res != null) return res;
                                }
                            }
                            else if (mf is Type)
                            {
                                Type type = (Type)mf;
                                if (type != null)
                                {
                                    // The same rule as for hierarchy types: the type's own
                                    // attributes always count, and its assembly's attributes count
                                    // only when that assembly name does not contain asmName.
                                    if (IsDefinedRefuseAttribute(type.GetCustomAttributes(true)) ||
                                        ((type.Assembly.FullName.Contains(asmName) == false) &&
                                        IsDefinedRefuseAttribute(type.Assembly.GetCustomAttributes(true))))
                                    {
                                        return new RefuseType(type, method, RefuseCause.AppliedRefuseAttribute);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // All other opcodes are only skipped; InlineNone and any operand kind
                            // not listed leave i unchanged.
                            switch (op.OperandType)
                            {
                                case OperandType.InlineBrTarget: //4バイト
                                case OperandType.InlineField: //4バイト
                                case OperandType.InlineI: //4バイト
                                case OperandType.InlineMethod: //4バイト
                                case OperandType.InlineSig: //4バイト
                                case OperandType.InlineString: //4バイト
                                case OperandType.InlineTok: //4バイト
                                case OperandType.InlineType: //4バイト
                                case OperandType.ShortInlineR: //4バイト
                                    i += 4;
                                    break;

                                case OperandType.InlineI8: //8バイト
                                case OperandType.InlineR: //8バイト
                                    i += 8;
                                    break;

                                case OperandType.InlineSwitch:
                                    //元データは unsignedであるが、かなり大きい数を指定しない限りオーバーフローしないはず
                                    i += 4 + (4 * (int)BitConverter.ToUInt32(il, i)); //4バイト + (4バイト * 指定した数)
                                    break;

                                case OperandType.InlineVar: //2バイト
                                    i += 2;
                                    break;

                                case OperandType.ShortInlineBrTarget: //1バイト
                                case OperandType.ShortInlineI: //1バイト
                                case OperandType.ShortInlineVar: //1バイト
                                    i++;
                                    break;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tests every type in the hierarchy of the declaring type and registers each one in
        /// deriverTypes, scanning overrides on the declaring type of methods already recorded for a
        /// base type or interface.
        /// </summary>
        private static RefuseType AddBaseClass(MethodBase method, string asmName)
        {
            Type type = method.DeclaringType;
            Type[] types = GetAllDeliverType(type);
            for (int i = 0; i < types.Length; i++)
            {
                // A forbidden attribute on any base type, interface or their assembly is reported
                // against the declaring type, not against types[i].
                if (IsDefinedRefuseAttribute(types[i].GetCustomAttributes(true)) ||
                    (types[i].Assembly.FullName.Contains(asmName) == false &&
                    IsDefinedRefuseAttribute(types[i].Assembly.GetCustomAttributes(true))))
                {
                    return new RefuseType(type, method, RefuseCause.AppliedRefuseAttribute);
                }

                // First sighting: an entry with no recorded methods and the declaring type as its
                // only known derived type. Because the hierarchy includes the type itself, every
                // type in it has an entry after the loop completes.
                if (deriverTypes.ContainsKey(types[i]) == false)
                {
                    List<Type> tl = new List<Type>();
                    tl.Add(type);
                    deriverTypes.Add(types[i], new KeyValuePair<List<MethodBase>, List<Type>>(new List<MethodBase>(), tl));
                }
                else
                {
                    KeyValuePair<List<MethodBase>, List<Type>> kvp1 = deriverTypes[types[i]];
                    // A newly seen derived type: each method already recorded for the base is
                    // looked up on it and scanned. For example, if IFoo.Run was recorded earlier
                    // and Bar : IFoo now appears, Bar.Run is checked.
                    if (kvp1.Value.Contains(type) == false)
                    {
                        KeyValuePair<List<MethodBase>, List<Type>> kvp2 = deriverTypes[types[i]];
                        // A snapshot, so methods that the nested scans add to this list are not
                        // visited again in this loop.
                        MethodBase[] mb = kvp2.Key.ToArray();
                        // The type is added before scanning, so the nested scans already count it
                        // as known and do not repeat this step for it.
                        deriverTypes[types[i]].Value.Add(type);
                        for (int l = 0; l < mb.Length; l++)
                        {
                            MethodBase m = mb[l];
                            ParameterInfo[] pinfo = m.GetParameters();
                            Type[] ptype = new Type[pinfo.Length];
                            for (int p = 0; p < pinfo.Length; p++)
                            {
                                ptype[p] = pinfo[p].ParameterType;
                            }

                            // GetMethod with parameter types searches public methods only; a type
                            // without a matching method is skipped.
                            MethodInfo typeMethod = type.GetMethod(m.Name, ptype);
                            if (typeMethod == null) continue;
                            RefuseType res = ScanMethod(typeMethod, asmName);
                            if (res != null) return res;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the method, the same-signature public methods in its hierarchy and in the
        /// derived types seen so far, and the static constructors of their types. It then tests
        /// each one's attributes and scans its IL.
        /// </summary>
        private static RefuseType CheckDeliverMethod(MethodBase method, string asmName)
        {
            Type[] types = GetAllDeliverType(method.DeclaringType);
            ParameterInfo[] pinfo = method.GetParameters();

            Type[] ptype = new Type[pinfo.Length];
            List<MethodBase> methodlist = new List<MethodBase>();
            List<Type> typelist = new List<Type>();
            ConstructorInfo[] consinfo = null;

            for (int i = 0; i < pinfo.Length; i++)
            {
                ptype[i] = pinfo[i].ParameterType;
            }

            for (int i = 0; i < types.Length; i++)
            {
                // types[i] counts only if it exposes a public method with the same name and
                // parameter types.
                MethodInfo deriverMethod = types[i].GetMethod(method.Name, ptype);
                if (deriverMethod != null)
                {
                    // The entry always exists here, because AddBaseClass registered every type of
                    // this hierarchy before this call.
                    KeyValuePair<List<MethodBase>, List<Type>> kvp = deriverTypes[types[i]];
                    List<MethodBase> tm = kvp.Key;
                    bool registered = false;
                    if (tm.Count >= 1)
                    {
                        List<MethodBase> tm2 = tm;
                        // Registered means the hierarchy type already lists a method with the same
                        // name and the same parameter types in order; Run(int) against Run(long)
                        // is not a match.
                        registered = tm2.Exists(delegate(MethodBase b)
                        {
                            if (b.Name == method.Name)
                            {
                                ParameterInfo[] tinfo = b.GetParameters();
                                if (ptype.Length == tinfo.Length)
                                {
                                    for (int t = 0; t < tinfo.Length; t++)
                                    {
                                        if (ptype[t].Equals(tinfo[t].ParameterType) == false)
                                        {
                                            return false;
                                        }
                                    }
                                    return true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            return false;
                        });
                    }

                    if (registered == false)
                    {
                        // Recorded so that later visits skip it and AddBaseClass scans the
                        // matching method on derived types that appear later.
                        tm.Add((MethodBase)deriverMethod);

                        List<Type> tt = deriverTypes[types[i]].Value;
                        // Each derived type seen so far has its matching method and static
                        // constructors queued once per call, because typelist prevents duplicates.
                        foreach (Type t in tt)
                        {
                            if (typelist.Contains(t) == false)
                            {
                                MethodInfo typeMethod = t.GetMethod(method.Name, ptype);
                                if (typeMethod != null) methodlist.Add((MethodBase)typeMethod);
                                // Static constructors run when the type is first used, without any
                                // call in the IL, so they are queued explicitly.
                                consinfo = t.GetConstructors(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance);
                                for (int p = 0; p < consinfo.Length; p++)
                                {
                                    if (consinfo[p].IsStatic)
                                    {
                                        methodlist.Add((MethodBase)consinfo[p]);
                                    }
                                }
                                typelist.Add(t);
                            }
                        }
                    }

                    if (registered == false) methodlist.Add((MethodBase)deriverMethod);
                    // Interfaces are skipped here because they give no static constructor to
                    // queue.
                    if (registered == false && deriverMethod.DeclaringType.IsInterface == false)
                    {
                        consinfo = deriverMethod.DeclaringType.GetConstructors(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance);
                        for (int p = 0; p < consinfo.Length; p++)
                        {
                            if (consinfo[p].IsStatic)
                            {
                                methodlist.Add((MethodBase)consinfo[p]);
                            }
                        }
                    }

                    // Marks this type as handled, so it is not queued again as a derived type of a
                    // later hierarchy type.
                    typelist.Add(types[i]);
                }
            }

            // Catches what GetMethod could not find in the loop, such as non-public methods or
            // constructors, and records them directly against the declaring type unless already
            // recorded.
            if (typelist.Contains(method.DeclaringType) == false && deriverTypes[method.DeclaringType].Key.Contains(method) == false)
            {
                deriverTypes[method.DeclaringType].Key.Add(method);
                methodlist.Add(method);
                if (method.DeclaringType.IsInterface == false)
                {
                    consinfo = method.DeclaringType.GetConstructors(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance);
                    for (int p = 0; p < consinfo.Length; p++)
                    {
                        if (consinfo[p].IsStatic)
                        {
                            methodlist.Add((MethodBase)consinfo[p]);
                        }
                    }
                }
                typelist.Add(method.DeclaringType);
            }

            foreach (MethodBase m in methodlist)
            {
                // The name and nesting test uses the original method's assembly and type, not m's;
                // a queued method that passes the attribute test has its IL scanned, and the first
                // finding ends the loop.
                if ((method.Module.Assembly.FullName.Contains(asmName) == false ||
                    method.DeclaringType.IsNested) &&
                    IsDefinedRefuseAttribute(m.GetCustomAttributes(true)))
                {
                    return new RefuseType(m.DeclaringType, method, RefuseCause.AppliedRefuseAttribute);
                }
                else
                {
                    RefuseType r = ScanIL(m, asmName);
                    if (r != null)
                    {
                        return r;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the base chain root first, then the type's interfaces, then the type itself,
        /// with no duplicates. For class B : A, IX it gives object, A, IX, B; an interface type has
        /// no BaseType, so it gives its interfaces and then itself.
        /// </summary>
        private static Type[] GetAllDeliverType(Type type)
        {
            List<Type> ret = new List<Type>();
            Type basetype = type.BaseType;
            if (basetype != null)
            {
                Type[] baseinterface = GetAllDeliverType(basetype);
                for (int i = 0; i < baseinterface.Length; i++)
                {
                    if (ret.Contains(baseinterface[i]) == false)
                    {
                        ret.Add(baseinterface[i]);
                    }
                }
            }
            Type[] interfacetype = type.GetInterfaces();
            for (int i = 0; i < interfacetype.Length; i++)
            {
                if (ret.Contains(interfacetype[i]) == false)
                {
                    ret.Add(interfacetype[i]);
                }
            }
            // Appending the type itself is what makes AddBaseClass register the declaring type
            // too.
            if (ret.Contains(type) == false)
            {
                ret.Add(type);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// The assembly must carry TrackingMethodPermissionAttribute; its arguments are not
        /// examined.
        /// </summary>
        private static bool IsCanTracking(Assembly asm)
        {
            object[] atts = asm.GetCustomAttributes(true);
            return Array.Exists(atts, delegate(object o)
            {
                return o is TrackingMethodPermissionAttribute;
            });
        }

        /// <summary>
        /// True when Delegate is anywhere in the hierarchy, which covers every delegate type and
        /// Delegate itself.
        /// </summary>
        private static bool IsDelegate(Type type)
        {
            Type[] types = GetAllDeliverType(type);
            return Array.Exists(types, delegate(Type t)
            {
                return typeof(Delegate).Equals(t);
            });
        }

        private static bool IsRefuseType(Type type)
        {
            // A substring test: System.Reflection.Emit.ILGenerator matches, and so does any name
            // that contains the text elsewhere, such as MySystem.ReflectionHelper.
            return (type.FullName.Contains("System.Reflection"));
        }

        private static Type GetReturnType(MethodBase method)
        {
            if (method is MethodInfo)
            {
                // void methods give System.Void, which passes the namespace test.
                return ((MethodInfo)method).ReturnParameter.ParameterType;
            }
            return null;
        }

        /// <summary>
        /// True if any attribute in the array marks the member as forbidden; an empty array gives
        /// false.
        /// </summary>
        private static bool IsDefinedRefuseAttribute(Object[] atts)
        {
            for (int i = 0; i < atts.Length; i++)
            {
                if (atts[i] is SecurityPermissionAttribute)
                {
                    SecurityPermissionAttribute sa = (SecurityPermissionAttribute)atts[i];
                    // SecurityPermission with Demand and Assertion set counts, and so does any
                    // Assert; RequestRefuse or RequestOptional with Assertion set does not.
                    if ((sa.Action != SecurityAction.RequestRefuse &&
                        sa.Action != SecurityAction.RequestOptional &&
                        (sa.Flags & SecurityPermissionFlag.Assertion) != 0) ||
                        sa.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is RegistryPermissionAttribute)
                {
                    RegistryPermissionAttribute ra = (RegistryPermissionAttribute)atts[i];
                    if (ra.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is ReflectionPermissionAttribute)
                {
                    ReflectionPermissionAttribute ra = (ReflectionPermissionAttribute)atts[i];
                    if (ra.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is FileDialogPermissionAttribute)
                {
                    FileDialogPermissionAttribute fa = (FileDialogPermissionAttribute)atts[i];
                    if (fa.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is FileIOPermissionAttribute)
                {
                    FileIOPermissionAttribute fa = (FileIOPermissionAttribute)atts[i];
                    if (fa.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is UrlIdentityPermissionAttribute)
                {
                    UrlIdentityPermissionAttribute ua = (UrlIdentityPermissionAttribute)atts[i];
                    if (ua.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is PermissionSetAttribute)
                {
                    PermissionSetAttribute sa = (PermissionSetAttribute)atts[i];
                    if (sa.Action == SecurityAction.Assert)
                    {
                        return true;
                    }
                }
                else if (atts[i] is System.Runtime.InteropServices.DllImportAttribute ||
                        atts[i] is System.Runtime.CompilerServices.NativeCppClassAttribute)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds all three static tables from scratch on each call.
        /// </summary>
        private static void RefreshField()
        {
            List<string> l = new List<string>();
            // The framework's own list of assemblies, read from the runtime directory.
            string frameworkList = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), @"RedistList/FrameworkList.xml");
            if (File.Exists(frameworkList))
            {
                l.AddRange(GetFullNames(frameworkList));
            }
            else
            {
                // Mono keeps no such list: its framework is the assemblies of its runtime folder.
                foreach (string dll in Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll"))
                {
                    try { l.Add(AssemblyName.GetAssemblyName(dll).FullName); }
                    catch { }
                }
            }
            try
            {
                // Extra framework lists; a missing or unreadable file only leaves those names out,
                // because the catch discards the error.
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Reference Assemblies/Microsoft/Framework/v3.0/RedistList/FrameworkList.xml")))
                {
                    l.AddRange(GetFullNames(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Reference Assemblies/Microsoft/Framework/v3.0/RedistList/FrameworkList.xml")));
                }
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Reference Assemblies/Microsoft/Framework/v3.5/RedistList/FrameworkList.xml")))
                {
                    l.AddRange(GetFullNames(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Reference Assemblies/Microsoft/Framework/v3.5/RedistList/FrameworkList.xml")));
                }
            }
            catch { }

            try
            {
                // A list of trusted assemblies from the settings folder, in the same File-element
                // format that GetFullNames reads.
                if (File.Exists(Path.Combine(ReferenceData.SettingPath, "TrustAssemblyList.xml")))
                {
                    l.AddRange(GetFullNames(Path.Combine(ReferenceData.SettingPath, "TrustAssemblyList.xml")));
                }
            }
            catch { }
            // This assembly, the host and the attribute's assembly are listed, so calls into them
            // are judged only for reflection or delegate types.
            l.Add(Assembly.GetExecutingAssembly().FullName);
            l.Add(Assembly.GetEntryAssembly().FullName);
            l.Add(typeof(TrackingMethodPermissionAttribute).Assembly.FullName);

            systemNames = Array.AsReadOnly(l.ToArray());

            opcode = new Dictionary<short, OpCode>();
            // Each public static field of OpCodes is an OpCode, keyed by its Value for ScanIL.
            foreach (FieldInfo f in typeof(OpCodes).GetFields())
            {
                OpCode op = (OpCode)f.GetValue(null);
                opcode.Add(op.Value, op);
            }

            // An empty dictionary, so tracking from an earlier check cannot hide methods in this
            // one.
            deriverTypes = new Dictionary<Type, KeyValuePair<List<MethodBase>, List<Type>>>();
        }

        private static string[] GetFullNames(string file)
        {
            List<string> l = new List<string>();
            using (FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (XmlTextReader xr = new XmlTextReader(fs))
                {
                    // With no resolver set, no external DTD or entity is fetched.
                    xr.XmlResolver = null;
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "File")
                        {
                            // A missing attribute reads as null and becomes an empty part, so that
                            // name then matches no loaded assembly.
                            l.Add(xr.GetAttribute("AssemblyName") + ", Version=" + xr.GetAttribute("Version") + ", Culture=" + xr.GetAttribute("Culture") + ", PublicKeyToken=" + xr.GetAttribute("PublicKeyToken"));
                        }
                    }
                }
            }

            return l.ToArray();
        }
    }
}
