/*
 * Event data that carries the array of PropertyBase objects read by a monitored expression.
 */
using System;
using NiVE2.Plugin.Interface;

namespace NiVE2.CodeDom.Expression
{
    public class PropertyMonitorEventArgs : EventArgs
    {
        /// <summary>
        /// The array is stored as passed and returned as the same array, not a copy.
        /// </summary>
        private PropertyBase[] p;

        /// <summary>
        /// PropertyMonitorEventArgsクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="properties">取得した属性配列</param>
        public PropertyMonitorEventArgs(PropertyBase[] properties)
        {
            p = properties;
        }

        /// <summary>
        /// 監視中の式が値を取得したオブジェクトの配列を取得します。
        /// </summary>
        public PropertyBase[] Properties
        {
            get { return p; }
        }
    }
}
