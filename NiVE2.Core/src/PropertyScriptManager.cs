/*
 * Holds one property script's source text, parses it on demand into a delegate tree, and runs that
 * tree to produce a property value. Setting ScriptCode to new text, or registering a new read-only
 * name, marks the state as changed and drops the parsed tree. Compile then rebuilds the tree, and
 * Execute runs only after a Compile that succeeded with no error since. The named read-only values
 * are copied into the tree manager on every compile and every run, so updating an existing name
 * needs no reparse. Failures are recorded in Error and LastError instead of being thrown, and
 * Execute returns null for them.
 */
namespace NiVE2.Core {
    using System;
    using System.Collections.Generic;
    using NiVE2.CodeDom.Expression;
    using NiVE2.CodeDom.PropertyScript;
    using NiVE2.Plugin;
    using NiVE2.Plugin.Interface;

    /// <summary>
    /// プロパティスクリプトの実行を管理します。
    /// </summary>
    internal class PropertyScriptManager : IPropertyScriptManager {
        /// <summary>
        /// スクリプトが更新されているかどうかを表す値を取得または設定します。
        /// </summary>
        private bool change = true;

        /// <summary>
        /// スクリプトでエラーが発生したかどうかを表す値を取得または設定します。
        /// </summary>
        private bool error = false;

        /// <summary>
        /// 発生した例外を取得または設定します。
        /// </summary>
        private Exception lastError = null;

        /// <summary>
        /// プロパティスクリプトのコード文を表します。
        /// </summary>
        private string script = "";

        /// <summary>
        /// エディタ全体のプロパティを管理するクラスを表します。
        /// </summary>
        private IPropertyManager pm;

        /// <summary>
        /// プロパティスクリプトを解析した木構造を管理します。
        /// </summary>
        private TreeManager treeManager;

        /// <summary>
        /// プロパティスクリプトを実行するクラスを表します。
        /// </summary>
        private Executer executer;

        /// <summary>
        /// プロパティスクリプトを実行する委譲を表します。
        /// </summary>
        private DelegateTree delegateTree;

        /// <summary>
        /// 登録されているエディタのプロパティの値を表します。
        /// </summary>
        private Dictionary<string, object> readonlyValue;

        /// <summary>
        /// <see cref="NiVE2.Core.PropertyScriptManager"/> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public PropertyScriptManager(IPropertyManager manager) {
            this.pm = manager;
            // Registering "time" and "thisProperty" up front with null values means later
            // SetReadonly calls for them only update the value and never force a reparse.
            this.readonlyValue = new Dictionary<string, object>();
            this.readonlyValue.Add("time", null);
            this.readonlyValue.Add("thisProperty", null);
        }

        #region IPropertyScriptManager メンバ

        /// <summary>
        /// スクリプトが更新されているかどうかを表す値を取得します。
        /// </summary>
        public bool Change {
            get { return this.change; }
        }

        /// <summary>
        /// プロパティスクリプトのコード文を取得または設定します。
        /// </summary>
        public string ScriptCode {
            get { return this.script; }
            set {
                // Assigning identical text keeps the parsed tree. Different text clears the error
                // state and the tree so that the next Compile reparses.
                if(!this.script.Equals(value)) {
                    this.script = value;
                    this.change = true;
                    this.error = false;
                    this.lastError = null;
                    this.treeManager = null;
                    this.delegateTree = null;
                }
            }
        }

        /// <summary>
        /// スクリプトでエラーが発生したかどうかを表す値を取得します。
        /// </summary>
        public bool Error {
            get { return this.error; }
        }

        /// <summary>
        /// 発生した例外を取得します。
        /// </summary>
        public Exception LastError {
            get { return this.lastError; }
        }

        /// <summary>
        /// スクリプトを解析します。
        /// </summary>
        public void Compile() {
            // When nothing changed this does nothing, so a failed parse is not retried until the
            // script or the set of names changes.
            if(this.change) {
                this.treeManager = new TreeManager(this.ScriptCode);
                foreach(string item in this.readonlyValue.Keys) {
                    this.treeManager.SetReadonly(item, this.readonlyValue[item]);
                }
                // A parse failure is stored rather than thrown, and change is still cleared below,
                // so Execute then sees error set and skips running.
                try {
                    this.delegateTree = this.treeManager.CreateTree();
                } catch(Exception ex) {
                    this.lastError = ex;
                    this.error = true;
                }
                this.change = false;
            }
        }

        /// <summary>
        /// 登録されているプロパティを変更します。
        /// </summary>
        /// <param name="name">プロパティの名前</param>
        /// <param name="value">値</param>
        public void SetReadonly(string name, object value) {
            // Updating an existing name needs no reparse, because Execute copies every value into
            // the tree before each run.
            if(this.readonlyValue.ContainsKey(name)) {
                this.readonlyValue[name] = value;
                return;
            }
            this.readonlyValue.Add(name, value);
            
            // If change is already true, the reset has already happened since the last Compile, so
            // only the first new name after a Compile clears the state.
            if(!this.change) {
                this.change = true;
                this.error = false;
                this.lastError = null;
                this.treeManager = null;
                this.delegateTree = null;
            }
        }

        /// <summary>
        /// スクリプトを実行します。
        /// </summary>
        /// <param name="returnType">戻ってくる型を指定します</param>
        /// <param name="item">現在のアイテム</param>
        /// <param name="property">プロパティのコンテナ</param>
        /// <returns>実行した結果返ってくる値</returns>
        public object Execute(Type returnType, IExpressionItem item, ExpressionPropertyContainer property) {
            // Before Compile, after an invalidating change, or once any error is set, nothing runs
            // and null is returned. The error stays set until the script or the names change.
            if(!this.change && !this.error) {
                foreach(string rv in this.readonlyValue.Keys) {
                    this.treeManager.SetReadonly(rv, this.readonlyValue[rv]);
                }
                // A fresh Executer is built for each call, so no state from an earlier run carries
                // over.
                this.executer = new Executer(this.treeManager);
                this.executer.Initialize();
                this.executer.SetItem(item);
                this.executer.SetPropertyContainer(property);
                try {
                    this.delegateTree.Execute(this.executer);
                    // A script that never returns, or that returns null, is treated as an error.
                    if(!this.executer.Returned || this.executer.Result == null) {
                        this.lastError = new RuntimeException("スクリプトからの返値がありません", null);
                        this.error = true;
                    } else if(!returnType.Equals(this.executer.Result.GetType())) {
                        // A mismatch is converted only for double, bool and string. For example,
                        // if double is expected and the script returns the int 3, the result is
                        // 3.0. If int is expected and a double comes back, that is an error.
                        if(typeof(double).Equals(returnType)) {
                            return Convert.ToDouble(this.executer.Result);
                        } else if(typeof(bool).Equals(returnType)) {
                            return Convert.ToBoolean(this.executer.Result);
                        } else if(typeof(string).Equals(returnType)) {
                            return Convert.ToString(this.executer.Result);
                        } else {
                            this.lastError = new RuntimeException("プロパティの型と返値の型が一致しません", null);
                            this.error = true;
                        }
                    } else {
                        return this.executer.Result;
                    }
                } catch(RuntimeException ex) {
                    this.lastError = ex;
                    this.error = true;
                } catch(Exception ex) {
                    this.lastError = new RuntimeException(ex, null);
                    this.error = true;
                }
            }
            return null;
        }
        #endregion
    }
}
